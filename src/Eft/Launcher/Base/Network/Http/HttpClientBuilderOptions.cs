/*
 * Lets callers replace how HttpClientBuilder.Build creates its bottom HttpClientHandler.
 */
using System;
using System.Net.Http;

namespace Eft.Launcher.Base.Network.Http;

public class HttpClientBuilderOptions
{
    public Func<HttpClientHandler> HttpClientHandlerFactory { get; set; } =
        static () => new HttpClientHandler();
}
