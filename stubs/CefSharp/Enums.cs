// A stand-in for CefSharp (the Chromium browser control): the enums the launcher's handlers name.
namespace CefSharp
{
    public enum CefReturnValue
    {
        Cancel = 0,
        Continue = 1,
        ContinueAsync = 2
    }

    /// <summary>
    /// CefSharp's enums hold many more members; this stub declares only the ones named here.
    /// </summary>
    public enum TransitionType
    {
        LinkClicked = 0
    }

    public enum ResourceType
    {
        MainFrame = 0,
        SubFrame = 1
    }

    public enum CefMenuCommand
    {
        NotFound = -1
    }

    public enum CefEventFlags
    {
        None = 0
    }

    public enum WindowOpenDisposition
    {
        Unknown = 0
    }

    public enum PermissionRequestType : uint
    {
        None = 0
    }

    public enum PermissionRequestResult
    {
        Accept = 0
    }

    public enum MediaAccessPermissionType
    {
        None = 0
    }
}
