using System;
using System.IO;
using System.Linq;

namespace Eft.Launcher
{
	public static class Extensions
	{
		private const string LongPathPrefix = @"\\?\";

		/// <summary>
		/// Adds the Windows long-path prefix to a rooted path; elsewhere the path has no such prefix and stays as it is.
		/// </summary>
		public static string WithLongPathPrefix(this string path)
		{
			if (Path.DirectorySeparatorChar != '\\' || path.StartsWith(LongPathPrefix) || !Path.IsPathRooted(path))
				return path;
			return LongPathPrefix + path;
		}

		public static string WithoutLongPathPrefix(this string path)
		{
			return path != null && path.StartsWith(LongPathPrefix) ? path.Substring(LongPathPrefix.Length) : path;
		}

		/// <summary>
		/// Full path without the long-path prefix and the trailing separator, so two spellings of one folder compare equal.
		/// </summary>
		public static string NormalizePath(string path)
		{
			return Path.GetFullPath(path.WithoutLongPathPrefix())
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		public static string RemoveInvalidFileNameChars(this string fileName)
		{
			var invalid = Path.GetInvalidFileNameChars();
			return new string(fileName.Where(c => !invalid.Contains(c)).ToArray());
		}

		public static long ToUnixTimeStamp(this DateTime dateTime)
		{
			return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();
		}

		public static string ToHex(this byte[] bytes)
		{
			return BitConverter.ToString(bytes).Replace("-", string.Empty);
		}

		public static string ReplaceFirst(this string text, string search, string replacement)
		{
			var index = text.IndexOf(search, StringComparison.Ordinal);
			return index < 0 ? text : text.Substring(0, index) + replacement + text.Substring(index + search.Length);
		}

		/// <summary>
		/// A masked copy for logs: the first and last characters stay, the rest become '*'.
		/// </summary>
		public static string ToSecretData(this string text)
		{
			if (string.IsNullOrEmpty(text) || text.Length <= 2)
				return text;
			return text[0] + new string('*', text.Length - 2) + text[text.Length - 1];
		}

		/// <summary>
		/// True when the exception, one of its inner exceptions or one of an aggregate's exceptions is a T that matches.
		/// </summary>
		public static bool Contains<T>(this Exception exception, Func<T, bool> predicate) where T : Exception
		{
			if (exception == null)
				return false;
			if (exception is T typed && predicate(typed))
				return true;
			if (exception is AggregateException aggregate && aggregate.InnerExceptions.Any(e => e.Contains(predicate)))
				return true;
			return exception.InnerException.Contains(predicate);
		}
	}
}
