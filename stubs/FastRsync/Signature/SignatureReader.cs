// A stand-in for FastRsync's SignatureReader (the FastRsync library is not served on NuGet).
using System;
using System.IO;
using System.Text;
using FastRsync.Core;
using FastRsync.Diagnostics;

namespace FastRsync.Signature
{
    public class SignatureReader
    {
        private readonly Stream _stream;
        private readonly IProgress<ProgressReport> _progress;

        public SignatureReader(Stream signatureStream, IProgress<ProgressReport> progressHandler)
        {
            _stream = signatureStream;
            _progress = progressHandler;
        }

        public Signature ReadSignature()
        {
            using (var reader = new BinaryReader(_stream, Encoding.UTF8, true))
            {
                StreamFormat.ExpectHeader(reader, StreamFormat.SignatureHeader, "signature");
                var signature = new Signature
                {
                    HashAlgorithm = reader.ReadString(),
                    RollingChecksumAlgorithm = reader.ReadString(),
                    ChunkSize = reader.ReadInt32()
                };
                // This stub accepts only its own hash and rolling checksum names and throws
                // InvalidDataException for any others. The library supports several algorithms and
                // uses the ones the signature names.
                if (signature.HashAlgorithm != StreamFormat.HashName || signature.RollingChecksumAlgorithm != RollingChecksum.Name)
                    throw new InvalidDataException("Unsupported signature algorithms: " + signature.HashAlgorithm + ", " + signature.RollingChecksumAlgorithm + ".");

                long offset = 0;
                while (reader.ReadByte() == StreamFormat.CopyCommand)
                {
                    var chunk = new ChunkSignature { StartOffset = offset, Length = reader.ReadInt32(), RollingChecksum = reader.ReadUInt32() };
                    chunk.Hash = reader.ReadBytes(reader.ReadByte());
                    signature.Chunks.Add(chunk);
                    offset += chunk.Length;
                    if (_progress != null && _stream.CanSeek)
                        _progress.Report(new ProgressReport { CurrentPosition = _stream.Position, Total = _stream.Length });
                }
                return signature;
            }
        }
    }
}
