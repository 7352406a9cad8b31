/*
 * Holds a file's size, chunk size and one integer checksum per chunk.
 */
namespace Jalmetra.Network.MultichannelDownloading
{
	public class MultichannelFileMetadata
	{
		// Properties

		public long FleSize { get; set; }
		public int ChunkSize { get; set; }
		public int[] Checksums { get; set; }
	}
}
