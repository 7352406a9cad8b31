using Eft.Launcher;

namespace PriteRix.Downloading
{
    /// <summary>
    /// A download asked with a blank uri or a destination without a file name.
    /// </summary>
    public class DownloadManagementServiceException : JalmetraException
    {
        private DownloadManagementServiceException(JalmetraExceptionCode code, string argument) : base(code, argument)
        {
        }

        public static DownloadManagementServiceException WrongUri(string uri)
        {
            return new DownloadManagementServiceException(JalmetraExceptionCode.ErrorWhileDownloadingTheFile, uri);
        }

        public static DownloadManagementServiceException WrongDestinationPath(string destinationPath)
        {
            return new DownloadManagementServiceException(JalmetraExceptionCode.ErrorWhileDownloadingTheFile, destinationPath);
        }
    }
}
