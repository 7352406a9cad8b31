using System;
using System.Net.Http;

namespace Eft.Launcher.Network.Http
{
	/// <summary>
	/// The server answered, but not with what the client expects (an error status or a body that is not an API envelope).
	/// </summary>
	public class WrongResponseHttpNetworkException : NetworkException
	{
		public WrongResponseHttpNetworkException(HttpResponseMessage response, Exception innerException)
			: base(response?.RequestMessage, $"Wrong response {(int?)response?.StatusCode} from {response?.RequestMessage?.RequestUri}", false, innerException)
		{
		}
	}
}
