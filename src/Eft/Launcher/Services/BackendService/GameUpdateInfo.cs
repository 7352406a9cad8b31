using Newtonsoft.Json;

namespace Eft.Launcher.Services.BackendService
{
	/// <summary>
	/// One update of a branch (from one version to the next), as the launcher backend describes it.
	/// </summary>
	public class GameUpdateInfo
	{
		[JsonProperty("fromVersion")]
		public JalmetraVersion FromVersion { get; set; }

		[JsonProperty("version")]
		public JalmetraVersion Version { get; set; }

		[JsonProperty("downloadUri")]
		public string DownloadUri { get; set; }
	}
}
