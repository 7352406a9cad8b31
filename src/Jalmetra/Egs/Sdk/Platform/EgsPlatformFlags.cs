/*
 * Platform option flags in a 64-bit field; values combine with |, for example DisableOverlay |
 * DisableSocialOverlay is 0x6.
 */
using System;

namespace Jalmetra.Egs.Sdk.Platform
{
    [Flags]
    public enum EgsPlatformFlags : ulong
    {
        None = 0,
        LoadingInEditor = 0x1,
        DisableOverlay = 0x2,
        DisableSocialOverlay = 0x4,
        Reserved1 = 0x8,
        WindowsEnableOverlayD3D9 = 0x10,
        WindowsEnableOverlayD3D10 = 0x20,
        WindowsEnableOverlayOpengl = 0x40,
        ConsoleEnableOverlayAutomaticUnloading = 0x80,
    }
}
