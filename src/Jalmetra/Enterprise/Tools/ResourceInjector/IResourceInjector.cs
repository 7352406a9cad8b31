using System.IO;

namespace Jalmetra.Enterprise.Tools.ResourceInjector
{
	public interface IResourceInjector
	{
		/// <summary>
		/// Copies the data of the resource whose type name is dataType from the executable to output.
		/// </summary>
		void Read(Stream output, string exeFilePath, string dataType);
	}
}
