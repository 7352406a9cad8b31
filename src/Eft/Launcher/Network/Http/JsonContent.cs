using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Network.Http
{
	/// <summary>
	/// A JSON body (application/json, UTF-8). Json is the token it was made from.
	/// </summary>
	public class JsonContent : StringContent
	{
		public JToken Json { get; }

		public JsonContent(JToken json) : base(json.ToString(Formatting.None), Encoding.UTF8, "application/json")
		{
			Json = json;
		}
	}
}
