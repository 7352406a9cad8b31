/*
 * Creates and applies bsdiff patches through BsDiffEngine for files no larger than MaxFileSize.
 * CreatePatch reads both streams whole into memory and runs the engine with a ten-minute
 * cancellation timeout. It rethrows stack overflow, out-of-memory and timeout failures as
 * PatchAlgorithmException. ApplyPatch gives the engine a factory that opens fresh readers over the
 * patch, which it can build only for memory streams and file streams.
 */
using System;
using System.IO;
using System.Threading;

namespace PriteRix.Updating.Algorithms
{
    public class BsDiffPatchAlgorithm : IPatchAlgorithm
    {
        /// <summary>
        /// This static field is mutable and shared by every instance, and IsApplicableFor reads it.
        /// 100 * 1024 * 1024 is 104,857,600 bytes.
        /// </summary>
        public static long MaxFileSize = 100 * 1024 * 1024; //100 MiB

        public byte Id => 1;

        public string Name => nameof(BsDiffPatchAlgorithm);

        public void ApplyPatch(Stream originalFileStream, Stream patchStream, Stream resultFileStream, Action<long, long> onProgress)
        {
            Func<Stream> openPatch = null;

            if (patchStream is MemoryStream memoryStream)
            {
                // Each call returns a new stream over the same copy of the written bytes, so the
                // engine can open several independent readers.
                var patchBytes = memoryStream.ToArray();
                openPatch = () => new MemoryStream(patchBytes, false);
            }
            else if (patchStream is FileStream fileStream)
            {
                // Each call opens the file again, so every reader has its own handle and position.
                openPatch = () => new FileStream(fileStream.Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            
            // Any other stream type is rejected before the engine runs, including a wrapper around
            // a file stream or a memory stream.
            if (openPatch == null)
                throw new NotSupportedException();
            
            
            BsDiffEngine.Apply(originalFileStream, openPatch, resultFileStream);
        }

        public void CreatePatch(Stream oldFileStream, Stream newFileStream, Stream patchOutputStream)
        {
            // Both streams must support Length and Position, because Length sizes each buffer and
            // ReadWhole rewinds the stream.
            var oldBuffer = new byte[oldFileStream.Length];
            ReadWhole(oldFileStream, oldBuffer);
            var newBuffer = new byte[newFileStream.Length];
            ReadWhole(newFileStream, newBuffer);
            
            // The source cancels its token ten minutes after it is created, and the resulting
            // OperationCanceledException is rethrown as BsDiffOutOfTime.
            var timeout = TimeSpan.FromMinutes(10);
            try
            {
                using var cancellationTokenSource = new CancellationTokenSource(timeout);
                BsDiffEngine.Create(oldBuffer, newBuffer, patchOutputStream, cancellationTokenSource.Token);
            }
            catch (StackOverflowException ex)
            {
                throw PatchAlgorithmException.BsDiffStackOverflow(oldFileStream.Length, newFileStream.Length, ex);
            }
            catch (OutOfMemoryException ex)
            {
                throw PatchAlgorithmException.BsDiffOutOfMemory(oldFileStream.Length, newFileStream.Length, ex);
            }
            catch (OperationCanceledException ex)
            {
                throw PatchAlgorithmException.BsDiffOutOfTime(oldFileStream.Length, newFileStream.Length, timeout, ex);
            }
        }

        private static void ReadWhole(Stream stream, byte[] buffer)
        {
            // The buffer is sized by Length, so the whole stream is read from its start until it is full.
            stream.Position = 0;
            int read;
            // The loop stops when the buffer is full or Read returns 0. If the stream ends early,
            // the rest of the buffer stays zero. For example, a 10-byte buffer read as 6 bytes and
            // then 4 ends with total at 10.
            for (var total = 0; total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0;)
                total += read;
        }

        public bool IsApplicableFor(long oldFileSize, long newFileSize)
        {
            // Both sizes must be within the limit. An old file of 50 MiB and a new file of 120 MiB
            // give false.
            return oldFileSize <= MaxFileSize && newFileSize <= MaxFileSize;
        }

        public override string ToString() => Name + ":";
    }
}
