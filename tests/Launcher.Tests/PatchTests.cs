/*
 * Checks the registered patch algorithms with ids 0 and 1 on a 300000-byte random file and an
 * edited copy. A patch must be under half the new file's size and must rebuild it exactly, from a
 * file or from a memory stream. Id 1 must read whole inputs whatever their stream position, and a
 * damaged id-0 patch must be refused. CreatePatch writes the "old" file that Apply later reads, so
 * it must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using PriteRix.Updating;
using Xunit;

namespace Launcher.Tests
{
	public class PatchTests : IDisposable
	{
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "patch-" + Guid.NewGuid().ToString("N"));
		private readonly ServiceProvider _services;
		private readonly byte[] _old;
		private readonly byte[] _new;

		public PatchTests()
		{
			Directory.CreateDirectory(_dir);
			_services = new ServiceCollection().AddLauncherServices(Path.Combine(_dir, "settings.json")).BuildLauncherServiceProvider();
			// The fixed seed 7 keeps both files the same on every run.
			var random = new Random(7);
			_old = new byte[300000];
			random.NextBytes(_old);
			// The new file: a cut, a moved block, a few changed bytes and a new random tail.
			var tail = new byte[20000];
			random.NextBytes(tail);
			// Takes bytes 50000–149999, then 0–39999, then 160000–299999. The result is 280000
			// bytes, with 40000–49999 and 150000–159999 cut out.
			var changed = _old.Skip(50000).Take(100000).Concat(_old.Take(40000)).Concat(_old.Skip(160000)).ToArray();
			// Flips the bytes at 0, 30011, …, 270099, ten changes in all.
			for (var i = 0; i < changed.Length; i += 30011)
				changed[i] ^= 0x5A;
			// Adding the 20000-byte tail brings the length back to 300000.
			_new = changed.Concat(tail).ToArray();
		}

		private IPatchAlgorithm Algorithm(byte id) => _services.GetServices<IPatchAlgorithm>().Single(a => a.Id == id);

		/// <summary>
		/// Overwrites the named file on each call.
		/// </summary>
		private string Write(string name, byte[] bytes)
		{
			var path = Path.Combine(_dir, name);
			File.WriteAllBytes(path, bytes);
			return path;
		}

		private byte[] CreatePatch(IPatchAlgorithm algorithm)
		{
			using var oldFile = File.OpenRead(Write("old", _old));
			using var newFile = File.OpenRead(Write("new", _new));
			var patch = new MemoryStream();
			algorithm.CreatePatch(oldFile, newFile, patch);
			return patch.ToArray();
		}

		private byte[] Apply(IPatchAlgorithm algorithm, Stream patch)
		{
			using var oldFile = File.OpenRead(Path.Combine(_dir, "old"));
			var result = new MemoryStream();
			algorithm.ApplyPatch(oldFile, patch, result, null);
			return result.ToArray();
		}

		[Theory]
		[InlineData(0)]
		[InlineData(1)]
		public void A_patch_turns_the_old_file_into_the_new_one_from_a_file_and_from_memory(byte id)
		{
			var algorithm = Algorithm(id);
			var patch = CreatePatch(algorithm);
			// Under 150000 bytes, so most of the new file came from the old one rather than as
			// literal data.
			Assert.True(patch.Length < _new.Length / 2);

			using (var patchFile = File.OpenRead(Write("patch", patch)))
				Assert.Equal(_new, Apply(algorithm, patchFile));
			Assert.Equal(_new, Apply(algorithm, new MemoryStream(patch)));
		}

		[Fact]
		public void BsDiff_reads_the_whole_files_whatever_their_position()
		{
			var algorithm = Algorithm(1);
			using var oldFile = File.OpenRead(Write("old", _old));
			using var newFile = File.OpenRead(Write("new", _new));
			// The old stream sits at its end and the new one at offset 1000, yet the patch must
			// still rebuild the whole new file.
			oldFile.Seek(0, SeekOrigin.End);
			newFile.Seek(1000, SeekOrigin.Begin);
			var patch = new MemoryStream();
			algorithm.CreatePatch(oldFile, newFile, patch);
			Assert.Equal(_new, Apply(algorithm, new MemoryStream(patch.ToArray())));
		}

		[Fact]
		public void A_damaged_FastRsync_patch_is_refused_by_its_hash_check()
		{
			var algorithm = Algorithm(0);
			var patch = CreatePatch(algorithm);
			// The last bytes before the end mark are literal data of the new random tail.
			patch[patch.Length - 100] ^= 0xFF;
			Assert.Throws<InvalidDataException>(() => Apply(algorithm, new MemoryStream(patch)));
		}

		public void Dispose()
		{
			_services.Dispose();
			// Deletion is best effort, since files still held open make Delete throw IOException.
			try { Directory.Delete(_dir, true); } catch (IOException) { }
		}
	}
}
