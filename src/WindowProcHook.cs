/*
 * Subclasses the native window of a CefSharp WPF browser so Ctrl+mouse-wheel messages never reach
 * it. AttachWindowHook reads the window handle, installs the hook and stores it in the control's
 * resources, keeping it referenced while the control lives. Install swaps in a managed procedure
 * and saves the old one; all other messages are forwarded to it, and Uninstall or Dispose puts it
 * back.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;

internal static class WindowHookExtensions
{
    public static void AttachWindowHook(this ChromiumWebBrowser browser)
    {
        // The underlying browser must already exist, since its host supplies the window handle.
        IntPtr browserWindowHandle = browser.GetBrowser().GetHost().GetWindowHandle();
        var windowHandleHook = new WindowProcHook(browserWindowHandle);
        windowHandleHook.Install();
        browser.Resources["EftWindowHandleMessageHook"] = windowHandleHook;
    }
}

// Swallows Ctrl+mouse-wheel messages sent to the browser window
internal class WindowProcHook : IDisposable
{
    private delegate IntPtr WindowProcDelegate(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    private const int GWLP_WNDPROC = -4;
    private readonly WindowProcDelegate _proc; // Make sure we keep a reference to this delegate to avoid GC being impacted
    private readonly IntPtr _browserWindowHandle;
    /// <summary>
    /// Zero means not installed; it is the guard that makes Install and Uninstall safe to repeat.
    /// </summary>
    private IntPtr _oldWndProc = IntPtr.Zero;

    public WindowProcHook(IntPtr wndHandle)
    {
        _proc = WindowProcImpl;
        _browserWindowHandle = wndHandle;
    }

    public void Install()
    {
        if (_oldWndProc != IntPtr.Zero)
        {
            return;
        }
        _oldWndProc = SetWindowLong(_browserWindowHandle, GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(_proc));
    }

    public void Uninstall()
    {
        if (_oldWndProc == IntPtr.Zero)
        {
            return;
        }
        SetWindowLong(_browserWindowHandle, GWLP_WNDPROC, _oldWndProc);
        _oldWndProc = IntPtr.Zero;
    }

    private IntPtr WindowProcImpl(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
    {
        // With no saved procedure there is nothing to forward to, so the message is answered with
        // zero.
        if (_oldWndProc == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }
        // 0x020A is WM_MOUSEWHEEL and flag 8 in wParam's low word is MK_CONTROL; returning zero
        // marks the message handled, so Chromium never sees it.
        if (msg == 0x020A && ((int)wParam.ToInt64() & 8) != 0)
        {
            return IntPtr.Zero;
        }
        return CallWindowProc(_oldWndProc, hWnd, msg, wParam, lParam);
    }

    // The window procedure is pointer-sized: a 64-bit process must use SetWindowLongPtr, or the pointer is cut to 32 bits.
    static IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
    {
        return IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong) : SetWindowLong32(hWnd, nIndex, dwNewLong);
    }

    [DllImport("user32", EntryPoint = "SetWindowLong")]
    static extern IntPtr SetWindowLong32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32", EntryPoint = "SetWindowLongPtrW")]
    static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32", SetLastError = true)]
    static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    public void Dispose()
    {
        Uninstall();
    }
}
