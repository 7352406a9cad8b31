/*
 * Log levels in steps of 100, from Off (0) to VeryVerbose (600).
 */
namespace Jalmetra.Egs.Sdk.Logging
{
    public enum EgsLogLevel
    {
        Off = 0,
        Fatal = 100,
        Error = 200,
        Warning = 300,
        Info = 400,
        Verbose = 500,
        VeryVerbose = 600,
    }
}
