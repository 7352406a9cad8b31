using System;

namespace System.Runtime.Caching
{
	/// <summary>
	/// The launcher's view of a file-backed cache; FileCache's own Get and Set have these signatures.
	/// </summary>
	public interface IFileCache
	{
		object Get(string key, string regionName = null);
		void Set(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null);
	}
}
