/*
 * Wraps failures of the binary patch step in the launcher's coded exception type. Each static
 * factory sets the same error code, passes the old and new file sizes as string args, and keeps
 * the caught exception as the inner one.
 */
using System;
using Eft.Launcher;

namespace PriteRix.Updating
{
    /// <summary>
    /// A failure while creating a patch; the args are the old and new file sizes (and the time limit).
    /// </summary>
    public class PatchAlgorithmException : JalmetraException
    {
        /// <summary>
        /// Private, so instances come only from the three factories below.
        /// </summary>
        private PatchAlgorithmException(JalmetraExceptionCode code, Exception innerException, params string[] args)
            : base(code, innerException, args)
        {
        }

        public static PatchAlgorithmException BsDiffStackOverflow(long oldFileSize, long newFileSize, Exception innerException)
        {
            return new PatchAlgorithmException(JalmetraExceptionCode.ErrorDuringCreatingThePatchBetweenFiles, innerException,
                oldFileSize.ToString(), newFileSize.ToString());
        }

        public static PatchAlgorithmException BsDiffOutOfMemory(long oldFileSize, long newFileSize, Exception innerException)
        {
            return new PatchAlgorithmException(JalmetraExceptionCode.ErrorDuringCreatingThePatchBetweenFiles, innerException,
                oldFileSize.ToString(), newFileSize.ToString());
        }

        /// <summary>
        /// The only factory that adds a third arg, the time limit in TimeSpan's default text (five
        /// minutes gives "00:05:00"). The other two give the same code and args, so only the inner
        /// exception tells them apart.
        /// </summary>
        public static PatchAlgorithmException BsDiffOutOfTime(long oldFileSize, long newFileSize, TimeSpan timeout, Exception innerException)
        {
            return new PatchAlgorithmException(JalmetraExceptionCode.ErrorDuringCreatingThePatchBetweenFiles, innerException,
                oldFileSize.ToString(), newFileSize.ToString(), timeout.ToString());
        }
    }
}
