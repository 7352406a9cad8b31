using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace PriteRix.Logging
{
	public static class LoggingExtensions
	{
		/// <summary>
		/// The scope property that keeps an entry out of the console: it goes to the log file only.
		/// </summary>
		public const string FileOnlyProperty = "FileOnly";

		public static IDisposable FileOnlyScope(this ILogger logger)
		{
			return logger.BeginScope(new Dictionary<string, object> { { FileOnlyProperty, true } });
		}
	}
}
