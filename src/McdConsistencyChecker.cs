/*
 * Checks a downloaded file against per-chunk checksums fetched over HTTP and yields the indices of
 * chunks whose bytes do not match. GetCorruptedChunks builds the metadata path from the file URI
 * and the configured chunk size. GetFileMetadata tries each channel endpoint in turn for that
 * JSON. VerifyChunk compares a plain byte sum with each stored checksum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

internal class McdConsistencyChecker : IMcdConsistencyChecker
{
	// Fields and Properties

	private readonly int _chunkSize;
	public int ChunkSize => _chunkSize;

	private readonly ILogger<McdConsistencyChecker> _logger;

	// Constructors and Destructors

	public McdConsistencyChecker(
		IMultichannelDownloaderFactory mcdFactory,
		MultichannelDownloaderOptions mcdOptions,
		ILogger<McdConsistencyChecker> logger)
	{
		_chunkSize = mcdOptions.ChunkSize;
		_logger = logger;
	}

	// Methods

	public IEnumerable<int> GetCorruptedChunks(string downloadedFilePath, string fileDownloadUri,
		IReadOnlyCollection<ChannelSettings> channelSettings)
	{
		var metadataRelativeUri = $"{fileDownloadUri}.metadata?chunkSize={ChunkSize}";
		// As an iterator, this method runs nothing until enumeration starts; at that point .Result
		// blocks on the fetch, and a failure on every endpoint surfaces wrapped in an
		// AggregateException.
		var metadata = GetFileMetadata(metadataRelativeUri, channelSettings).Result;
		using var file = File.OpenRead(downloadedFilePath);
		var buffer = new byte[ChunkSize];
		var offset = 0;
		var bytesRead = ChunkSize;
		var i = 0;
		// The number of chunks checked comes from the metadata, not from the file length.
		while (i < metadata.Checksums.Length)
		{
			// Each read refills the buffer from index 0, and bytesRead limits the sum to fresh
			// bytes. With chunk size 4 and a 10-byte file, the reads return 4, 4, then 2 bytes;
			// past the end of the file bytesRead is 0, so the sum is 0.
			bytesRead = file.Read(buffer, offset, buffer.Length);
			var checksum = metadata.Checksums[i];
			if (!VerifyChunk(buffer, bytesRead, checksum))
			{
				yield return i;
			}

			++i;
		}
	}

	private async Task<MultichannelFileMetadata> GetFileMetadata(string metadataRelativeUri,
		IReadOnlyCollection<ChannelSettings> channelSettings)
	{
		using var httpClient = new HttpClient();
		foreach (var channel in channelSettings)
		{
			try
			{
				// Endpoints are tried in collection order and the first successful response wins;
				// only HttpRequestException moves on to the next endpoint, so a JSON error
				// propagates at once.
				var metadataUri = new Uri(channel.Endpoint, metadataRelativeUri);
				var metadataStream = await httpClient.GetStreamAsync(metadataUri).ConfigureAwait(false);
				using var streamReader = new StreamReader(metadataStream, Encoding.UTF8, true, 8192, true);
				using var jsonReader = new JsonTextReader(streamReader);
				return new JsonSerializer().Deserialize<MultichannelFileMetadata>(jsonReader);
			}
			catch (HttpRequestException e)
			{
				_logger.LogDebug(e, "Could not get metadata from relative uri: {metadataRelativeUri}", metadataRelativeUri);
			}
		}

		// Reached when every endpoint failed or the collection was empty.
		throw new HttpRequestException("Failed to get file metadata at path: " + metadataRelativeUri);
	}

	public bool VerifyChunk(byte[] chunk, int chunkSize, int checksum)
	{
		// Sums only the first chunkSize bytes, each a value from 0 to 255; for example, bytes 1,
		// 2, 3 give 6. chunkSize must not exceed the array length.
		int sum = 0;
		for (int i = 0; i < chunkSize; ++i)
		{
			sum += chunk[i];
		}

		return sum == checksum;
	}
}
