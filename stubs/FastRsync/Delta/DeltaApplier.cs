// A stand-in for FastRsync's DeltaApplier (the FastRsync library is not served on NuGet).
using System;
using System.IO;
using System.Linq;
using FastRsync.Core;

namespace FastRsync.Delta
{
    public class DeltaApplier
    {
        private readonly int _readBufferSize;

        public DeltaApplier(int readBufferSize = 4 * 1024 * 1024)
        {
            _readBufferSize = readBufferSize;
        }

        public bool SkipHashCheck { get; set; }

        /// <summary>
        /// Rebuilds the new file into outputStream from the basis and the delta. Unless SkipHashCheck is set, the
        /// written bytes are hashed and an InvalidDataException is thrown when they differ from the delta's hash.
        /// </summary>
        public void Apply(Stream basisFileStream, IDeltaReader delta, Stream outputStream)
        {
            if (!SkipHashCheck && delta.HashAlgorithm != StreamFormat.HashName)
                throw new InvalidDataException("Unsupported hash algorithm " + delta.HashAlgorithm + ".");
            var buffer = new byte[_readBufferSize];
            using (var hash = StreamFormat.CreateHash())
            {
                void Write(byte[] data, int offset, int count)
                {
                    outputStream.Write(data, offset, count);
                    hash.TransformBlock(data, offset, count, null, 0);
                }

                delta.Apply(Write, (offset, length) =>
                {
                    basisFileStream.Seek(offset, SeekOrigin.Begin);
                    while (length > 0)
                    {
                        var read = basisFileStream.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                        if (read == 0)
                            throw new InvalidDataException("The delta copies past the end of the basis file.");
                        Write(buffer, 0, read);
                        length -= read;
                    }
                });
                outputStream.Flush();

                hash.TransformFinalBlock(new byte[0], 0, 0);
                if (!SkipHashCheck && !hash.Hash.SequenceEqual(delta.ExpectedHash))
                    throw new InvalidDataException("Verification of the patched file failed: its hash differs from the expected one.");
            }
        }
    }
}
