// A stand-in for FastRsync's DeltaBuilder (the FastRsync library is not served on NuGet).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FastRsync.Core;
using FastRsync.Signature;

namespace FastRsync.Delta
{
    public class DeltaBuilder
    {
        private readonly int _readBufferSize;

        public DeltaBuilder(int readBufferSize = 4 * 1024 * 1024)
        {
            _readBufferSize = readBufferSize;
        }

        /// <summary>
        /// Hashes the new file (from its current position, so it must be seekable), then slides a window of the
        /// signature's block size over it: a window whose weak and strong hash match a basis block becomes a copy
        /// command, every other byte becomes literal data.
        /// </summary>
        public void BuildDelta(Stream newFileStream, SignatureReader signatureReader, IDeltaWriter deltaWriter)
        {
            var start = newFileStream.Position;
            using (var hash = StreamFormat.CreateHash())
            {
                deltaWriter.WriteMetadata(StreamFormat.HashName, hash.ComputeHash(newFileStream));
                newFileStream.Seek(start, SeekOrigin.Begin);

                var signature = signatureReader.ReadSignature();
                var blocks = signature.Chunks
                    .GroupBy(c => c.RollingChecksum)
                    .ToDictionary(g => g.Key, g => g.ToList());
                var blockSize = Math.Max(1, signature.ChunkSize);

                var buffer = new byte[Math.Max(_readBufferSize, 2 * blockSize)];
                var length = Fill(newFileStream, buffer, 0);
                var endOfFile = length < buffer.Length;
                int position = 0, literalStart = 0;
                uint rolling = 0;
                var rollingValid = false;

                while (true)
                {
                    if (length - position < blockSize && !endOfFile)
                    {
                        // Keep the unprocessed tail, drop what is done, read more.
                        if (position > literalStart)
                            deltaWriter.WriteDataCommand(buffer, literalStart, position - literalStart);
                        Buffer.BlockCopy(buffer, position, buffer, 0, length - position);
                        length -= position;
                        position = literalStart = 0;
                        var read = Fill(newFileStream, buffer, length);
                        length += read;
                        endOfFile = length < buffer.Length;
                        rollingValid = false;
                        continue;
                    }

                    var window = Math.Min(blockSize, length - position);
                    if (window == 0)
                        break;
                    if (!rollingValid)
                    {
                        rolling = RollingChecksum.Calculate(buffer, position, window);
                        rollingValid = true;
                    }

                    if (blocks.TryGetValue(rolling, out var candidates))
                    {
                        var match = candidates.FirstOrDefault(c => c.Length == window
                            && c.Hash.SequenceEqual(hash.ComputeHash(buffer, position, window)));
                        if (match != null)
                        {
                            if (position > literalStart)
                                deltaWriter.WriteDataCommand(buffer, literalStart, position - literalStart);
                            deltaWriter.WriteCopyCommand(match.StartOffset, window);
                            position += window;
                            literalStart = position;
                            rollingValid = false;
                            continue;
                        }
                    }

                    if (position + window < length)
                        rolling = RollingChecksum.Rotate(rolling, buffer[position], buffer[position + window], window);
                    else
                        rollingValid = false; // the window shrinks at the end of the file
                    position++;
                }

                if (length > literalStart)
                    deltaWriter.WriteDataCommand(buffer, literalStart, length - literalStart);
                deltaWriter.Finish();
            }
        }

        private static int Fill(Stream stream, byte[] buffer, int offset)
        {
            int total = 0, read;
            while (offset + total < buffer.Length && (read = stream.Read(buffer, offset + total, buffer.Length - offset - total)) > 0)
                total += read;
            return total;
        }
    }
}
