using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher
{
	public class Utils
	{
		private static readonly Regex VersionPattern = new Regex(@"\d+(?:\.\d+){1,3}");

		/// <summary>
		/// The dotted versions in the text, in order: "G.B.1.1-1.2.bsgu" gives 1.1 and 1.2.
		/// </summary>
		public IEnumerable<JalmetraVersion> ExtractVersionsFromString(string text)
		{
			foreach (Match match in VersionPattern.Matches(text ?? string.Empty))
			{
				if (JalmetraVersion.TryParse(match.Value, out var version))
					yield return version;
			}
		}

		/// <summary>
		/// A file or folder for the pages: its escaped path (what the page sends back), name, size and time.
		/// </summary>
		public JToken GetFilesystemEntryAsJson(string path)
		{
			var isDirectory = Directory.Exists(path);
			FileSystemInfo info = isDirectory ? new DirectoryInfo(path) : new FileInfo(path);
			return new JObject
			{
				["path"] = Uri.EscapeDataString(path),
				["name"] = info.Name,
				["isDirectory"] = isDirectory,
				["size"] = isDirectory ? 0 : ((FileInfo)info).Length,
				["lastWriteTime"] = info.LastWriteTimeUtc,
			};
		}

		/// <summary>
		/// The path a page sent back, as <see cref="GetFilesystemEntryAsJson"/> gave it.
		/// </summary>
		public string UnescapeFilesystemEntryForGui(string entry)
		{
			return Uri.UnescapeDataString(entry);
		}

		/// <summary>
		/// Copies the folder with everything in it; existing files are overwritten.
		/// </summary>
		public void CopyDir(string sourceDir, string destinationDir)
		{
			Directory.CreateDirectory(destinationDir);
			foreach (var file in Directory.EnumerateFiles(sourceDir))
				File.Copy(file, Path.Combine(destinationDir, Path.GetFileName(file)), true);
			foreach (var dir in Directory.EnumerateDirectories(sourceDir))
				CopyDir(dir, Path.Combine(destinationDir, Path.GetFileName(dir)));
		}
	}
}
