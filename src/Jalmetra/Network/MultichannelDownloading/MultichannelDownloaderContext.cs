using Microsoft.Extensions.Logging;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// One per downloader; its parts log through ContextLogger.
    /// </summary>
    public class MultichannelDownloaderContext
    {
        public int Id { get; }
        public ILogger ContextLogger { get; }

        public MultichannelDownloaderContext(int id, ILogger logger)
        {
            Id = id;
            ContextLogger = logger;
        }

        public override string ToString()
        {
            return $"Downloader #{Id}";
        }
    }
}
