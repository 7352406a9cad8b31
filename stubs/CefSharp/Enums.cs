// A stand-in for CefSharp (the Chromium browser control): the enums the launcher's handlers name.
namespace CefSharp
{
    public enum CefReturnValue
    {
        Cancel = 0,
        Continue = 1,
        ContinueAsync = 2
    }

    public enum TransitionType
    {
        LinkClicked = 0,
        Explicit = 1,
        AutoSubFrame = 3,
        ManualSubFrame = 4,
        FormSubmit = 7
    }

    public enum ResourceType
    {
        MainFrame = 0,
        SubFrame = 1,
        Stylesheet = 2,
        Script = 3,
        Image = 4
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
        Unknown = 0,
        CurrentTab = 1,
        NewForegroundTab = 3,
        NewBackgroundTab = 4,
        NewPopup = 5,
        NewWindow = 6
    }

    public enum PermissionRequestType : uint
    {
        None = 0
    }

    public enum PermissionRequestResult
    {
        Accept = 0,
        Deny = 1,
        Dismiss = 2,
        Ignore = 3
    }

    public enum MediaAccessPermissionType
    {
        None = 0,
        AudioCapture = 1,
        VideoCapture = 2
    }
}
