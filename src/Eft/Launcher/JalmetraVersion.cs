using System;
using System.Diagnostics;

namespace Eft.Launcher
{
	/// <summary>
	/// A dotted version of the launcher's products (major.minor.build.revision). The default value means "no version".
	/// </summary>
	public readonly struct JalmetraVersion : IEquatable<JalmetraVersion>, IComparable<JalmetraVersion>
	{
		private readonly Version _version;

		public JalmetraVersion(Version version)
		{
			_version = version;
		}

		public static bool TryParse(string text, out JalmetraVersion version)
		{
			version = default;
			if (!Version.TryParse(text?.Trim(), out var parsed))
				return false;
			version = new JalmetraVersion(parsed);
			return true;
		}

		/// <summary>
		/// The file version of an executable or library; the default version when the file has none.
		/// </summary>
		public static JalmetraVersion FromFile(string filePath)
		{
			return TryParse(FileVersionInfo.GetVersionInfo(filePath).FileVersion, out var version) ? version : default;
		}

		public int CompareTo(JalmetraVersion other) => System.Collections.Generic.Comparer<Version>.Default.Compare(_version, other._version);

		public bool Equals(JalmetraVersion other) => Equals(_version, other._version);

		public override bool Equals(object obj) => obj is JalmetraVersion other && Equals(other);

		public override int GetHashCode() => _version?.GetHashCode() ?? 0;

		public override string ToString() => _version?.ToString() ?? string.Empty;

		public static bool operator ==(JalmetraVersion left, JalmetraVersion right) => left.Equals(right);

		public static bool operator !=(JalmetraVersion left, JalmetraVersion right) => !left.Equals(right);

		public static bool operator <(JalmetraVersion left, JalmetraVersion right) => left.CompareTo(right) < 0;

		public static bool operator >(JalmetraVersion left, JalmetraVersion right) => left.CompareTo(right) > 0;
	}
}
