/*
 * Two enums: the participation status in a branch and the access status of a branch.
 */
namespace Eft.Launcher.Services.SettingsService
{
  public enum BranchParticipationStatus
  {
    NotApplied,
    Applied,
    Approved,
    Suspended
  }

  public enum BranchStatus
  {
    Open,
    RegistrationRequired,
    Closed
  }
}
