using Newtonsoft.Json;

namespace Eft.Launcher.Services.BackendService
{
	/// <summary>
	/// The full game package of a branch, as the launcher backend describes it.
	/// </summary>
	public class GamePackageInfo
	{
		[JsonProperty("version")]
		public JalmetraVersion Version { get; set; }

		[JsonProperty("downloadUri")]
		public string DownloadUri { get; set; }

		[JsonProperty("requiredFreeSpace")]
		public long RequiredFreeSpace { get; set; }
	}
}
