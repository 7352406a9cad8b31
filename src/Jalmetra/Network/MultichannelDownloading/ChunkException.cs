/*
 * A failure tied to one chunk, which keeps that chunk's number. The two factory methods build the
 * read failure and the pour-out failure, and each message names the chunk, as in "Unable to read
 * the data of chunk #3".
 */
namespace Jalmetra.Network.MultichannelDownloading
{
    public class ChunkException : MultichannelDownloaderException
    {
        public int ChunkNumber { get; }

        public ChunkException(int chunkNumber, string message) : base(message)
        {
            ChunkNumber = chunkNumber;
        }

        public static ChunkException UnableToReadData(int chunkNumber)
        {
            return new ChunkException(chunkNumber, $"Unable to read the data of chunk #{chunkNumber}");
        }

        public static ChunkException UnableToPourOut(int chunkNumber)
        {
            return new ChunkException(chunkNumber, $"Chunk #{chunkNumber} has no data to pour out");
        }
    }
}
