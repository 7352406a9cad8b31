/*
 * Holds one chunk of a download in a pooled byte array. FillFrom reads exactly Size bytes from a
 * stream and sleeps for growing delays when a read returns nothing. EnsureChecksum compares a byte
 * sum against an optional expected value, and PourOut writes the bytes at Offset in a target
 * stream. The calls are meant to run as FillFrom, then EnsureChecksum, then PourOut. A failure in
 * any of them resets the fill count and returns the array to the pool.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using Jalmetra.Network.MultichannelDownloading;

[SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
internal class ChunkBuffer : IChunk, IDisposable
{
    private static readonly ArrayPool<byte> BytePool = ArrayPool<byte>.Shared;

    // Retry delays in ms
    private static readonly int[] RetryTimes = {50, 100, 200, 500, 700};

    private readonly int? _checksum;

    private readonly int _number;

    private readonly long _offset;

    private readonly int _size;

    private byte[] _temporaryBuffer;

    private bool _isDisposed;

    public int Number => _number;

    public long Offset => _offset;

    public int Size => _size;

    /// <summary>
    ///     How many bytes this chunk contains
    /// </summary>
    public int BytesFilled { get; private set; }

    public ChunkBuffer(int number, long offset, int size, int? checksum)
    {
        _number = number;
        _offset = offset;
        _size = size;
        _checksum = checksum;
    }

    /// <summary>
    ///     Fills up a buffer with data from stream
    /// </summary>
    /// <param name="stream">Set the start position of stream where data for this chunk begins</param>
    /// <exception cref="ObjectDisposedException"><see cref="FillFrom"/> was called after calling <see cref="Dispose"/></exception>
    /// <exception cref="ChunkException">Unable to read sufficient amount of data</exception>
    public void FillFrom(Stream stream)
    {
        if (_isDisposed)
            throw new ObjectDisposedException(ToString());

        // Rent may return an array longer than Size, so every read, sum and write below is bounded
        // by Size rather than by the array length.
        _temporaryBuffer = BytePool.Rent(Size);

        try
        {
            var retryIndex = 0;

            do
            {
                for (;;)
                {
                    var bytes = stream.Read(_temporaryBuffer, BytesFilled, Size - BytesFilled);

                    if (bytes == 0)
                    {
                        // No point in trying to read even more data after 5 failed retries
                        if (retryIndex == RetryTimes.Length)
                            throw ChunkException.UnableToReadData(Number);

                        // We are at the end of stream
                        var sleepTime = RetryTimes[retryIndex];
                        // Each zero-byte read uses the next delay, so a stall that never ends
                        // fails after five sleeps totalling 1550 ms.
                        ++retryIndex;

                        Thread.Sleep(sleepTime);
                        continue;
                    }

                    // A successful read resets the counter, so each new stall gets all five delays
                    // again; for example zero, zero, then 100 bytes restores the full set.
                    retryIndex = 0;

                    BytesFilled += bytes;
                    if (BytesFilled == Size)
                        break;
                }
            } while (retryIndex != 0);
        }
        catch
        {
            ClearBuffer();
            throw;
        }
    }

    public void PourOut(Stream stream)
    {
        try
        {
            if (_temporaryBuffer == null)
                throw ChunkException.UnableToPourOut(Number);

            // Seeking to Offset puts each chunk at its own place in the output, whatever the
            // stream's current position is.
            stream.Position = Offset;
            stream.Write(_temporaryBuffer, 0, Size);
            stream.Flush();
        }
        catch
        {
            ClearBuffer();
            throw;
        }
    }

    public void EnsureChecksum()
    {
        var checksumReceived = _checksum;
        if (checksumReceived == null)
            return;

        var chunkChecksum = 0;
        // The checksum is the plain int sum of the first Size bytes; for example, bytes 1, 2 and
        // 250 give 253.
        for (var byteIndex = 0; byteIndex < Size; ++byteIndex)
            chunkChecksum += _temporaryBuffer[byteIndex];

        if (chunkChecksum == checksumReceived)
            return;

        ClearBuffer();
        throw ChunkChecksumException.TheChecksumDoesNotMatch(Number);
    }

    public void Dispose()
    {
        // After this, FillFrom throws ObjectDisposedException and PourOut throws UnableToPourOut
        // because the buffer is gone.
        _isDisposed = true;
        DisposeBuffer();
    }

    public override string ToString()
    {
        return $"Chunk #{Number}";
    }

    private void DisposeBuffer()
    {
        if (_temporaryBuffer != null)
        {
            try
            {
                // A ThreadAbortException from Return is swallowed so that the reference is still
                // cleared below.
                BytePool.Return(_temporaryBuffer);
            }
            catch (ThreadAbortException)
            {
            }

            _temporaryBuffer = null;
        }
    }

    private void ClearBuffer()
    {
        BytesFilled = 0;
        DisposeBuffer();
    }
}
