using Newtonsoft.Json;

namespace Eft.Launcher.Services.BackendService
{
	/// <summary>
	/// The launcher's own distribution, as the launcher backend describes it.
	/// </summary>
	public class LauncherDistribResponseData
	{
		[JsonProperty("version")]
		public JalmetraVersion Version { get; set; }

		[JsonProperty("downloadUri")]
		public string DownloadUri { get; set; }

		[JsonProperty("hash")]
		public string Hash { get; set; }
	}
}
