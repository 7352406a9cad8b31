using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Services.BackendService
{
	/// <summary>
	/// The launcher configuration the backend hands out; nothing reads its values yet, so they are kept as they came.
	/// </summary>
	public class LauncherConfiguration
	{
		[JsonExtensionData]
		public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
	}
}
