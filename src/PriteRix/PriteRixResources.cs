namespace PriteRix
{
    /// <summary>
    /// Log message templates (src holds no resource file for them).
    /// </summary>
    internal static class PriteRixResources
    {
        public static string DebugInfo_MD5CheckFailed => "The MD5 check failed for {Path} ({Length} bytes).";

        public static string Warn_FallbackMD5 => "The system MD5 implementation is not available; the managed MD5 is used instead.";
    }
}
