using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace PriteRix.Logging
{
    public static class LoggerScopeExtensions
    {
        /// <summary>
        /// Marks the entries written inside the scope with FileOnly = true, for sinks that keep them to the log file.
        /// </summary>
        public static IDisposable FileOnlyScope(this ILogger logger)
        {
            return logger.BeginScope(new Dictionary<string, object> { { "FileOnly", true } });
        }
    }
}
