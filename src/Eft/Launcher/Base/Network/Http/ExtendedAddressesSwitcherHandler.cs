using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Base.Network.Http;

/// <summary>
/// Sends each request to the switcher's current address; when that address cannot be reached, switches to the next
/// one and sends again, until every address has been tried.
/// </summary>
internal class ExtendedAddressesSwitcherHandler : DelegatingHandler
{
    private readonly IExtendedAddressesSwitcher _switcher;
    private readonly ILogger<ExtendedAddressesSwitcherHandler> _logger;

    public ExtendedAddressesSwitcherHandler(IExtendedAddressesSwitcher switcher, ILogger<ExtendedAddressesSwitcherHandler> logger,
        HttpMessageHandler innerHandler) : base(innerHandler)
    {
        _switcher = switcher;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var address = _switcher.GetCurrentAddress();
        var relative = GetRelativePart(request.RequestUri);
        for (var attempt = 1; ; attempt++)
        {
            if (relative != null)
                request.RequestUri = new Uri(address, relative);
            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException e) when (relative != null && attempt < _switcher.Addresses.Count)
            {
                var next = _switcher.SwitchNextAddress(address);
                _logger.LogWarning(e, "{Address} is not reachable, switching to {Next}", address, next);
                address = next;
            }
        }
    }

    /// <summary>
    /// The part of the URI after the known address it starts with; null when it starts with none of them.
    /// </summary>
    private string GetRelativePart(Uri requestUri)
    {
        var baseAddress = _switcher.Addresses.FirstOrDefault(a => a.IsBaseOf(requestUri));
        return baseAddress == null ? null : baseAddress.MakeRelativeUri(requestUri).OriginalString;
    }
}
