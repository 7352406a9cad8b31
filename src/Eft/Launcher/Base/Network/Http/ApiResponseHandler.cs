using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Base.Network.Http;

/// <summary>
/// Reads the API envelope ({code, message, data, args} under the configured keys) into <see cref="ApiContent"/>.
/// A body without it is an error when throwIfParsingFailed is set, and is left as it is otherwise.
/// </summary>
internal class ApiResponseHandler : DelegatingHandler
{
    private readonly string _apiCodeKey;
    private readonly string _apiMessageKey;
    private readonly string _apiDataKey;
    private readonly string _apiArgsKey;
    private readonly bool _throwIfParsingFailed;

    public ApiResponseHandler(string apiCodeKey, string apiMessageKey, string apiDataKey, string apiArgsKey,
        bool throwIfParsingFailed, HttpMessageHandler innerHandler) : base(innerHandler)
    {
        _apiCodeKey = apiCodeKey;
        _apiMessageKey = apiMessageKey;
        _apiDataKey = apiDataKey;
        _apiArgsKey = apiArgsKey;
        _throwIfParsingFailed = throwIfParsingFailed;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        try
        {
            var json = response.Content is JsonContent jsonContent
                ? jsonContent.Json
                : JToken.Parse(await response.Content.ReadAsStringAsync());
            var envelope = (JObject)json;
            var code = envelope[_apiCodeKey] ?? throw new FormatException($"No '{_apiCodeKey}' in the answer");
            var apiContent = new ApiContent(envelope, code.Value<int>(), envelope[_apiMessageKey]?.Value<string>(),
                NullIfNull(envelope[_apiDataKey]), _apiArgsKey == null ? null : NullIfNull(envelope[_apiArgsKey]));
            response.Content?.Dispose();
            response.Content = apiContent;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (_throwIfParsingFailed)
                throw new WrongResponseHttpNetworkException(response, e);
        }

        return response;
    }

    private static JToken NullIfNull(JToken token) => token == null || token.Type == JTokenType.Null ? null : token;
}
