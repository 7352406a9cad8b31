/*
 * Routes every resource request from a launcher browser, navigations and downloads alike, to one
 * shared resource request handler.
 */
using CefSharp;

namespace Eft.Launcher.Gui.Wpf.CefEngine
{
    /// <summary>
    /// Gives every request of a launcher browser the <see cref="ResourceRequestHandler"/>.
    /// </summary>
    public class BrowserRequestHandler : CefSharp.Handler.RequestHandler
    {
        /// <summary>
        /// One instance serves all requests of every browser that uses this handler.
        /// </summary>
        private readonly ResourceRequestHandler _resourceRequestHandler = new ResourceRequestHandler();

        protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return _resourceRequestHandler;
        }
    }
}
