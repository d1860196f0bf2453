namespace ZalnoNo.HostService;

internal static class HostServiceLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// About 512 KB; past that the log moves to ".1", replacing any earlier one, so at most two
    /// files are kept.
    /// </summary>
    private const long MaximumBytes = 512 * 1024;

    /// <summary>Off in the service, where stdout is nowhere; on in <c>--run-console</c>, where it is the console.</summary>
    internal static bool AlsoToConsole { get; set; }

    internal static void Write(string message)
    {
        var line = $"{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss}Z  {message}";
        if (AlsoToConsole)
            Console.WriteLine(line);

        // The supervisor thread and session change callbacks both write here, and the lock keeps
        // the size check and the move together.
        lock (Gate)
        {
            try
            {
                HostServicePaths.EnsureDirectory();
                var path = HostServicePaths.LogFile;
                if (File.Exists(path) && new FileInfo(path).Length > MaximumBytes)
                    File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
                // The log is useful, and it must not be what takes the service down.
            }
        }
    }
}
