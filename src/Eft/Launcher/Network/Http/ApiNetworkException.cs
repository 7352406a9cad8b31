/*
 * Carries the parts of an API envelope whose code was not 0 up to the caller, as a
 * NetworkException that is never flagged as a connection error.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Network.Http
{
	/// <summary>
	/// The server answered with an API envelope whose code is not 0.
	/// </summary>
	public class ApiNetworkException : NetworkException
	{
		public int ApiCode { get; }
		public string ApiMessage { get; }
		public JToken ApiData { get; }
		public JToken ApiArgs { get; }

		/// <summary>
		/// A null or empty message is replaced by the text "API error {code} from {request URI}:
		/// {apiMessage}", e.g. code 5 gives "API error 5 from …: …"; a null response leaves the URI
		/// part blank.
		/// </summary>
		public ApiNetworkException(HttpResponseMessage response, int apiCode, string apiMessage, JToken apiData, JToken apiArgs = null, string message = "", Exception innerException = null)
			: base(response?.RequestMessage, string.IsNullOrEmpty(message) ? $"API error {apiCode} from {response?.RequestMessage?.RequestUri}: {apiMessage}" : message, false, innerException)
		{
			ApiCode = apiCode;
			ApiMessage = apiMessage;
			ApiData = apiData;
			ApiArgs = apiArgs;
		}
	}
}
