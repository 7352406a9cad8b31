/*
 * Walks a PE file with one BinaryReader, setting the stream position before each field it reads.
 * The DOS header gives the PE header, and that gives the section table and the resource data
 * directory. ToOffset maps each virtual address to a file offset through the section table.
 * FindEntry then descends the three-level resource tree, and the data entry's bytes are copied to
 * output in blocks. FindEntry and ToOffset both move the shared stream, so every read after them
 * sets the position first.
 */
using System;
using System.IO;
using System.Text;

namespace Jalmetra.Enterprise.Tools.ResourceInjector
{
	/// <summary>
	/// Reads Win32 resources from a PE file in managed code (it runs on any OS). The resource is found by its type
	/// name (compared case-insensitively, as Windows stores such names upper-cased); its first name and first
	/// language entry are taken.
	/// </summary>
	internal class ResourceInjector : IResourceInjector
	{
		/// <summary>
		/// Index of the resource table among the optional header's data directories; each directory
		/// is 8 bytes, an address followed by a size.
		/// </summary>
		private const int ResourceDataDirectory = 2;

		public void Read(Stream output, string exeFilePath, string dataType)
		{
			using var file = File.OpenRead(exeFilePath);
			using var reader = new BinaryReader(file);

			// The DOS header signature; offset 0x3C holds the file offset of the PE header.
			if (reader.ReadUInt16() != 0x5A4D)
				throw new InvalidDataException(exeFilePath + " is not an executable.");
			file.Position = 0x3C;
			var peHeader = reader.ReadInt32();
			file.Position = peHeader;
			// The PE signature, which the COFF header follows.
			if (reader.ReadUInt32() != 0x00004550)
				throw new InvalidDataException(exeFilePath + " is not a PE file.");
			// In the COFF header, offset 6 holds the section count and offset 20 the optional
			// header size; the optional header starts at 24.
			file.Position = peHeader + 6;
			var sectionCount = reader.ReadUInt16();
			file.Position = peHeader + 20;
			var optionalHeaderSize = reader.ReadUInt16();
			var optionalHeader = peHeader + 24;
			file.Position = optionalHeader;
			// 0x20B marks a 64-bit optional header, whose data directories start at 112 instead of
			// 96.
			var directories = optionalHeader + (reader.ReadUInt16() == 0x20B ? 112 : 96);
			// The four bytes before the directories hold their count, which must be above 2 for
			// index 2 to exist.
			file.Position = directories - 4;
			if (reader.ReadUInt32() <= ResourceDataDirectory)
				throw new InvalidDataException(exeFilePath + " has no resources.");
			// A resource address of 0 means the file has no resources.
			file.Position = directories + ResourceDataDirectory * 8;
			var resourceRva = reader.ReadUInt32();
			if (resourceRva == 0)
				throw new InvalidDataException(exeFilePath + " has no resources.");

			var sections = optionalHeader + optionalHeaderSize;
			// Maps a virtual address to a file offset through the section whose range holds it.
			// For a section at 0x3000 stored at 0x1400, address 0x3050 lies at 0x1450. Each
			// section header is 40 bytes, with sizes and addresses starting at offset 8.
			long ToOffset(uint rva)
			{
				for (var i = 0; i < sectionCount; i++)
				{
					file.Position = sections + i * 40 + 8;
					var virtualSize = reader.ReadUInt32();
					var virtualAddress = reader.ReadUInt32();
					var rawSize = reader.ReadUInt32();
					var rawPointer = reader.ReadUInt32();
					// The larger of the two sizes is used, so an address past the virtual size but
					// within raw data still matches.
					if (rva >= virtualAddress && rva < virtualAddress + Math.Max(virtualSize, rawSize))
						return rawPointer + (rva - virtualAddress);
				}
				throw new InvalidDataException("The address " + rva + " lies in no section of " + exeFilePath + ".");
			}

			var root = ToOffset(resourceRva);
			// The type is matched by name, then the first name entry and the first language entry
			// under it are taken.
			var typeEntry = FindEntry(reader, root, root, dataType)
				?? throw new FileNotFoundException("The resource " + dataType + " is not in " + exeFilePath + ".");
			var nameEntry = FindEntry(reader, root, SubDirectory(root, typeEntry, exeFilePath), null)
				?? throw new InvalidDataException("The resource directory of " + exeFilePath + " is damaged.");
			var languageEntry = FindEntry(reader, root, SubDirectory(root, nameEntry, exeFilePath), null)
				?? throw new InvalidDataException("The resource directory of " + exeFilePath + " is damaged.");
			// A set high bit would mean yet another subdirectory, but a language entry must point
			// to a data entry.
			if ((languageEntry & 0x80000000) != 0)
				throw new InvalidDataException("The resource directory of " + exeFilePath + " is damaged.");

			// The data entry's offset is relative to the resource root, while the address it holds
			// is virtual and needs ToOffset.
			file.Position = root + languageEntry;
			var dataRva = reader.ReadUInt32();
			var size = reader.ReadUInt32();
			file.Position = ToOffset(dataRva);
			var buffer = new byte[81920];
			// Copies in 81920-byte blocks, so a 200000-byte resource goes out as 81920, 81920 and
			// 36160 bytes.
			for (long left = size; left > 0;)
			{
				var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
				// A zero-byte read means the file ended before the declared size.
				if (read == 0)
					throw new EndOfStreamException("The resource " + dataType + " runs past the end of " + exeFilePath + ".");
				output.Write(buffer, 0, read);
				left -= read;
			}
		}

		private static long SubDirectory(long root, uint entryData, string exeFilePath)
		{
			// A set high bit marks an entry that points to a subdirectory; its low 31 bits are the
			// offset from the resource root.
			if ((entryData & 0x80000000) == 0)
				throw new InvalidDataException("The resource directory of " + exeFilePath + " is damaged.");
			return root + (entryData & 0x7FFFFFFF);
		}

		/// <summary>
		/// Returns the data field of the directory entry named name (or of the first entry when name is null).
		/// </summary>
		private static uint? FindEntry(BinaryReader reader, long root, long directory, string name)
		{
			// Offsets 12 and 14 hold the named and the numbered entry counts; both kinds are
			// walked, with entries starting at 16 and taking 8 bytes each.
			reader.BaseStream.Position = directory + 12;
			var count = reader.ReadUInt16() + reader.ReadUInt16();
			for (var i = 0; i < count; i++)
			{
				reader.BaseStream.Position = directory + 16 + i * 8;
				var entryName = reader.ReadUInt32();
				var data = reader.ReadUInt32();
				// With no name given, the first entry is taken whatever its kind.
				if (name == null)
					return data;
				// Entries without the high bit have numeric ids and never match a name.
				if ((entryName & 0x80000000) == 0)
					continue;
				reader.BaseStream.Position = root + (entryName & 0x7FFFFFFF);
				// The name is a 16-bit character count followed by that many UTF-16 characters.
				var text = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2));
				if (string.Equals(text, name, StringComparison.OrdinalIgnoreCase))
					return data;
			}
			return null;
		}
	}
}
