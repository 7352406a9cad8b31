// A stand-in for FastRsync's SignatureWriter (the FastRsync library is not served on NuGet).
using System.IO;
using System.Text;
using FastRsync.Core;

namespace FastRsync.Signature
{
    public class SignatureWriter
    {
        private readonly BinaryWriter _writer;

        public SignatureWriter(Stream signatureStream)
        {
            _writer = new BinaryWriter(signatureStream, Encoding.UTF8, true);
        }

        public void WriteMetadata(string hashAlgorithm, string rollingChecksumAlgorithm, int chunkSize)
        {
            _writer.Write(StreamFormat.SignatureHeader);
            _writer.Write(hashAlgorithm);
            _writer.Write(rollingChecksumAlgorithm);
            _writer.Write(chunkSize);
        }

        public void WriteChunk(ChunkSignature chunk)
        {
            _writer.Write(StreamFormat.CopyCommand);
            _writer.Write(chunk.Length);
            _writer.Write(chunk.RollingChecksum);
            _writer.Write((byte)chunk.Hash.Length);
            _writer.Write(chunk.Hash);
        }

        public void Finish()
        {
            _writer.Write(StreamFormat.EndOfDelta);
            _writer.Flush();
        }
    }
}
