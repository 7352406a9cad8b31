// A stand-in for FastRsync's BinaryDeltaWriter (the FastRsync library is not served on NuGet).
using System.IO;
using System.Text;
using FastRsync.Core;

namespace FastRsync.Delta
{
    public class BinaryDeltaWriter : IDeltaWriter
    {
        private readonly BufferedStream _buffered;
        private readonly BinaryWriter _writer;

        public BinaryDeltaWriter(Stream stream, int readBufferSize)
        {
            _buffered = new BufferedStream(stream, readBufferSize);
            _writer = new BinaryWriter(_buffered, Encoding.UTF8, true);
        }

        public void WriteMetadata(string hashAlgorithm, byte[] expectedNewFileHash)
        {
            _writer.Write(StreamFormat.DeltaHeader);
            _writer.Write(hashAlgorithm);
            _writer.Write((byte)expectedNewFileHash.Length);
            _writer.Write(expectedNewFileHash);
        }

        public void WriteCopyCommand(long offset, long length)
        {
            _writer.Write(StreamFormat.CopyCommand);
            _writer.Write(offset);
            _writer.Write(length);
        }

        public void WriteDataCommand(byte[] buffer, int offset, int count)
        {
            _writer.Write(StreamFormat.DataCommand);
            _writer.Write((long)count);
            _writer.Write(buffer, offset, count);
        }

        public void Finish()
        {
            _writer.Write(StreamFormat.EndOfDelta);
            _writer.Flush();
            _buffered.Flush();
        }
    }
}
