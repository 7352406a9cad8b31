using System;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Logging
{
	public static class LoggingExtensions
	{
		/// <summary>
		/// Logs a caught exception as an error, with its message template and arguments.
		/// </summary>
		public static void Exception(this ILogger logger, Exception exception, string message, params object[] args)
		{
			logger.LogError(exception, message, args);
		}
	}
}
