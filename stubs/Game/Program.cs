// A stand-in for the game executable: it writes the arguments it was started with to "LastRun" beside itself and
// exits with the number in "ExitCode" beside itself (0 when that file is missing). Its file version is the
// installed game version the launcher reads.
using System;
using System.IO;

internal static class Program
{
    private static int Main(string[] args)
    {
        var directory = AppDomain.CurrentDomain.BaseDirectory;
        File.WriteAllLines(Path.Combine(directory, "LastRun"), args);
        var exitCodeFile = Path.Combine(directory, "ExitCode");
        return File.Exists(exitCodeFile) ? int.Parse(File.ReadAllText(exitCodeFile).Trim()) : 0;
    }
}
