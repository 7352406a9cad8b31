namespace Eft.Launcher.Services.DialogService
{
    /// <summary>
    /// The message a dialog window shows; the page renders the text for the name.
    /// </summary>
    public enum DialogWindowMessage
    {
        Unknown = 0,
        NoAccessToTheFolder,
        TheGameCannotBeStartedPleaseTryAgainLater,
        AbortTheInstallationProcess,
        YourParticipationInBranchHasBeenRevoked,
        TheBranchNoLongerExists,
        GameInSteamNeedRepair,
        FileUsedByAnotherProcessAndCannotBeUpdated,
        DoYouWantToClearDirectory,
        IsNotGameDirectory,
        DirectoryNotEmpty,
        DoYouWantToSendBugReportAfterGameCrash
    }
}
