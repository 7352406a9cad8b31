// A stand-in for FastRsync's IDeltaWriter (the FastRsync library is not served on NuGet).
namespace FastRsync.Delta
{
    public interface IDeltaWriter
    {
        void WriteMetadata(string hashAlgorithm, byte[] expectedNewFileHash);

        void WriteCopyCommand(long offset, long length);

        void WriteDataCommand(byte[] buffer, int offset, int count);

        void Finish();
    }
}
