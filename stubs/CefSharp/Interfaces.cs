// A stand-in for CefSharp (the Chromium browser control): the interfaces the launcher's handlers implement or receive.
// Plain declarations; nothing here talks to a browser.
using System;
using System.Threading.Tasks;

namespace CefSharp
{
    /// <summary>
    /// Empty here, while CefSharp's IWebBrowser declares the browser's loading, navigation and
    /// script members.
    /// </summary>
    public interface IWebBrowser : IDisposable
    {
    }

    public interface IBrowser : IDisposable
    {
        IBrowserHost GetHost();
    }

    public interface IBrowserHost : IDisposable
    {
        IntPtr GetWindowHandle();
    }

    public interface IFrame : IDisposable
    {
    }

    /// <summary>
    /// CefSharp's IRequest also carries the method, headers and post data; this stub declares only
    /// these three members.
    /// </summary>
    public interface IRequest
    {
        string Url { get; set; }
        TransitionType TransitionType { get; }
        ResourceType ResourceType { get; }
    }

    public interface ICallback : IDisposable
    {
        void Continue();
        void Cancel();
    }

    public interface IRequestCallback : IDisposable
    {
    }

    public interface IMenuModel
    {
        bool Clear();
    }

    public interface IContextMenuParams : IDisposable
    {
    }

    public interface IRunContextMenuCallback : IDisposable
    {
    }

    public interface IPopupFeatures
    {
    }

    public interface IWindowInfo : IDisposable
    {
    }

    public interface IBrowserSettings : IDisposable
    {
    }

    public interface IPermissionPromptCallback : IDisposable
    {
    }

    public interface IMediaAccessCallback : IDisposable
    {
    }

    public interface IResourceHandler : IDisposable
    {
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface ILifeSpanHandler
    {
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
    }

    public interface IPermissionHandler
    {
        void OnDismissPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, PermissionRequestResult result);
        bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback);
        bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, string requestingOrigin, PermissionRequestType requestedPermissions, IPermissionPromptCallback callback);
    }

    public interface IRequestHandler
    {
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
    }

    public interface IResourceRequestHandler : IDisposable
    {
        CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public interface IJavascriptCallback : IDisposable
    {
        bool CanExecute { get; }
        Task<JavascriptResponse> ExecuteAsync(params object[] parms);
    }

    public interface IJavascriptObjectRepository : IDisposable
    {
        void Register(string name, object objectToBind, bool isAsync, BindingOptions options = null);
    }
}
