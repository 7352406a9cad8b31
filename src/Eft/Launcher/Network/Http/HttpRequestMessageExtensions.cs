using System.Net.Http;
using System.Threading;

namespace Eft.Launcher.Network.Http
{
	/// <summary>
	/// Values a request carries to the handlers: SkipAuth for the auth handler; the client and the token for a
	/// handler that sends the request again.
	/// </summary>
	public static class HttpRequestMessageExtensions
	{
		public const string SkipAuthKey = nameof(SkipAuth);
		public const string HttpClientKey = nameof(HttpClient);
		public const string CancellationTokenKey = nameof(CancellationToken);

		public static HttpRequestMessage SkipAuth(this HttpRequestMessage request, bool skip = true)
		{
			request.Properties[SkipAuthKey] = skip;
			return request;
		}

		public static bool IsAuthSkipped(this HttpRequestMessage request)
		{
			return request.Properties.TryGetValue(SkipAuthKey, out var skip) && skip is true;
		}

		public static HttpRequestMessage WithHttpClient(this HttpRequestMessage request, HttpClient httpClient)
		{
			request.Properties[HttpClientKey] = httpClient;
			return request;
		}

		public static HttpRequestMessage WithCancellationToken(this HttpRequestMessage request, CancellationToken cancellationToken)
		{
			request.Properties[CancellationTokenKey] = cancellationToken;
			return request;
		}
	}
}
