// A stand-in for FastRsync's AggregateCopyOperationsDecorator (the FastRsync library is not served on NuGet).
namespace FastRsync.Delta
{
    /// <summary>Joins copy commands whose basis ranges follow each other into one command.</summary>
    public class AggregateCopyOperationsDecorator : IDeltaWriter
    {
        private readonly IDeltaWriter _decorated;
        private long _copyOffset;
        private long _copyLength;

        public AggregateCopyOperationsDecorator(IDeltaWriter decorated)
        {
            _decorated = decorated;
        }

        public void WriteMetadata(string hashAlgorithm, byte[] expectedNewFileHash)
        {
            _decorated.WriteMetadata(hashAlgorithm, expectedNewFileHash);
        }

        public void WriteCopyCommand(long offset, long length)
        {
            if (_copyLength > 0 && _copyOffset + _copyLength == offset)
            {
                _copyLength += length;
                return;
            }
            FlushCopy();
            _copyOffset = offset;
            _copyLength = length;
        }

        public void WriteDataCommand(byte[] buffer, int offset, int count)
        {
            FlushCopy();
            _decorated.WriteDataCommand(buffer, offset, count);
        }

        public void Finish()
        {
            FlushCopy();
            _decorated.Finish();
        }

        private void FlushCopy()
        {
            if (_copyLength > 0)
                _decorated.WriteCopyCommand(_copyOffset, _copyLength);
            _copyLength = 0;
        }
    }
}
