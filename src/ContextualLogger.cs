/*
 * Wraps another ILogger so that each entry it writes sits inside a scope carrying the
 * MultichannelDownloaderContext; scope and enabled checks go straight to the wrapped logger.
 */
using System;
using System.Collections.Generic;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.Logging;

internal class ContextualLogger : ILogger
{
    private readonly MultichannelDownloaderContext context;
    private readonly ILogger logger;

    public ContextualLogger(MultichannelDownloaderContext context, ILogger logger)
    {
        this.context = context;
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        return this.logger.BeginScope(state);
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return this.logger.IsEnabled(logLevel);
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        // A fresh one-entry scope is built on each call, so the context is attached even when the
        // caller opened no scope, and it is disposed right after the entry is written.
        var scope = new Dictionary<string, object>
        {
            {"MultichannelDownloaderContext", this.context}
        };
        using (this.BeginScope(scope))
        {
            this.logger.Log(logLevel, eventId, state, exception, formatter);
        }
    }
}
