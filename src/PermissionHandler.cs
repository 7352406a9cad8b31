/*
 * Answers media-access and permission-prompt requests by returning true, which tells CEF this
 * handler has taken them over so CEF's own prompting is skipped; neither callback is invoked here.
 */
using CefSharp;

internal class PermissionHandler : IPermissionHandler
{
    public void OnDismissPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, PermissionRequestResult result)
    {
    }

    public bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback)
    {
        return true;
    }

    public bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, string requestingOrigin, PermissionRequestType requestedPermissions, IPermissionPromptCallback callback)
    {
        return true;
    }
}
