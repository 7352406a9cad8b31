/*
 * Reports checksum failures for one file. Each factory chooses the error code, and the path goes
 * both to the base exception as its only argument and into FilePath.
 */
using Eft.Launcher;

namespace PriteRix.ConsistencyControl
{
    public class ConsistencyControlServiceException : JalmetraException
    {
        public string FilePath { get; }
        
        /// <summary>
        /// Because the constructor is private, instances come only from the two factories below,
        /// and neither of them passes an inner exception.
        /// </summary>
        private ConsistencyControlServiceException(JalmetraExceptionCode code, string filePath, System.Exception innerException = null) : base(code, innerException, filePath)
        {
            FilePath = filePath;
        }

        public static ConsistencyControlServiceException ChecksumDoesNotMatch(string filePath)
        {
            return new ConsistencyControlServiceException(JalmetraExceptionCode.TheChecksumOfTheDownloadedFileDoesNotMatch, filePath);
        }

        public static ConsistencyControlServiceException UnableToCalculateTheChecksum(string filePath)
        {
            return new ConsistencyControlServiceException(JalmetraExceptionCode.UnableToCalculateTheChecksum, filePath);
        }
    }
}
