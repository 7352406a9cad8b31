using System;

namespace Eft.Launcher.Services.SettingsService
{
	/// <summary>
	/// Marks a member for the uses it serves: ForGUI members go to the pages, ForSave members are written to the settings.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class TagAttribute : Attribute
	{
		public const string ForGUI = nameof(ForGUI);
		public const string ForSave = nameof(ForSave);

		public string[] Tags { get; }

		public TagAttribute(params string[] tags)
		{
			Tags = tags;
		}
	}
}
