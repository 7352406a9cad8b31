/*
 * Scheme, host and port of a download channel, converted to and from strings and URIs.
 */
using System;

namespace Jalmetra.Network.MultichannelDownloading
{
  public class ChannelEndpoint
  {
    public string Scheme { get; }
    public string Host { get; }
    public ushort Port { get; }

    public ChannelEndpoint(string scheme, string host, ushort port)
    {
      Scheme = scheme;
      Host = host;
      Port = port;
    }

    public static ChannelEndpoint Parse(string value) => FromUri(new Uri(value, UriKind.Absolute));

    /// <summary>
    /// Math.Max turns the -1 that Uri reports for a scheme with no default port into 0.
    /// </summary>
    public static ChannelEndpoint FromUri(Uri uri) => new ChannelEndpoint(uri.Scheme, uri.Host, (ushort)Math.Max(uri.Port, 0));

    /// <summary>
    /// Port 0 is left out. Because Uri supplies default ports, an https endpoint on 443 still
    /// prints ":443".
    /// </summary>
    public override string ToString() => $"{Scheme}://{Host}{(Port == 0 ? string.Empty : ":" + Port.ToString())}";

    public Uri ToUri() => new Uri(ToString());
  }
}
