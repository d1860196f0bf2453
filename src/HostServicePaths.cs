using System.Diagnostics;

namespace ZalnoNo.HostService;

internal static class HostServicePaths
{
    /// <summary>
    /// On the machine rather than in any profile, because the service's own
    /// LocalApplicationData is the system profile while the agent's is whichever user is
    /// signed in, and both have to read the same configuration.
    /// </summary>
    internal static string Directory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalnoNo");

    internal static string ConfigFile => Path.Combine(Directory, "host-service.json");
    internal static string StateFile => Path.Combine(Directory, "host-service-state.json");
    internal static string LogFile => Path.Combine(Directory, "host-service.log");

    internal static void EnsureDirectory() => System.IO.Directory.CreateDirectory(Directory);

    /// <summary>
    /// The configuration decides what the service will do, so only the machine and its
    /// administrators decide what it says; everyone else may read it.
    /// </summary>
    internal static bool Protect(Action<string> log)
    {
        EnsureDirectory();
        string[] arguments =
        [
            Directory,
            "/inheritance:r",
            "/grant:r", "*S-1-5-18:(OI)(CI)F", //  NT AUTHORITY\SYSTEM
            "/grant:r", "*S-1-5-32-544:(OI)(CI)F", //  BUILTIN\Administrators
            "/grant:r", "*S-1-5-32-545:(OI)(CI)RX", //  BUILTIN\Users
        ];
        try
        {
            var startInfo = new ProcessStartInfo("icacls.exe")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }
            // The wait can end after 30 seconds with icacls still running, and ExitCode then
            // throws, which lands in the catch.
            process.WaitForExit(TimeSpan.FromSeconds(30));
            if (process.ExitCode != 0)
            {
                log($"icacls on {Directory} failed with exit code {process.ExitCode}");
            }
            return process.ExitCode == 0;
        }
        catch (Exception error)
        {
            // A directory ACL that could not be written is not a reason to refuse to start.
            log($"could not set permissions on {Directory}: {error.Message}");
            return false;
        }
    }
}
