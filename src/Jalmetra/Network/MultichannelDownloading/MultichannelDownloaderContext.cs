using Microsoft.Extensions.Logging;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// One per downloader; its parts log through ContextLogger, which adds this context to the
    /// scope of every entry.
    /// </summary>
    public class MultichannelDownloaderContext
    {
        public int Id { get; }
        public ILogger ContextLogger { get; }

        public MultichannelDownloaderContext(int id, ILogger logger)
        {
            Id = id;
            ContextLogger = new ContextualLogger(this, logger);
        }

        public override string ToString()
        {
            return $"Downloader #{Id}";
        }
    }
}
