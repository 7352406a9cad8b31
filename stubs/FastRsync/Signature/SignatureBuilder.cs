// A stand-in for FastRsync's SignatureBuilder (the FastRsync library is not served on NuGet).
using System.IO;
using FastRsync.Core;

namespace FastRsync.Signature
{
    public class SignatureBuilder
    {
        public const int DefaultChunkSize = 2048;

        /// <summary>
        /// This stub accepts any ChunkSize. The library's SignatureBuilder throws when the chunk
        /// size is below its minimum or above its maximum.
        /// </summary>
        public int ChunkSize { get; set; } = DefaultChunkSize;

        /// <summary>Reads the basis from its current position and writes one signature entry per block.</summary>
        public void Build(Stream baseFileStream, SignatureWriter signatureWriter)
        {
            signatureWriter.WriteMetadata(StreamFormat.HashName, RollingChecksum.Name, ChunkSize);
            var block = new byte[ChunkSize];
            using (var hash = StreamFormat.CreateHash())
            {
                long offset = 0;
                int length;
                while ((length = ReadBlock(baseFileStream, block)) > 0)
                {
                    signatureWriter.WriteChunk(new ChunkSignature
                    {
                        StartOffset = offset,
                        Length = length,
                        RollingChecksum = RollingChecksum.Calculate(block, 0, length),
                        Hash = hash.ComputeHash(block, 0, length)
                    });
                    offset += length;
                }
            }
            signatureWriter.Finish();
        }

        private static int ReadBlock(Stream stream, byte[] block)
        {
            int total = 0, read;
            while (total < block.Length && (read = stream.Read(block, total, block.Length - total)) > 0)
                total += read;
            return total;
        }
    }
}
