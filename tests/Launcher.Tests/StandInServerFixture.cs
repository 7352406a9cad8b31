using System;
using System.IO;
using StandIn;

namespace Launcher.Tests
{
	/// <summary>
	/// One stand-in server started in-process on a free loopback port, serving downloads from its own temp folder.
	/// Use as IClassFixture&lt;StandInServerFixture&gt; or `using var f = new StandInServerFixture();`.
	/// </summary>
	public sealed class StandInServerFixture : IDisposable
	{
		public StandInServer Server { get; }
		public string FilesDirectory { get; }
		public Uri BaseUri => Server.BaseUri;

		public StandInServerFixture()
		{
			FilesDirectory = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(FilesDirectory);
			Server = new StandInServer(0, FilesDirectory);
			Server.Start();
		}

		/// <summary>Writes a file to be served at BaseUri + relativePath.</summary>
		public string AddFile(string relativePath, byte[] content)
		{
			var path = Path.Combine(FilesDirectory, relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, content);
			return path;
		}

		public void Dispose()
		{
			Server.Dispose();
			try { Directory.Delete(FilesDirectory, true); } catch (IOException) { }
		}
	}
}
