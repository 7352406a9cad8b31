/*
 * Idle or busy state of site networking, plus the response code for OK (0).
 */
namespace Eft.Launcher.Services.SiteCommunicationService
{
  public enum SiteNetworkState
  {
    Idle,
    Busy,
  }

  public static class SiteResponseCode
  {
    public const int OK = 0;
  }
}
