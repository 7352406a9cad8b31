using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading.Tasks;

namespace Eft.Launcher.Network.Http
{
	/// <summary>
	/// Builds an HttpClient from a chain of message handlers. A builder keeps its state: each consumer takes its own.
	/// </summary>
	public interface IHttpClientBuilder
	{
		IHttpClientBuilder AddExceptionHandling(bool ensureSuccessStatusCodes = true);
		IHttpClientBuilder AddRequestMetadata(bool addLanguage, bool addBranchName, bool addGame, bool addGameVersion = false, bool addAuthProvider = false);
		IHttpClientBuilder AddAuthentication();
		IHttpClientBuilder AddAcExtendedAddresses();
		IHttpClientBuilder AddBackendExtendedAddresses();
		IHttpClientBuilder AddLogging<TLogger>();
		IHttpClientBuilder AddApiResponses(string apiCodeKey, string apiMessageKey, string apiDataKey, string apiArgsKey, bool throwIfParsingFailed);
		IHttpClientBuilder AddApiResponses(string apiCodeKey, string apiMessageKey, string apiDataKey, bool throwIfParsingFailed);
		IHttpClientBuilder AddJsonResponses();
		IHttpClientBuilder AddCompression();
		IHttpClientBuilder AddCallback(Func<HttpRequestMessage, Task> onRequest, Func<HttpResponseMessage, Task> onResponse);
		IHttpClientBuilder AddEtag(IFileCache fileCache);
		IHttpClientBuilder AddCacheControl(IFileCache fileCache);
		IHttpClientBuilder WithBaseAddress(Uri baseAddress);
		IHttpClientBuilder WithTimeout(TimeSpan timeout);
		IHttpClientBuilder WithCookieContainer(CookieContainer cookieContainer);
		/// <summary>The client passes a challenge answer on as it is, without the captcha step (the browser's own requests).</summary>
		IHttpClientBuilder WithoutCaptcha();
		HttpClient Build();
	}
}
