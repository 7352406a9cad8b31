/// <summary>
/// Accepts channel settings whose endpoint URI scheme matches one of the two entries in
/// supportedSchemes, and builds an HttpMirrorChannel from the settings and context; CreateChannel
/// does not check the scheme itself.
/// </summary>
internal class SchemeChannelFactory : Jalmetra.Network.MultichannelDownloading.IChannelFactory
{
	public bool CanCreateChannelFor(Jalmetra.Network.MultichannelDownloading.ChannelSettings channelSettings)
	{
		return System.Array.IndexOf(supportedSchemes, channelSettings.Endpoint.Scheme) != -1;
	}
	public Jalmetra.Network.MultichannelDownloading.IChannel CreateChannel(Jalmetra.Network.MultichannelDownloading.ChannelSettings channelSettings, Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderContext context)
	{
		return new HttpMirrorChannel(channelSettings, context);
	}

	private static readonly string[] supportedSchemes = new string[] { StringTable.grq(6284), StringTable.grq(6283) };
}
