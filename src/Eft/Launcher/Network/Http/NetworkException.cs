using System;
using System.Net.Http;

namespace Eft.Launcher.Network.Http
{
	/// <summary>
	/// A request that did not give a usable answer. IsConnectionError is true when the server could not be reached at all.
	/// </summary>
	public class NetworkException : Exception
	{
		public bool IsConnectionError { get; }

		public NetworkException(HttpRequestMessage request, string message, bool isConnectionError, Exception innerException)
			: base(string.IsNullOrEmpty(message) ? $"{request?.Method} {request?.RequestUri} failed" : message, innerException)
		{
			IsConnectionError = isConnectionError;
		}
	}
}
