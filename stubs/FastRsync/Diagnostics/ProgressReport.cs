// A stand-in for FastRsync's ProgressReport (the FastRsync library is not served on NuGet).
namespace FastRsync.Diagnostics
{
    public sealed class ProgressReport
    {
        public long CurrentPosition { get; set; }

        public long Total { get; set; }
    }
}
