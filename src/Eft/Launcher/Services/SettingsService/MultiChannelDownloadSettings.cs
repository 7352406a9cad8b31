/*
 * Settable spare-node thresholds for multi-channel downloads; both default to zero.
 */
namespace Eft.Launcher.Services.SettingsService
{
  public class MultiChannelDownloadSettings
  {
    public int SpareNodeActivationThreshold { get; set; }
    public int SpareNodeThresholdTimeoutSec { get; set; }
  }
}
