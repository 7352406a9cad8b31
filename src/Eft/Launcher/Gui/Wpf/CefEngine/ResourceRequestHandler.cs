/*
 * Rewrites link-clicked loads of file URLs into subframes to the http scheme before CEF fetches
 * them. All other requests pass through unchanged to the base handler.
 */
using CefSharp;
using CefSharp.Handler;
using System;

namespace Eft.Launcher.Gui.Wpf.CefEngine;

public class ResourceRequestHandler : CefSharp.Handler.ResourceRequestHandler
{
    protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
    {
        if (request.TransitionType == TransitionType.LinkClicked)
        {
            if (request.ResourceType == ResourceType.SubFrame &&
                request.Url.StartsWith(Uri.UriSchemeFile))
            {
                // UriBuilder swaps only the scheme; the host, port, path and query of the original
                // URL are kept.
                UriBuilder httpUrl = new(request.Url)
                {
                    Scheme = Uri.UriSchemeHttp,
                };

                request.Url = httpUrl.ToString();
            }
        }
        return base.OnBeforeResourceLoad(chromiumWebBrowser, browser, frame, request, callback);
    }
}
