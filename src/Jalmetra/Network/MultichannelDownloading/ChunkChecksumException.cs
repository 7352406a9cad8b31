namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// Not a ChannelException: DownloadHelper classifies it on its own.
    /// </summary>
    public class ChunkChecksumException : ChunkException
    {
        public ChunkChecksumException(int chunkNumber, string message) : base(chunkNumber, message)
        {
        }

        public static ChunkChecksumException TheChecksumDoesNotMatch(int chunkNumber)
        {
            return new ChunkChecksumException(chunkNumber, $"The checksum of chunk #{chunkNumber} does not match");
        }
    }
}
