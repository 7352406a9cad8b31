using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Network.Http
{
	public static class ExceptionsHandlingLoggerExtensions
	{
		/// <summary>
		/// Runs the call; a failure is logged with the message and rethrown as it is.
		/// </summary>
		public static async Task<T> WithExceptionsHandling<T>(this ILogger logger, string errorMessage, Func<Task<T>> action)
		{
			try
			{
				return await action();
			}
			catch (Exception e)
			{
				logger.LogError(e, errorMessage);
				throw;
			}
		}
	}
}
