using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Network.Http
{
	/// <summary>
	/// A response body read as the API envelope: code, message, data and args. It writes back the envelope it was read from.
	/// </summary>
	public class ApiContent : HttpContent
	{
		private readonly byte[] _body;

		public int Code { get; }
		public string Message { get; }
		public JToken Data { get; }
		public JToken Args { get; }

		public ApiContent(JToken envelope, int code, string message, JToken data, JToken args)
		{
			Code = code;
			Message = message;
			Data = data;
			Args = args;
			_body = Encoding.UTF8.GetBytes(envelope.ToString(Formatting.None));
			Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
		}

		protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
		{
			return stream.WriteAsync(_body, 0, _body.Length);
		}

		protected override bool TryComputeLength(out long length)
		{
			length = _body.Length;
			return true;
		}
	}
}
