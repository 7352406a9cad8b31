namespace Eft.Launcher.Logging
{
	public class LogOptions
	{
		public FileLogOptions FileLogOptions { get; set; } = new FileLogOptions();
	}

	public class FileLogOptions
	{
		/// <summary>
		/// The folder of the launcher's log files; bug reports collect them from here.
		/// </summary>
		public string LogsDirectory { get; set; }
	}
}
