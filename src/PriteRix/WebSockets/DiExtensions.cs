/*
 * Registers WebSocket support for dependency injection. The optional callback configures a
 * WebSocketSettingsBuilder, and both the built settings and WebSocketChannelFactory, as
 * IWebSocketClientFactory, are added as singletons.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace PriteRix.WebSockets;

public static class DiExtensions
{
    public static IServiceCollection AddWebSockets(this IServiceCollection services, Action<WebSocketSettingsBuilder>? configureSettings = default)
    {
        var settingsBuilder = new WebSocketSettingsBuilder();
        configureSettings?.Invoke(settingsBuilder);
        var settings = settingsBuilder.Build();
        
        services.AddSingleton(settings);
        services.AddSingleton<IWebSocketClientFactory, WebSocketChannelFactory>();
        return services;
    }
}
