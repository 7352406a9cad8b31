using System.Collections.Generic;
using System.Text.RegularExpressions;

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
	}
}
