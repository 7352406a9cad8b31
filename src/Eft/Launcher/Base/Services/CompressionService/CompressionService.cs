/*
 * Zip helpers over System.IO.Compression. ExtractZipToDir and CreateZipFromDir run on the thread
 * pool, check the cancellation token before each entry and report (bytes done, total bytes) after
 * each file. CreateZip builds an archive in memory from pairs of name and path, and
 * ReadFileFromZip copies a single entry into the caller's stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Services.CompressionService;

namespace Eft.Launcher.Base.Services.CompressionService
{
	/// <summary>
	/// Zip archives: a folder to a zip and back (progress in bytes), a zip made from named files, one file read out.
	/// </summary>
	public class CompressionService : ICompressionService
	{
		public Task ExtractZipToDir(string zipFile, string dir, CancellationToken cancellationToken, Action<long, long> onProgress = null)
		{
			return Task.Run(() =>
			{
				// Full path, so that the containment check below compares paths in the same form.
				var root = Path.GetFullPath(dir);
				using (var archive = ZipFile.OpenRead(zipFile))
				{
					// Total is the uncompressed size of all entries; folder entries count as zero.
					var total = archive.Entries.Sum(e => e.Length);
					long done = 0;
					foreach (var entry in archive.Entries)
					{
						cancellationToken.ThrowIfCancellationRequested();
						var path = Path.GetFullPath(Path.Combine(root, entry.FullName));
						// Rejects entries whose resolved path leaves the target folder; for
						// example, ../x under C:\out resolves to C:\x, which does not start with
						// C:\out.
						if (!path.StartsWith(root, StringComparison.Ordinal))
							throw new IOException($"{entry.FullName} is outside {dir}");
						// Names ending in a separator are folder entries: they are created and add
						// no bytes to the progress count.
						if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
						{
							Directory.CreateDirectory(path);
							continue;
						}
						Directory.CreateDirectory(Path.GetDirectoryName(path));
						// Overwrites any existing file at that path.
						entry.ExtractToFile(path, true);
						done += entry.Length;
						onProgress?.Invoke(done, total);
					}
				}
			}, cancellationToken);
		}

		public Task CreateZipFromDir(string dir, string zipFile, CancellationToken cancellationToken, Action<long, long> onProgress = null)
		{
			return Task.Run(() =>
			{
				var root = Path.GetFullPath(dir);
				// The file list is taken first, so the total is known before any progress is
				// reported.
				var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Select(f => new FileInfo(f)).ToList();
				var total = files.Sum(f => f.Length);
				long done = 0;
				// Create mode makes a new file, so an existing zip at this path makes the call
				// throw.
				using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
				{
					foreach (var file in files)
					{
						cancellationToken.ThrowIfCancellationRequested();
						// The entry name is the path relative to the root with forward slashes;
						// for example, root C:\d and file C:\d\a\b.txt give a/b.txt.
						var name = file.FullName.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('\\', '/');
						archive.CreateEntryFromFile(file.FullName, name, CompressionLevel.Optimal);
						done += file.Length;
						onProgress?.Invoke(done, total);
					}
				}
			}, cancellationToken);
		}

		/// <summary>
		/// The keys are the names in the archive, the values the files' paths. The stream is positioned at its start.
		/// </summary>
		public Stream CreateZip(IDictionary<string, string> files)
		{
			var stream = new MemoryStream();
			// leaveOpen is true, so disposing the archive writes the zip directory without closing
			// the stream that is returned.
			using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
			{
				foreach (var file in files)
					archive.CreateEntryFromFile(file.Value, file.Key, CompressionLevel.Optimal);
			}
			stream.Position = 0;
			return stream;
		}

		public async Task ReadFileFromZip(string zipFilePath, string fileToReadRelativePath, Stream outputStream)
		{
			using (var archive = ZipFile.OpenRead(zipFilePath))
			{
				// Entry names use forward slashes, so Windows-style relative paths are converted
				// first.
				var name = fileToReadRelativePath.Replace('\\', '/');
				// A missing entry throws before anything is written to the output stream.
				var entry = archive.GetEntry(name) ?? throw new FileNotFoundException($"{fileToReadRelativePath} is not in {zipFilePath}");
				using (var input = entry.Open())
					await input.CopyToAsync(outputStream);
			}
		}
	}
}
