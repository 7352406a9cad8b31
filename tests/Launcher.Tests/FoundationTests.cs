/*
 * Checks the shared building blocks. These are version parsing, comparison and reading from a
 * file, and JSON converters that round-trip backend values. A final check confirms that every
 * non-generic registration in the launcher container resolves.
 */
using System;
using System.Net;
using Eft.Launcher;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PriteRix.Json.Converters;
using Xunit;

namespace Launcher.Tests
{
	public class FoundationTests
	{
		[Fact]
		public void VersionParsesComparesAndReadsAFileVersion()
		{
			Assert.True(JalmetraVersion.TryParse("0.12.3.4567", out var older));
			Assert.True(JalmetraVersion.TryParse("0.12.10.1", out var newer));
			// Parts compare as numbers, not as text: at 12.3 versus 12.10, 3 < 10, so the first
			// version is older.
			Assert.True(older < newer);
			Assert.True(older != newer);
			Assert.Equal("0.12.3.4567", older.ToString());
			Assert.False(JalmetraVersion.TryParse("not a version", out var bad));
			// A failed parse leaves the default version.
			Assert.Equal(default(JalmetraVersion), bad);

			// Any assembly with a file version works; FromFile must print the same text that
			// FileVersionInfo reports.
			var library = typeof(JsonConvert).Assembly.Location;
			var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(library).FileVersion;
			Assert.Equal(fileVersion, JalmetraVersion.FromFile(library).ToString());
		}

		[Fact]
		public void ConvertersReadWhatTheBackendSendsAndWriteItBack()
		{
			var settings = new JsonSerializerSettings
			{
				Converters = { new JalmetraVersionConverter(), new IpAddressConverter(), new ChannelEndpointConverter() }
			};
			var dto = JsonConvert.DeserializeObject<Sample>(
				"{\"Version\":\"1.2.3.4\",\"Ip\":\"127.0.0.1\",\"Endpoint\":\"http://127.0.0.1:8080\"}", settings);
			Assert.Equal("1.2.3.4", dto.Version.ToString());
			Assert.Equal(IPAddress.Loopback, dto.Ip);
			Assert.Equal(8080, dto.Endpoint.Port);
			// Serializing with the same converters reproduces the input JSON exactly.
			Assert.Equal("{\"Version\":\"1.2.3.4\",\"Ip\":\"127.0.0.1\",\"Endpoint\":\"http://127.0.0.1:8080\"}",
				JsonConvert.SerializeObject(dto, settings));

			// An unreadable version becomes the default one, which is written as null (and "" for the pages).
			var unreadable = JsonConvert.DeserializeObject<Sample>("{\"Version\":\"x\"}", settings);
			Assert.Equal(default(JalmetraVersion), unreadable.Version);
			Assert.Contains("\"Version\":null", JsonConvert.SerializeObject(unreadable, settings));
			// The GUI converter writes the default version as an empty string rather than null.
			Assert.Equal("\"\"", JsonConvert.SerializeObject(default(JalmetraVersion), new JalmetraGuiVersionConverter()));
		}

		[Fact]
		public void CompositionRootResolvesEveryRegisteredService()
		{
			var services = new ServiceCollection().AddLauncherServices(null);
			using (var provider = services.BuildLauncherServiceProvider())
			{
				foreach (var descriptor in services)
				{
					// Open generic definitions cannot be resolved as they stand, so they are
					// skipped.
					if (descriptor.ServiceType.IsGenericTypeDefinition)
						continue;
					Assert.NotNull(provider.GetService(descriptor.ServiceType));
				}
				// Also resolves the lazy logger factory and forces its value.
				Assert.NotNull(provider.GetRequiredService<Lazy<ILoggerFactory>>().Value);
			}
		}

		/// <summary>
		/// One property per converter under test.
		/// </summary>
		private class Sample
		{
			public JalmetraVersion Version { get; set; }
			public IPAddress Ip { get; set; }
			public ChannelEndpoint Endpoint { get; set; }
		}
	}
}
