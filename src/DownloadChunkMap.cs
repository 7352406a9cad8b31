/*
 * Tracks which fixed-size chunks of a file being downloaded are already written, and stores that
 * state as a trailer after the file's data in the same stream. Create builds a map with every
 * chunk unfilled and writes the trailer, while Open rebuilds the map by checking and reading an
 * existing trailer. MarkChunkDone updates one chunk in memory and rewrites the flag byte that
 * holds its bit, so a map must come from Create or Open first. TrimToFileSize cuts the trailer
 * off, leaving only the file data. The trailer is a signature, a version byte, four reserved
 * bytes, the chunk size and a one-bit-per-chunk bitmap.
 */
using System;
using System.Linq;

internal class DownloadChunkMap
{
	/// <summary>
	/// Bytes reserved at the start of the trailer for the encoded signature; Open rejects any
	/// stream shorter than fileSize plus this.
	/// </summary>
	public const byte SignatureSize = 32;
	private const byte FormatVersion = 1;
	private static readonly System.Buffers.ArrayPool<byte> BufferPool;
	private static readonly System.Text.Encoding TextEncoding;
	private static readonly char[] SignatureChars;
	/// <summary>
	/// Fixed trailer bytes before the flag bitmap: 32 signature, 1 version, 4 reserved and 4 chunk
	/// size, so 41.
	/// </summary>
	private static readonly ushort HeaderSize;
	/// <summary>
	/// Starts at the chunk count in a created map, or counts clear flag bits in an opened one;
	/// MarkChunkDone lowers it by one.
	/// </summary>
	private int remainingChunks;
	private readonly int metadataSize;
	private readonly long fileSize;
	private readonly byte version;
	private readonly int chunkSize;
	private readonly ChunkEntry[] chunks;
	public System.Collections.Generic.IReadOnlyCollection<ChunkEntry> Chunks
	{
		get
		{
			return this.chunks;
		}
	}
	public int RemainingChunks
	{
		get
		{
			return this.remainingChunks;
		}
		private set
		{
			this.remainingChunks = value;
		}
	}
	public int MetadataSize
	{
		get
		{
			return this.metadataSize;
		}
	}
	/// <summary>
	/// Example: fileSize 10 and chunkSize 4 give two full chunks at offsets 0 and 4, plus a 2-byte
	/// chunk at offset 8. That makes three chunks, one flag byte and a metadataSize of 42. A file
	/// size that is an exact multiple of chunkSize adds no short chunk.
	/// </summary>
	private DownloadChunkMap(long fileSize, int chunkSize)
	{
		this.version = FormatVersion;
		this.fileSize = fileSize;
		this.chunkSize = chunkSize;
		long remainder;
		int fullChunks = (int)System.Math.DivRem(this.fileSize, chunkSize, out remainder);
		int lastChunkSize = (int)remainder;
		int chunkCount = fullChunks + ((lastChunkSize > 0) ? 1 : 0);
		this.metadataSize = HeaderSize + DownloadChunkMap.GetFlagsByteCount(chunkCount);
		this.chunks = new ChunkEntry[chunkCount];
		for (int i = 0; i < fullChunks; i++)
		{
			this.chunks[i] = new ChunkEntry(i, (long)i * chunkSize, chunkSize, false);
		}
		if (lastChunkSize > 0)
		{
			this.chunks[fullChunks] = new ChunkEntry(fullChunks, (long)fullChunks * chunkSize, lastChunkSize, false);
		}
		this.RemainingChunks = chunkCount;
	}
	/// <summary>
	/// The chunk count is recomputed from fileSize and the stored chunk size, so the caller must
	/// pass the same fileSize the trailer was written for. Any mismatch or short read throws.
	/// </summary>
	private DownloadChunkMap(System.IO.Stream destinationStream, long fileSize)
	{
		if (destinationStream.Length < fileSize + SignatureSize)
		{
			throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Destination file access error! (length < fileSize + sizeof(padding))");
		}
		this.fileSize = fileSize;
		destinationStream.Position = fileSize;
		int recordLength = (int)(destinationStream.Length - fileSize);
		byte[] buffer = DownloadChunkMap.BufferPool.Rent(recordLength);
		try
		{
			if (destinationStream.Read(buffer, 0, SignatureSize) != SignatureSize)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Destination file access error!");
			}
			char[] signature = DownloadChunkMap.TextEncoding.GetChars(buffer, 0, SignatureSize);
			// Makes the decoded length match SignatureChars before the element-wise comparison.
			System.Array.Resize(ref signature, DownloadChunkMap.SignatureChars.Length);
			if (!signature.SequenceEqual(DownloadChunkMap.SignatureChars))
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Destination file does not contain Multichannel info!");
			}
			this.version = (byte)destinationStream.ReadByte();
			if (this.version != FormatVersion)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Destination file was created by Jalmetra.Network.MultichannelDownloading.Unity of version {0} and that is very unlikely to be compatible with version {1}!");
			}
			// Offset 33 is just past the signature and version byte. The next four bytes are read
			// but unused, which keeps buffer offsets equal to trailer offsets, so the chunk size
			// lands at 37.
			int offset = 33;
			if (destinationStream.Read(buffer, offset, 4) != 4)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("There is not enough data to determine Multichannel info version!");
			}
			offset += 4;
			if (destinationStream.Read(buffer, offset, 4) != 4)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("There is not enough data to determine Multichannel info chunk size!");
			}
			// BitConverter uses the machine's byte order, while WriteMetadata stores the value low
			// byte first; the two agree on little-endian machines.
			this.chunkSize = BitConverter.ToInt32(buffer, offset);
			if (this.chunkSize <= 0)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Wrong data format: chunk size can not be less than zero.");
			}
			long remainder;
			int fullChunks = (int)System.Math.DivRem(this.fileSize, this.chunkSize, out remainder);
			int lastChunkSize = (int)remainder;
			int chunkCount = fullChunks + ((lastChunkSize > 0) ? 1 : 0);
			int flagsByteCount = DownloadChunkMap.GetFlagsByteCount(chunkCount);
			this.metadataSize = HeaderSize + flagsByteCount;
			if (destinationStream.Length < fileSize + this.MetadataSize)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Destination file does not contain full multichannel info!");
			}
			// Placing the flags at HeaderSize in the buffer lets GetFlag use the same offset as
			// the trailer layout.
			if (destinationStream.Read(buffer, HeaderSize, flagsByteCount) != flagsByteCount)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("There is not enough data to read all multichannel downloading flags!");
			}
			this.chunks = new ChunkEntry[chunkCount];
			for (int i = 0; i < chunkCount; i++)
			{
				int size = (i < fullChunks) ? this.chunkSize : lastChunkSize;
				bool isFilled = DownloadChunkMap.GetFlag(buffer, HeaderSize, i);
				this.chunks[i] = new ChunkEntry(i, (long)i * this.chunkSize, size, isFilled);
				if (!isFilled)
				{
					// This constructor never sets remainingChunks beforehand, so it starts at zero
					// and ends as the number of unfilled chunks.
					this.RemainingChunks++;
				}
			}
		}
		finally
		{
			DownloadChunkMap.BufferPool.Return(buffer, false);
		}
	}
	/// <summary>
	/// Also resizes the stream to fileSize plus MetadataSize, so the trailer space exists before
	/// any chunk data is written.
	/// </summary>
	public static DownloadChunkMap Create(System.IO.Stream destinationStream, long fileSize, int chunkSize)
	{
		DownloadChunkMap result = new DownloadChunkMap(fileSize, chunkSize);
		result.WriteMetadata(destinationStream);
		return result;
	}
	public static DownloadChunkMap Open(System.IO.Stream destinationStream, long fileSize)
	{
		return new DownloadChunkMap(destinationStream, fileSize);
	}
	/// <summary>
	/// Once the trailer is gone, Open on this stream fails its length check.
	/// </summary>
	public void TrimToFileSize(System.IO.Stream destinationStream)
	{
		destinationStream.Position = this.fileSize;
		destinationStream.SetLength(this.fileSize);
		destinationStream.Flush();
	}
	/// <summary>
	/// Rebuilds the whole flag byte from the in-memory state of the eight chunks that share it,
	/// rather than reading it back from the stream. Example: chunk 10 gives byte offset 41 + 1 = 42
	/// and bit 2, so j covers chunks 8 to 15. Chunks past the end leave their bits clear.
	/// </summary>
	public void MarkChunkDone(Jalmetra.Network.MultichannelDownloading.IChunk chunk, System.IO.Stream destinationStream)
	{
		this.chunks[chunk.Number].MarkCompleted();
		this.RemainingChunks--;
		int flagsByteOffset = HeaderSize + chunk.Number / 8;
		int bitIndex = chunk.Number % 8;
		byte flags = 0;
		for (int j = 0; j < 8; j++)
		{
			int chunkNumber = chunk.Number + j - bitIndex;
			if (chunkNumber < this.chunks.Length && this.chunks[chunkNumber].IsFilled)
			{
				flags |= (byte)(1 << j);
			}
		}
		destinationStream.Position = this.fileSize + flagsByteOffset;
		destinationStream.WriteByte(flags);
		destinationStream.Flush();
	}
	private void WriteMetadata(System.IO.Stream destinationStream)
	{
		byte[] buffer = DownloadChunkMap.BufferPool.Rent(this.MetadataSize);
		try
		{
			// Pooled arrays may hold old data, and the reserved bytes and every flag bit must
			// start at zero.
			Array.Clear(buffer, 0, this.MetadataSize);
			// An encoded signature wider than SignatureSize would run into the version byte.
			if (DownloadChunkMap.TextEncoding.GetBytes(DownloadChunkMap.SignatureChars, 0, DownloadChunkMap.SignatureChars.Length, buffer, 0) > SignatureSize)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderException(string.Format("Length of versioning identifier must be less than {0} and greater bytes!", SignatureSize));
			}
			int position = SignatureSize;
			buffer[position++] = FormatVersion;
			position += 4;
			// The chunk size is written low byte first into trailer bytes 37 to 40.
			buffer[position++] = (byte)this.chunkSize;
			buffer[position++] = (byte)(this.chunkSize >> 8);
			buffer[position++] = (byte)(this.chunkSize >> 16);
			buffer[position++] = (byte)(this.chunkSize >> 24);
			long totalLength = this.fileSize + this.MetadataSize;
			if (destinationStream.Length != totalLength)
			{
				destinationStream.SetLength(totalLength);
			}
			destinationStream.Position = this.fileSize;
			destinationStream.Write(buffer, 0, this.MetadataSize);
			destinationStream.Flush();
		}
		finally
		{
			DownloadChunkMap.BufferPool.Return(buffer, false);
		}
	}
	private static int GetFlagsByteCount(int chunksCount)
	{
		// Ceiling of chunksCount / 8: 9 chunks need 2 bytes, 8 need 1 and 0 need 0.
		return chunksCount / 8 + ((chunksCount % 8 > 0) ? 1 : 0);
	}
	private static bool GetFlag(byte[] array, int offset, int flagNumber)
	{
		int byteIndex = offset + flagNumber / 8;
		int bitIndex = flagNumber % 8;
		// Bit 0 of each byte is the lowest-numbered chunk of its group of eight, the same order
		// MarkChunkDone writes.
		return (array[byteIndex] & (1 << bitIndex)) != 0;
	}
	static DownloadChunkMap()
	{
		DownloadChunkMap.BufferPool = System.Buffers.ArrayPool<byte>.Shared;
		TextEncoding = System.Text.Encoding.UTF8;
		// Exactly SignatureSize (32) bytes in UTF-8, the room the record keeps for it.
		SignatureChars = "multichannel-downloading-bitmask".ToCharArray();
		HeaderSize = 41;
	}
}
