/*
 * Blocks every popup window a page asks for. Each target is logged at debug level; http and https
 * targets are opened by the system instead, and others are dropped. Closing and creation events
 * keep default behaviour.
 */
using System;
using System.Diagnostics;
using CefSharp;
using Microsoft.Extensions.Logging;

internal class LifeSpanHandler : ILifeSpanHandler
{
    private readonly ILogger _logger;

    public LifeSpanHandler(ILogger<LifeSpanHandler> logger)
    {
        _logger = logger;
    }

    public bool DoClose(IWebBrowser browserControl, IBrowser browser)
    {
        // False lets the browser close normally.
        return false;
    }

    public void OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
    {
    }

    public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
    {
    }

    public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
    {
        _logger.LogDebug("Popup to URL: {targetUrl}", targetUrl);

        if (Uri.TryCreate(targetUrl, UriKind.Absolute, out var targetUri)
            && (targetUri.Scheme == Uri.UriSchemeHttp || targetUri.Scheme == Uri.UriSchemeHttps))
        {
            Process.Start(targetUrl); // open in default browser by default
        }
        newBrowser = null!;
        // Returning true cancels the popup, so newBrowser is never used and null only satisfies
        // the out parameter.
        return true;
    }
}
