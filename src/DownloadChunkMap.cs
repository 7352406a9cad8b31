using System;
using System.Linq;

/// <summary>
/// Keeps per-chunk completion flags in a record stored right after the file data. The layout is a
/// 32-byte signature, a version byte at 32, four bytes at 33 to 36 that are left as zero, the chunk
/// size as little-endian Int32 at 37 to 40, and one bit per chunk from 41.
/// </summary>
internal class DownloadChunkMap
{
	public const byte SignatureSize = 32;
	private const byte FormatVersion = 1;
	private static readonly System.Buffers.ArrayPool<byte> BufferPool;
	private static readonly System.Text.Encoding TextEncoding;
	private static readonly char[] SignatureChars;
	private static readonly ushort HeaderSize;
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
	private DownloadChunkMap(long fileSize, int chunkSize)
	{
		this.version = 1;
		this.fileSize = fileSize;
		this.chunkSize = chunkSize;
		long num2;
		// The last chunk holds the remainder. For example, a fileSize of 1000 with a chunkSize of
		// 300 gives 3 full chunks plus one of 100, so 4 chunks, 1 flag byte and a MetadataSize of
		// 42.
		int num = (int)System.Math.DivRem(this.fileSize, (long)chunkSize, out num2);
		int num3 = (int)num2;
		int num4 = num + ((num3 > 0) ? 1 : 0);
		this.metadataSize = 41 + DownloadChunkMap.GetFlagsByteCount(num4);
		this.chunks = new ChunkEntry[num4];
		for (int i = 0; i < num; i++)
		{
			this.chunks[i] = new ChunkEntry(i, (long)i * (long)chunkSize, chunkSize, false);
		}
		if (num3 > 0)
		{
			this.chunks[num] = new ChunkEntry(num, (long)num * (long)chunkSize, num3, false);
		}
		this.RemainingChunks = num4;
	}
	private DownloadChunkMap(System.IO.Stream destinationStream, long fileSize)
	{
		// The stream must hold at least the file data plus the signature before anything is read.
		if (destinationStream.Length < fileSize + 32L)
		{
			throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Destination file access error! (length < fileSize + sizeof(padding))");
		}
		this.fileSize = fileSize;
		// The read position sits at the start of the trailing record, so the reads that follow
		// pick up the fields in order.
		destinationStream.Position = fileSize;
		int num = (int)(destinationStream.Length - fileSize);
		byte[] array = DownloadChunkMap.BufferPool.Rent(num);
		try
		{
			if (destinationStream.Read(array, 0, 32) != 32)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Destination file access error!");
			}
			char[] array2 = DownloadChunkMap.TextEncoding.GetChars(array, 0, 32);
			System.Array.Resize<char>(ref array2, DownloadChunkMap.SignatureChars.Length);
			if (!array2.SequenceEqual(DownloadChunkMap.SignatureChars))
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Destination file does not contain Multichannel info!");
			}
			this.version = (byte)destinationStream.ReadByte();
			if (this.version != 1)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Destination file was created by Jalmetra.Network.MultichannelDownloading.Unity of version {0} and that is very unlikely to be compatible with version {1}!");
			}
			// These four bytes are read so the stream stays aligned, but their value is never
			// used.
			int num2 = 33;
			if (destinationStream.Read(array, num2, 4) != 4)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("There is not enough data to determine Multichannel info version!");
			}
			num2 += 4;
			if (destinationStream.Read(array, num2, 4) != 4)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("There is not enough data to determine Multichannel info chunk size!");
			}
			this.chunkSize = BitConverter.ToInt32(array, num2);
			// A zero chunk size would make the DivRem below throw, so it is rejected here.
			if (this.chunkSize <= 0)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Wrong data format: chunk size can not be less than zero.");
			}
			long num4;
			int num3 = (int)System.Math.DivRem(this.fileSize, (long)this.chunkSize, out num4);
			int num5 = (int)num4;
			int num6 = num3 + ((num5 > 0) ? 1 : 0);
			int num7 = DownloadChunkMap.GetFlagsByteCount(num6);
			this.metadataSize = 41 + num7;
			// The full length can only be checked once chunkSize is known, because the flag byte
			// count depends on it.
			if (destinationStream.Length < fileSize + (long)this.MetadataSize)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("Destination file does not contain full multichannel info!");
			}
			if (destinationStream.Read(array, 41, num7) != num7)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderFilePostfixException("There is not enough data to read all multichannel downloading flags!");
			}
			this.chunks = new ChunkEntry[num6];
			for (int i = 0; i < num6; i++)
			{
				// Every chunk is chunkSize long except a trailing partial one, which gets the
				// remainder.
				int num8 = (i < num3) ? this.chunkSize : num5;
				bool flag2 = DownloadChunkMap.GetFlag(array, 41, i);
				this.chunks[i] = new ChunkEntry(i, (long)i * (long)this.chunkSize, num8, flag2);
				if (!flag2)
				{
					// RemainingChunks starts at zero and counts only the chunks whose flag is
					// unset.
					this.RemainingChunks++;
				}
			}
		}
		finally
		{
			DownloadChunkMap.BufferPool.Return(array, false);
		}
	}
	public static DownloadChunkMap Create(System.IO.Stream destinationStream, long fileSize, int chunkSize)
	{
		// The record is written straight away so an interrupted download can later be resumed with
		// Open.
		DownloadChunkMap result = new DownloadChunkMap(fileSize, chunkSize);
		result.WriteMetadata(destinationStream);
		return result;
	}
	public static DownloadChunkMap Open(System.IO.Stream destinationStream, long fileSize)
	{
		return new DownloadChunkMap(destinationStream, fileSize);
	}
	public void TrimToFileSize(System.IO.Stream destinationStream)
	{
		System.IO.Stream stream = destinationStream;
		long num = this.fileSize;
		stream.Position = num;
		// This drops the trailing record and leaves only the downloaded data.
		destinationStream.SetLength(this.fileSize);
		destinationStream.Flush();
	}
	public void MarkChunkDone(Jalmetra.Network.MultichannelDownloading.IChunk chunk, System.IO.Stream destinationStream)
	{
		this.chunks[chunk.Number].MarkCompleted();
		this.RemainingChunks = this.RemainingChunks - 1;
		// A flag byte is shared by eight chunks, so the whole byte is rebuilt from the in-memory
		// state of all eight. For example, chunk 10 maps to byte 42, bit 2, and the byte covers
		// chunks 8 to 15.
		int num2 = 41 + chunk.Number / 8;
		int num3 = chunk.Number % 8;
		byte b = 0;
		for (int j = 0; j < 8; j++)
		{
			int num4 = chunk.Number + j - num3;
			// The last flag byte may cover positions beyond the final chunk; those bits stay zero.
			if (num4 < this.chunks.Length && this.chunks[num4].IsFilled)
			{
				b |= (byte)(1 << j);
			}
		}
		destinationStream.Position = this.fileSize + (long)num2;
		destinationStream.WriteByte(b);
		// The flush after each chunk keeps the flags on disk in step with finished chunks if the
		// process stops.
		destinationStream.Flush();
	}
	private void WriteMetadata(System.IO.Stream destinationStream)
	{
		byte[] array = DownloadChunkMap.BufferPool.Rent(this.MetadataSize);
		try
		{
			// Rented arrays may hold old data, so they are cleared to keep the unused and flag
			// bytes zero.
			Array.Clear(array, 0, this.MetadataSize);
			if (DownloadChunkMap.TextEncoding.GetBytes(DownloadChunkMap.SignatureChars, 0, DownloadChunkMap.SignatureChars.Length, array, 0) > 32)
			{
				throw new Jalmetra.Network.MultichannelDownloading.MultichannelDownloaderException(string.Format("Length of versioning identifier must be less than {0} and greater bytes!", 32));
			}
			int position = 32;
			array[position++] = 1;
			position += 4;
			array[position++] = (byte)this.chunkSize;
			array[position++] = (byte)(this.chunkSize >> 8);
			array[position++] = (byte)(this.chunkSize >> 16);
			array[position++] = (byte)(this.chunkSize >> 24);
			long num = this.fileSize + (long)this.MetadataSize;
			// The stream is resized to the file data plus the record, which makes room for the
			// file even before any data arrives.
			if (destinationStream.Length != num)
			{
				destinationStream.SetLength(num);
			}
			destinationStream.Position = this.fileSize;
			destinationStream.Write(array, 0, this.MetadataSize);
			destinationStream.Flush();
		}
		finally
		{
			DownloadChunkMap.BufferPool.Return(array, false);
		}
	}
	private static int GetFlagsByteCount(int chunksCount)
	{
		// This rounds up. For example, 9 chunks need 2 bytes.
		return chunksCount / 8 + ((chunksCount % 8 > 0) ? 1 : 0);
	}
	private static bool GetFlag(byte[] array, int offset, int flagNumber)
	{
		int num = offset + flagNumber / 8;
		int num2 = flagNumber % 8;
		return (array[num] & (int)(1 << num2)) != 0;
	}
	static DownloadChunkMap()
	{
		System.Buffers.ArrayPool<byte> shared = System.Buffers.ArrayPool<byte>.Shared;
		DownloadChunkMap.BufferPool = shared;
		TextEncoding = System.Text.Encoding.UTF8;
		// Exactly SignatureSize (32) bytes in UTF-8, the room the record keeps for it.
		SignatureChars = "multichannel-downloading-bitmask".ToCharArray();
		HeaderSize = 41;
	}
}
