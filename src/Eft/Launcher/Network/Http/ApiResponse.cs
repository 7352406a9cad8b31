using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Network.Http
{
	public static class ApiResponse
	{
		public static T ConvertData<T>(JToken data, JsonSerializer serializer)
		{
			return data.ToObject<T>(serializer);
		}

		/// <summary>
		/// The envelope the API response handler put in place of the body.
		/// </summary>
		public static ApiContent GetApiContent(this HttpResponseMessage response)
		{
			return response.Content as ApiContent ?? throw new WrongResponseHttpNetworkException(response, null);
		}
	}
}
