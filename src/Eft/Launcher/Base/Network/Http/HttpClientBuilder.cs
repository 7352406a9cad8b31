/*
 * Assembles an HttpClient from a chain of message handlers picked through fluent calls. Each Add
 * method only records a factory that wraps whatever handler sits below it, and the With methods
 * only store settings. Nothing is built until Build: it creates the bottom HttpClientHandler from
 * the options factory, optionally wraps it in a CaptchaHandler, runs the recorded factories, and
 * then sets the base address and timeout. The order of Add calls fixes the handler nesting, while
 * With calls can come at any point before Build. The stored state is reused, so each Build call
 * makes new handler instances from the same list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Eft.Launcher.Base.Network.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.AuthService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;

namespace Eft.Launcher.Base.Network.Http;

class HttpClientBuilder : IHttpClientBuilder
{
    static HttpClientBuilder()
    {
        // This is a process-wide setting, applied once when the type is first used, so it affects
        // more than the clients built here.
        ServicePointManager.DefaultConnectionLimit = 4;
    }

    /// <summary>
    /// Build applies these entries, so the position of each Add call in this list decides where its
    /// handler sits in the chain.
    /// </summary>
    private readonly List<Func<HttpMessageHandler, HttpMessageHandler>> _handlerFunctions = new(); // Order dependent

    private readonly IServiceProvider _serviceProvider;
    private readonly HttpClientBuilderOptions _httpClientBuilderOptions;
    private readonly ICaptchaHandler _captchaHandler;
    /// <summary>
    /// Handed unresolved to AuthMessageHandler, so building a client never reads its Value.
    /// </summary>
    private readonly Lazy<IAuthService> _authServiceLazy;
    private readonly ISettingsService _settingsService;
    private readonly ILauncherMetadata _launcherMetadata;
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Stays null, leaving the client without a base address, unless WithBaseAddress or one of the
    /// extended-address methods sets it.
    /// </summary>
    private Uri? _baseAddress;
    private TimeSpan? _timeout;
    private CookieContainer? _cookieContainer;
    private bool _withoutCaptcha;

    public HttpClientBuilder(IServiceProvider serviceProvider, HttpClientBuilderOptions httpClientBuilderOptions,
        ICaptchaHandler captchaHandler, Lazy<IAuthService> authServiceLazy, ISettingsService settingsService,
        ILauncherMetadata launcherMetadata, ILoggerFactory loggerFactory)
    {
        _serviceProvider = serviceProvider;
        _httpClientBuilderOptions = httpClientBuilderOptions;
        _captchaHandler = captchaHandler;
        _authServiceLazy = authServiceLazy;
        _settingsService = settingsService;
        _launcherMetadata = launcherMetadata;
        _loggerFactory = loggerFactory;
    }

    public IHttpClientBuilder AddExceptionHandling(bool ensureSuccessStatusCodes)
    {
        // The flag is captured when Add is called, and every Build creates a new handler with that
        // captured value.
        _handlerFunctions.Add(inner => new HttpClientExceptionHandler(ensureSuccessStatusCodes, inner));
        return this;
    }

    public IHttpClientBuilder AddRequestMetadata(bool addLanguage, bool addBranchName, bool addGame, bool addGameVersion,
        bool addAuthProvider)
    {
        _handlerFunctions.Add(inner =>
            new MetadataRequestMessageHandler(_settingsService, _launcherMetadata, addLanguage, addBranchName, addGame,
                addGameVersion, addAuthProvider, inner));
        return this;
    }

    public IHttpClientBuilder AddAuthentication()
    {
        _handlerFunctions.Add(AddAuthInternal);
        return this;
    }

    public IHttpClientBuilder AddAcExtendedAddresses()
    {
        // Resolved now, at Add time and not at Build, and then shared by every client this builder
        // makes. Throws if the provider is not registered or returns null.
        var extendedAddressesSwitcher = _serviceProvider.GetService<IExtendedAddressesSwitcherProvider>()?.GetForAuthCenter() ?? throw new InvalidOperationException($"Unknown implementation for {nameof(IExtendedAddressesSwitcherProvider)}");
        // ??= keeps an address that was already set. For example, after WithBaseAddress(x) this
        // line changes nothing, but a later WithBaseAddress(y) still replaces the default with y.
        _baseAddress ??= _settingsService.AuthCenterUris[0];

        var logger = _serviceProvider.GetRequiredService<ILogger<ExtendedAddressesSwitcherHandler>>();
        _handlerFunctions.Add(inner => new ExtendedAddressesSwitcherHandler(extendedAddressesSwitcher, logger, inner));
        return this;
    }

    public IHttpClientBuilder AddBackendExtendedAddresses()
    {
        var extendedAddressesSwitcher = _serviceProvider.GetService<IExtendedAddressesSwitcherProvider>()?.GetForBackend() ?? throw new InvalidOperationException($"Unknown implementation for {nameof(IExtendedAddressesSwitcherProvider)}");
        // Works the same way as the auth-center case, but only the first LauncherBackendUris entry
        // becomes the default.
        _baseAddress ??= _settingsService.LauncherBackendUris[0];

        var logger = _serviceProvider.GetRequiredService<ILogger<ExtendedAddressesSwitcherHandler>>();
        _handlerFunctions.Add(inner => new ExtendedAddressesSwitcherHandler(extendedAddressesSwitcher, logger, inner));
        return this;
    }

    public IHttpClientBuilder AddLogging<TLogger>()
    {
        _handlerFunctions.Add(inner => AddLoggingInternal<TLogger>(inner));
        return this;
    }

    public IHttpClientBuilder AddApiResponses(string apiCodeKey, string apiMessageKey, string apiDataKey,
        string apiArgsKey, bool throwIfParsingFailed)
    {
        _handlerFunctions.Add(inner => new ApiResponseHandler(apiCodeKey, apiMessageKey, apiDataKey, apiArgsKey,
            throwIfParsingFailed, inner));
        return this;
    }

    public IHttpClientBuilder AddApiResponses(string apiCodeKey, string apiMessageKey, string apiDataKey,
        bool throwIfParsingFailed)
    {
        // Passes a null args key, so ApiResponseHandler gets no key for arguments.
        return AddApiResponses(apiCodeKey, apiMessageKey, apiDataKey, null, throwIfParsingFailed);
    }

    public IHttpClientBuilder AddJsonResponses()
    {
        _handlerFunctions.Add(inner => new JsonResponseHandler(inner));
        return this;
    }

    public IHttpClientBuilder AddCompression()
    {
        _handlerFunctions.Add(inner => new ResponseDecompressionHandler(inner));
        return this;
    }

    public IHttpClientBuilder AddCallback(Func<HttpRequestMessage, Task>? onRequest, Func<HttpResponseMessage, Task>? onResponse)
    {
        _handlerFunctions.Add(inner => new CallbackMessageHandler(onRequest, onResponse, inner));
        return this;
    }
    
    public IHttpClientBuilder AddEtag(IFileCache fileCache)
    {
        // A new logger and handler are made on each Build, but every client built here shares the
        // same fileCache.
        _handlerFunctions.Add(inner => new ETagMessageHandler(inner, fileCache, _loggerFactory.CreateLogger<ETagMessageHandler>()));
        return this;
    }

    public IHttpClientBuilder AddCacheControl(IFileCache fileCache)
    {
        _handlerFunctions.Add(inner => new CacheControlMessageHandler(inner, fileCache, _loggerFactory.CreateLogger<CacheControlMessageHandler>()));
        return this;
    }
    
    public IHttpClientBuilder WithBaseAddress(Uri baseAddress)
    {
        _baseAddress = baseAddress;
        return this;
    }

    public IHttpClientBuilder WithTimeout(TimeSpan timeout)
    {
        _timeout = timeout;
        return this;
    }

    public IHttpClientBuilder WithCookieContainer(CookieContainer cookieContainer)
    {
        _cookieContainer = cookieContainer;
        return this;
    }

    public IHttpClientBuilder WithoutCaptcha()
    {
        _withoutCaptcha = true;
        return this;
    }

    public HttpClient Build()
    {
        // A new bottom handler is made on each Build, so clients never share one. Its own cookie
        // container is replaced only when WithCookieContainer was called.
        var httpClientHandler = _httpClientBuilderOptions.HttpClientHandlerFactory();
        if (_cookieContainer != null)
            httpClientHandler.CookieContainer = _cookieContainer;

        HttpMessageHandler handler = _withoutCaptcha ? httpClientHandler : new CaptchaHandler(_captchaHandler, _serviceProvider, httpClientHandler);
        // The first registered function is applied last, so the first Add call becomes the
        // outermost handler and sees requests first; the Cloudflare retry handler (unless WithoutCaptcha) sits
        // innermost, just above the HttpClientHandler.
        for (var i = _handlerFunctions.Count - 1; i >= 0; i--)
            handler = _handlerFunctions[i].Invoke(handler);

        // BaseAddress may be null, in which case requests must use absolute URIs.
        var client = new HttpClient(handler) { BaseAddress = _baseAddress };
        // Without WithTimeout, the client keeps HttpClient's default timeout.
        if (_timeout.HasValue)
            client.Timeout = _timeout.Value;

        return client;
    }

    private HttpMessageHandler AddAuthInternal(HttpMessageHandler inner)
    {
        return new AuthMessageHandler(_authServiceLazy, inner);
    }

    private HttpMessageHandler AddLoggingInternal<T>(HttpMessageHandler inner)
    {
        // The logger name is the type name plus "LoggingHandler", so AddLogging<Foo> gives
        // "FooLoggingHandler".
        return new LoggingHandler(typeof(T).Name + nameof(LoggingHandler), _serviceProvider, inner);
    }
}
