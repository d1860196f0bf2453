namespace ZalnoNo.HostService;

using System.Diagnostics;
using System.ServiceProcess;

/// <summary>
/// Installs, removes and reports on the service, over the Service Control Manager (<c>sc.exe</c>).
/// </summary>
/// <remarks>
/// Everything here is an administrator action; the service itself then runs as LocalSystem, which is what gives it
/// the right to stay running and to reach the console and the secure desktop.
/// </remarks>
internal static class ServiceInstaller
{
    private const string ServiceName = SelriToService.ServiceName_;

    private const string DisplayName = SelriToService.DisplayName;

    /// <summary>
    /// The exit code sc start returns when the service is already running, which Install treats as
    /// success.
    /// </summary>
    private const int ErrorServiceAlreadyRunning = 1056;

    /// <summary>
    /// Installs the service (or refreshes it if there is one already), switches hosting on and starts it.
    /// </summary>
    /// <param name="appPath">Where <c>ZalnoNo.exe</c> is; defaults to <c>ZalnoNo.exe</c> next to this executable.</param>
    /// <param name="allowCredentialScreen">Whether to let access through on the sign-in and lock screens.</param>
    internal static int Install(string? appPath, bool allowCredentialScreen)
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
        {
            Report("Could not work out where SelriTo.exe is.");
            return 1;
        }

        var app = ResolveAppPath(appPath, executable);
        if (app is null)
        {
            Report("Could not find ZalnoNo.exe. Pass --app-path \"C:\\Program Files\\ZalnoNo\\ZalnoNo.exe\".");
            return 1;
        }

        // Runs before the service exists so that the settings and log locations are protected
        // before the service can write to them.
        HostServicePaths.Protect(Report);

        if (Find() is null)
        {
            // "binPath=" and its value are separate arguments because sc.exe expects each option
            // name to end in "=" and be followed by its value as a separate argument.
            var created = Sc("create", ServiceName, "binPath=", "\"" + executable + "\" --service", "start=", "auto", "obj=", "LocalSystem", "DisplayName=", DisplayName);
            if (created != 0)
            {
                Report($"Could not create the service (sc create returned {created}). Run this as an administrator.");
                return created;
            }

            Report($"Installed the service \"{DisplayName}\".");
        }
        else
        {
            var configured = Sc("config", ServiceName, "binPath=", "\"" + executable + "\" --service", "start=", "auto", "obj=", "LocalSystem");
            if (configured != 0)
            {
                Report($"Could not refresh the service (sc config returned {configured}). Run this as an administrator.");
                return configured;
            }

            Report($"The service \"{DisplayName}\" was already installed; its settings were refreshed.");
        }

        Sc("description", ServiceName, SelriToService.Description);
        // Restarts after 5 s, then 15 s, then 60 s, and the failure count resets after 86400 s
        // (one day) without a crash.
        Sc("failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/15000/restart/60000");

        // Only switch hosting on when the build it points at knows how to be hosted. Installing ahead of a release
        // would otherwise switch on something that has nothing to start.
        var supported = AppSupportsSessionAgent(app);

        var config = HostServiceConfig.Load();
        // Written on every install, so reinstalling over a build without the capability file
        // switches hosting off again.
        config.Enabled = supported;
        config.AppPath = app;
        // Install only ever turns credential-screen access on; an earlier "allow" survives a
        // reinstall without the flag.
        if (allowCredentialScreen)
        {
            config.CredentialScreenAccess = "allow";
        }

        // Not wrapped like Program.Save: a failure here throws out of Install after the service
        // has already been created.
        config.Save();

        var started = Sc("start", ServiceName);
        if (started == 0 || started == ErrorServiceAlreadyRunning)
        {
            Report("The service is installed and running.");
            if (!supported)
            {
                Report("This ZalnoNo build cannot be hosted by the service yet, so hosting was left off: "
                    + Path.GetFileName(SessionAgentCapabilityFile(app)) + " is not beside ZalnoNo.exe.");
                Report("The service is in place and will take over as soon as a build that supports it is installed.");
            }
            else
            {
                Report(config.CredentialScreenAllowed
                    ? "Remote control of the sign-in and lock screens is allowed on this machine."
                    : "Remote control of the sign-in and lock screens is off. Turn it on with --allow-credential-screen.");
            }

            return 0;
        }

        Report($"The service is installed but did not start (sc start returned {started}). Check {HostServicePaths.LogFile}.");
        return started;
    }

    /// <summary>
    /// The file beside <c>appPath</c> that marks a build the service knows how to host.
    /// </summary>
    internal static string SessionAgentCapabilityFile(string appPath) =>
        Path.Combine(Path.GetDirectoryName(appPath) ?? ".", "zalnono-session-agent.capability");

    /// <summary>
    /// Whether <c>appPath</c> is a build the service knows how to host. An empty path never is.
    /// </summary>
    internal static bool AppSupportsSessionAgent(string appPath) =>
        appPath.Length > 0 && File.Exists(SessionAgentCapabilityFile(appPath));

    /// <summary>
    /// Stops and removes the service.
    /// </summary>
    internal static int Uninstall()
    {
        if (Find() is null)
        {
            Report("The service is not installed.");
            return 0;
        }

        Sc("stop", ServiceName);
        // Deleting a running service only marks it for deletion, so this waits up to 30 s for it
        // to stop first.
        WaitForStopped(TimeSpan.FromSeconds(30));

        var removed = Sc("delete", ServiceName);
        if (removed != 0)
        {
            Report($"Could not remove the service (sc delete returned {removed}). Run this as an administrator.");
            return removed;
        }

        // Hosting is switched off in the settings too, so a later manual reinstall of the binary
        // does not start hosting by itself.
        var config = HostServiceConfig.Load();
        config.Enabled = false;
        config.Save();

        Report("Removed the service. Pre-login hosting is off.");
        return 0;
    }

    /// <summary>
    /// Says whether the service is installed and running, what it is configured to do and what it last reported.
    /// </summary>
    internal static int Status()
    {
        var service = Find();
        Report(service is null ? "Not installed." : $"{DisplayName}: {service.Status}, start type {service.StartType}.");

        var config = HostServiceConfig.Load();
        Report($"Hosting is {(config.Enabled ? "on" : "off")}; sign-in and lock screens are {(config.CredentialScreenAllowed ? "allowed" : "not allowed")}.");
        Report("ZalnoNo: " + (config.AppPath.Length == 0 ? "not set" : config.AppPath));
        if (!AppSupportsSessionAgent(config.AppPath))
        {
            Report("That ZalnoNo build cannot be hosted by the service yet, so nothing will be hosted.");
        }

        if (File.Exists(HostServicePaths.StateFile))
        {
            Report("Last reported state:");
            Report(File.ReadAllText(HostServicePaths.StateFile).TrimEnd());
        }

        // Exit code 1 means not installed, even though the rest of the report is still printed.
        return service is null ? 1 : 0;
    }

    /// <summary>
    /// Any failure to list services is treated as not installed.
    /// </summary>
    private static ServiceController? Find()
    {
        try
        {
            return ServiceController.GetServices().FirstOrDefault(service => string.Equals(service.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    private static void WaitForStopped(TimeSpan timeout)
    {
        try
        {
            Find()?.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
        }
        catch
        {
            // It will finish shutting down on its own; if sc delete then fails, that is reported.
        }
    }

    /// <summary>
    /// Finds the ZalnoNo to host. A path given explicitly must exist; otherwise ZalnoNo.exe next to this one must.
    /// </summary>
    private static string? ResolveAppPath(string? requested, string servicePath)
    {
        if (!string.IsNullOrWhiteSpace(requested))
        {
            // An explicit path is made absolute because the service runs with a different working
            // directory than the installer.
            return File.Exists(requested) ? Path.GetFullPath(requested) : null;
        }

        var nextToService = Path.Combine(Path.GetDirectoryName(servicePath) ?? ".", "ZalnoNo.exe");
        return File.Exists(nextToService) ? nextToService : null;
    }

    /// <summary>
    /// Returns sc.exe's exit code, or -1 when sc.exe could not be started at all.
    /// </summary>
    private static int Sc(params string[] arguments)
    {
        var info = new ProcessStartInfo("sc.exe")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(info);
            if (process is null)
            {
                return -1;
            }

            // Both pipes are read to the end before waiting, and that read only finishes when
            // sc.exe exits, so the 60-second wait does not limit it.
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit(60_000);

            if (process.ExitCode != 0)
            {
                HostServiceLog.Write($"sc {arguments[0]} {arguments.ElementAtOrDefault(1)} returned {process.ExitCode}: {(error.Trim().Length > 0 ? error.Trim() : output.Trim())}");
            }

            return process.ExitCode;
        }
        catch (Exception exception)
        {
            HostServiceLog.Write($"sc {arguments[0]} failed: {exception.Message}");
            return -1;
        }
    }

    private static void Report(string message)
    {
        Console.WriteLine(message);
        HostServiceLog.Write(message);
    }
}
