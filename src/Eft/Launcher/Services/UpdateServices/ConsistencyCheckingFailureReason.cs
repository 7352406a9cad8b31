/*
 * Names why a consistency check could not be carried out at all.
 */
namespace Eft.Launcher.Services.UpdateServices
{
    public enum ConsistencyCheckingFailureReason
    {
        FailedToReadConsistencyFile
    }
}
