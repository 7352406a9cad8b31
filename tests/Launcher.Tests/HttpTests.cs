/*
 * Checks the launcher's HTTP client builder and its handlers against a local server. The tests
 * cover ETag caching, falling over to the next backend address, turning bad answers into network
 * exceptions, the challenge page with and without a solver, and the Cache-Control cache. Each test
 * builds its client from the provider that the launcher's service registration gives, adding only
 * the handlers it examines.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.BackendService;
using Microsoft.Extensions.DependencyInjection;
using Moq;
using StandIn;
using Xunit;

namespace Launcher.Tests
{
	/// <summary>
	/// The HTTP pipeline as the composition root gives it: the builder, its handlers and the file cache, against the
	/// stand-in server.
	/// </summary>
	public class HttpTests
	{
		[Fact]
		public async Task ACachedResponseIsServedAgainWithItsETag()
		{
			using (var h = new LauncherHarness())
			{
				h.AddFile("page.html", "<p>page</p>");
				var seen = new List<string>();
				// Records the If-None-Match header of each request; the lock is needed because the
				// server may raise the event on its own threads.
				h.Server.RequestReceived += r => { lock (seen) seen.Add(r.Headers["If-None-Match"]); };
				var client = h.Provider.GetRequiredService<IHttpClientBuilder>()
					.AddEtag(h.Provider.GetRequiredService<IFileCache>())
					.WithBaseAddress(h.Stand.BaseUri)
					.Build();
				var uri = StandInServer.SiteResourcesPath.TrimStart('/') + "page.html";

				var first = await client.GetAsync(uri);
				var second = await client.GetAsync(uri);
				// The first request carries no tag and the second carries the first response's
				// ETag. Even so, the caller still gets 200 and the full body.
				Assert.Equal(HttpStatusCode.OK, second.StatusCode);
				Assert.Equal("<p>page</p>", await second.Content.ReadAsStringAsync());
				Assert.Null(seen[0]);
				Assert.Equal(first.Headers.ETag.Tag, seen[1]);
			}
		}

		[Fact]
		public async Task TheNextBackendAddressIsUsedWhenTheFirstFails()
		{
			// Port 0 lets the OS pick a free port, and stopping the listener at once leaves an
			// address that refuses connections.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var dead = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
			probe.Stop();
			// The dead address is listed first, so the first backend call has to fall over to the
			// working server.
			using (var stand = new StandInServerFixture())
			using (var h = new LauncherHarness(dead, stand.BaseUri))
			{
				stand.AddFile("game.zip", new byte[3]);
				stand.Server.AddGamePackage("eft", "live", "2.0.0.0", "game.zip");
				var backend = h.Provider.GetRequiredService<ILauncherBackendService>();
				Assert.Equal("2.0.0.0", (await backend.GetGamePackage("eft", "live")).Version.ToString());
				// The switch holds for the next requests.
				var requests = 0;
				stand.Server.RequestReceived += r => requests++;
				await backend.GetGamePackage("eft", "live");
				// Exactly one request reaches the working server for the second call.
				Assert.Equal(1, requests);
			}
		}

		[Fact]
		public async Task AnswersThatAreNotAnEnvelopeOrNotASuccessAreWrongResponses()
		{
			using (var h = new LauncherHarness())
			{
				h.AddFile("plain.txt", "not json");
				var client = h.Provider.GetRequiredService<IHttpClientBuilder>()
					.AddExceptionHandling()
					.AddApiResponses("code", "message", "data", true)
					.AddJsonResponses()
					.WithBaseAddress(h.Stand.BaseUri)
					.Build();
				// A plain-text body can't be read as the code/message/data envelope.
				await Assert.ThrowsAsync<WrongResponseHttpNetworkException>(() => client.GetAsync("plain.txt"));
				var statusOnly = h.Provider.GetRequiredService<IHttpClientBuilder>().AddExceptionHandling().WithBaseAddress(h.Stand.BaseUri).Build();
				// Without the envelope handlers a 404 still becomes a wrong-response error,
				// wrapping the HttpRequestException from the status check.
				var missing = await Assert.ThrowsAsync<WrongResponseHttpNetworkException>(() => statusOnly.GetAsync("missing.txt"));
				Assert.IsType<HttpRequestException>(missing.InnerException);
				// An absolute URI overrides the base address; port 1 on loopback is expected to
				// refuse, which gives a connection error.
				var unreachable = await Assert.ThrowsAsync<NetworkException>(() => client.GetAsync("http://127.0.0.1:1/"));
				Assert.True(unreachable.IsConnectionError);
			}
		}

		[Fact]
		public async Task AChallengeTheLauncherCannotPassFailsTheRequest()
		{
			using (var h = new LauncherHarness())
			{
				// Setting a sitekey makes the server answer with a challenge instead of the page.
				h.Server.FrontChallengeSitekey = "site-key";
				var client = h.Provider.GetRequiredService<IHttpClientBuilder>().WithBaseAddress(h.Stand.BaseUri).Build();
				var e = await Assert.ThrowsAsync<CloudflareCaptchaException>(() => client.GetAsync(StandInServer.SiteResourcesPath.TrimStart('/') + "a"));
				// The exception carries the sitekey the server sent.
				Assert.Equal("site-key", e.Sitekey);
				// The browser's own client (the scheme handler's) gets the challenge page itself.
				var browser = h.Provider.GetRequiredService<IHttpClientBuilder>().WithBaseAddress(h.Stand.BaseUri).WithoutCaptcha().Build();
				Assert.Equal(HttpStatusCode.Forbidden, (await browser.GetAsync(StandInServer.SiteResourcesPath.TrimStart('/') + "a")).StatusCode);
			}
		}

		[Fact]
		public async Task AChallengeTheUserPassesSendsTheRequestAgain()
		{
			using (var stand = new StandInServerFixture())
			{
				stand.AddFile("a", System.Text.Encoding.UTF8.GetBytes("page"));
				stand.Server.FrontChallengeSitekey = "site-key";
				var solver = new Mock<ICaptchaHandler>();
				// When called, the solver clears the server's sitekey and reports success, so the
				// retried request gets the page.
				solver.Setup(c => c.Handle(It.IsAny<HttpResponseMessage>(), It.IsAny<HttpClientHandler>()))
					.Callback(() => stand.Server.FrontChallengeSitekey = null).ReturnsAsync(true);
				// The GUI's challenge window is registered after the Core's services, as here.
				using (var provider = new ServiceCollection().AddLauncherServices(null).AddSingleton(solver.Object).BuildLauncherServiceProvider())
				{
					var client = provider.GetRequiredService<IHttpClientBuilder>().WithBaseAddress(stand.BaseUri).Build();
					Assert.Equal("page", await client.GetStringAsync(StandInServer.SiteResourcesPath.TrimStart('/') + "a"));
				}
			}
		}

		[Fact]
		public async Task TheCacheControlCacheAnswersOnlyGetsOfTheSameUri()
		{
			using (var h = new LauncherHarness())
			{
				// GET echoes the query string and POST answers a fixed text; both responses allow
				// caching for 60 seconds.
				h.Server.Map("GET", "/cached", ctx => WriteCachedAsync(ctx, "got " + ctx.Request.Url.Query));
				h.Server.Map("POST", "/cached", ctx => WriteCachedAsync(ctx, "posted"));
				var client = h.Provider.GetRequiredService<IHttpClientBuilder>()
					.AddCacheControl(h.Provider.GetRequiredService<IFileCache>())
					.WithBaseAddress(h.Stand.BaseUri)
					.Build();
				Func<Task<string>> post = async () => await (await client.PostAsync("cached", new StringContent(""))).Content.ReadAsStringAsync();

				Assert.Equal("posted", await post());
				Assert.Equal("got ", await client.GetStringAsync("cached"));
				// A cached GET answer is not returned for a POST to the same path.
				Assert.Equal("posted", await post());
				// Query values that differ only in letter case are different resources.
				Assert.Equal("got ?v=A", await client.GetStringAsync("cached?v=A"));
				// If the cache ignored case, this would have returned the answer cached for v=A.
				Assert.Equal("got ?v=a", await client.GetStringAsync("cached?v=a"));
			}
		}

		/// <summary>
		/// Adds a 60-second max-age before writing the text.
		/// </summary>
		private static Task WriteCachedAsync(HttpListenerContext ctx, string text)
		{
			ctx.Response.AddHeader("Cache-Control", "max-age=60");
			return StandInServer.WriteTextAsync(ctx, text);
		}
	}
}
