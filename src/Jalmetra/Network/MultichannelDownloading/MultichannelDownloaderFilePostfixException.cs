namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// The resume record at the end of a partly downloaded file can't be read.
    /// </summary>
    public class MultichannelDownloaderFilePostfixException : MultichannelDownloaderException
    {
        public MultichannelDownloaderFilePostfixException(string message) : base(message)
        {
        }
    }
}
