using System;

namespace Jalmetra.Egs.Sdk.Auth
{
    /// <summary>
    /// 8 bytes wide, as the native login options field it fills.
    /// </summary>
    [Flags]
    public enum LoginFlags : ulong
    {
        None = 0,
        NoUserInterface = 0x1,
    }
}
