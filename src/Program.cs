/*
 * Reads the command-line switches and runs exactly one action: hosting the Windows service,
 * installing, removing or reporting through ServiceInstaller, changing the saved
 * HostServiceConfig, checking a launch on the secure desktop once, or running the supervisor in
 * this window. The switches are tested in a fixed order and the first match wins, so a switch
 * tested later is ignored when an earlier one is present. Each setting change loads the config,
 * changes one field and saves it. A save failure becomes a message and exit code 1.
 */
namespace ZalnoNo.HostService;

using System.ServiceProcess;

internal static class Program
{
    /// <summary>
    /// Help text printed when no known switch is given.
    /// </summary>
    private const string Usage = """
                                 SelriTo - the ZalnoNo host service.

                                 It keeps ZalnoNo reachable before anybody signs in, and starts ZalnoNo again on the
                                 sign-in and lock screens when Windows switches to them. It runs as LocalSystem and starts
                                 with Windows, which is what a normal app cannot do.

                                   --install [--app-path PATH] [--allow-credential-screen]
                                         Installs the service, switches hosting on and starts it. Needs an administrator.
                                         Remote control of the sign-in and lock screens stays off unless you ask for it.
                                   --uninstall
                                         Stops and removes the service. Needs an administrator.
                                   --status
                                         Says whether the service is installed and running, and what it last reported.
                                   --allow-credential-screen / --deny-credential-screen
                                         Turns remote control of the sign-in and lock screens on or off. Needs an administrator.
                                   --enable / --disable
                                         Turns hosting on or off without removing the service.
                                   --check-credential-screen
                                         Proves this machine can really host the sign-in and lock screens, without making
                                         anybody sign out: starts ZalnoNo on the secure desktop once, says what happened,
                                         and closes it again. Must be run as the SYSTEM account, the way the service runs.
                                   --run-console
                                         Runs the supervisor in this window instead of as a service, for testing.
                                   --service
                                         Used by Windows to start the service. Not for running by hand.
                                 """;

    /// <summary>
    /// Returns the process exit code. Because --install is tested before --allow-credential-screen,
    /// "--install --allow-credential-screen" installs with the screen allowed rather than only
    /// changing the setting.
    /// </summary>
    private static int Main(string[] args)
    {
        // ServiceBase.Run hands control to the Service Control Manager and returns only once the
        // service has stopped.
        if (Has(args, "--service"))
        {
            ServiceBase.Run(new SelriToService());
            return 0;
        }

        if (Has(args, "--install"))
        {
            // Value gives null when --app-path is absent, and Install then looks for ZalnoNo.exe
            // beside this executable.
            return ServiceInstaller.Install(Value(args, "--app-path"), Has(args, "--allow-credential-screen"));
        }

        if (Has(args, "--uninstall"))
        {
            return ServiceInstaller.Uninstall();
        }

        if (Has(args, "--status"))
        {
            return ServiceInstaller.Status();
        }

        if (Has(args, "--allow-credential-screen"))
        {
            return SetCredentialScreen(true);
        }

        if (Has(args, "--deny-credential-screen"))
        {
            return SetCredentialScreen(false);
        }

        if (Has(args, "--enable"))
        {
            return SetEnabled(true);
        }

        if (Has(args, "--disable"))
        {
            return SetEnabled(false);
        }

        if (Has(args, "--check-credential-screen"))
        {
            return CheckCredentialScreen();
        }

        if (Has(args, "--run-console"))
        {
            return RunInConsole();
        }

        Console.WriteLine(Usage);
        // Running with no arguments counts as asking for help (exit 0). Unrecognised arguments
        // print the same text but fail with 1.
        return args.Length == 0 ? 0 : 1;
    }

    // Runs ZalnoNo on the secure desktop once, the way the service will, so that an administrator can find out
    // that it actually works on this machine.
    private static int CheckCredentialScreen()
    {
        // Each check fails with exit code 1 and a hint before anything is launched.
        var config = HostServiceConfig.Load();
        if (!config.CredentialScreenAllowed)
        {
            Console.WriteLine("Remote control of the sign-in and lock screens is off on this machine, so there is nothing to check.");
            Console.WriteLine("Allow it first with --allow-credential-screen, then run this again.");
            return 1;
        }

        // The empty-path test comes first so the message can say "not set" instead of printing an
        // empty path.
        if (config.AppPath.Length == 0 || !File.Exists(config.AppPath))
        {
            Console.WriteLine("ZalnoNo is not where the settings say it is (" + (config.AppPath.Length == 0 ? "not set" : config.AppPath) + "). Run --install again.");
            return 1;
        }

        var session = ConsoleSessionState.Read();
        // With no console session there is no session id or desktop to launch into.
        if (session.Phase == SessionPhase.NoConsole)
        {
            Console.WriteLine("There is no console session to check right now.");
            return 1;
        }

        // The check is about the secure desktop, so look at it as though the sign-in screen were what Windows is showing.
        var asCredentialUi = session with { Phase = SessionPhase.Locked };

        Console.WriteLine($"Starting ZalnoNo on {asCredentialUi.TargetDesktop} in session {asCredentialUi.SessionId}, as the service would.");

        // The using statement closes the agent's handles when the method returns, whichever path
        // it takes. Start returns null after logging why the launch failed.
        using var agent = SessionAgentLauncher.Start(asCredentialUi, config, HostServiceLog.Write);
        if (agent is null)
        {
            Console.WriteLine("It could not start there. This check has to run as the SYSTEM account; if it did, the reason is in:");
            Console.WriteLine(HostServicePaths.LogFile);
            return 1;
        }

        // Give it a moment to start up.
        Thread.Sleep(TimeSpan.FromSeconds(3));

        // HasExited waits zero milliseconds on the process handle, so this only samples whether
        // the process has exited after the three-second pause.
        if (agent.HasExited)
        {
            Console.WriteLine("ZalnoNo started on " + agent.Desktop + " but closed again straight away. Its own log will say why.");
            return 1;
        }

        Console.WriteLine($"It works: ZalnoNo is running as process {agent.ProcessId} on {agent.Desktop} in session {agent.SessionId}.");
        Console.WriteLine("Closing it again.");
        // Stop signals the agent's stop event, waits up to 5 seconds, and terminates the process
        // only if it is still running after that.
        agent.Stop(TimeSpan.FromSeconds(5), HostServiceLog.Write);

        Console.WriteLine("Done. The service will do this by itself whenever Windows shows the sign-in or lock screen.");
        return 0;
    }

    private static int RunInConsole()
    {
        // Log lines are echoed here so the supervisor's activity shows in this window.
        HostServiceLog.AlsoToConsole = true;
        Console.WriteLine("Running the supervisor here. Press Ctrl+C to stop.");

        using var stopping = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Setting Cancel keeps Ctrl+C from ending the process at once. The token is cancelled
            // instead, so Run can return and the using blocks can dispose the supervisor.
            eventArgs.Cancel = true;
            stopping.Cancel();
        };

        using var supervisor = new HostSupervisor(HostServiceLog.Write);
        supervisor.Run(stopping.Token);
        return 0;
    }

    private static int SetCredentialScreen(bool allowed)
    {
        var config = HostServiceConfig.Load();
        // The setting is stored as the text "allow" or "deny", not as a bool.
        config.CredentialScreenAccess = allowed ? "allow" : "deny";
        if (!Save(config))
        {
            return 1;
        }

        Console.WriteLine(allowed
            ? "Remote control of the sign-in and lock screens is now allowed on this machine."
            : "Remote control of the sign-in and lock screens is now off.");
        return 0;
    }

    private static int SetEnabled(bool enabled)
    {
        var config = HostServiceConfig.Load();

        // Only switching hosting on needs the capability file beside the app. Switching it off is
        // always written. An empty AppPath never passes this test.
        if (enabled && !ServiceInstaller.AppSupportsSessionAgent(config.AppPath))
        {
            Console.WriteLine("The ZalnoNo build at that path cannot be hosted by the service yet, so there is nothing to turn on.");
            Console.WriteLine("Run --status to see which build the service is pointed at.");
            return 1;
        }

        config.Enabled = enabled;
        if (!Save(config))
        {
            return 1;
        }

        Console.WriteLine(enabled ? "Hosting is on." : "Hosting is off.");
        return 0;
    }

    /// <summary>
    /// Turns exceptions from saving into a console message and false, so each caller can simply
    /// return 1.
    /// </summary>
    private static bool Save(HostServiceConfig config)
    {
        try
        {
            config.Save();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // This handler sits before the general one, so an access-denied failure gets the
            // administrator hint.
            Console.WriteLine("Only an administrator can change this. Run the command as an administrator.");
            return false;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"Could not save the setting: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Matches the switch anywhere in the arguments, ignoring case, so "--STATUS" works too.
    /// </summary>
    private static bool Has(string[] args, string name) => args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Accepts both "--app-path X" and "--app-path=X" and returns the first match. It returns null
    /// when the switch is missing, or when the switch is the last argument and nothing follows it.
    /// </summary>
    private static string? Value(string[] args, string name)
    {
        for (var index = 0; index < args.Length; index++)
        {
            // The bounds check skips a trailing switch with no value, and the loop goes on
            // searching.
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
            {
                return args[index + 1];
            }

            var prefix = name + "=";
            if (args[index].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // For example, "--app-path=C:\Z\ZalnoNo.exe" yields "C:\Z\ZalnoNo.exe". A bare
                // "--app-path=" yields an empty string rather than null.
                return args[index][prefix.Length..];
            }
        }

        return null;
    }
}
