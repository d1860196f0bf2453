namespace ZalnoNo.HostService;

using System.Runtime.InteropServices;
using System.Security.Principal;

/// <summary>
/// A running ZalnoNo inside one user session. Disposing it closes its handles; it does not stop the process — that is
/// <see cref="Stop"/>'s job.
/// </summary>
internal sealed class SessionAgent : IDisposable
{
    internal required nint ProcessHandle { get; init; }

    internal required int ProcessId { get; init; }

    internal required uint SessionId { get; init; }

    internal required string Desktop { get; init; }

    /// <summary>
    /// The name of the event the service signals when it wants the agent to stop.
    /// </summary>
    internal required string StopEventName { get; init; }

    internal nint StopEvent
    {
        get => _stopEvent;
        init => _stopEvent = value;
    }

    private nint _stopEvent = nint.Zero;

    internal bool HasExited
    {
        get
        {
            if (ProcessHandle == nint.Zero)
            {
                return true;
            }

            // A process handle is signalled once the process has exited.
            return NativeMethods.WaitForSingleObject(ProcessHandle, 0) == 0;
        }
    }

    /// <summary>
    /// Asks the agent to stop through its event, then closes it if it is still there once the grace time is up.
    /// </summary>
    internal void Stop(TimeSpan grace, Action<string> log)
    {
        if (ProcessHandle == nint.Zero)
        {
            return;
        }

        if (_stopEvent != nint.Zero && !NativeMethods.SetEvent(_stopEvent))
        {
            // Fall through to waiting, and to terminating it if need be.
            log($"could not signal {StopEventName}: {Marshal.GetLastWin32Error()}");
        }

        // A grace of five seconds gives a 5000 ms wait. Any result other than signalled, including
        // a failed wait, ends in termination.
        if (NativeMethods.WaitForSingleObject(ProcessHandle, (uint)grace.TotalMilliseconds) != 0)
        {
            log($"agent {ProcessId} did not close within {grace.TotalSeconds:0}s; closing it");
            // After termination it waits up to another five seconds, so Stop can block for the
            // grace time plus five seconds.
            NativeMethods.TerminateProcess(ProcessHandle, 0);
            NativeMethods.WaitForSingleObject(ProcessHandle, 5000);
        }
    }

    public void Dispose()
    {
        if (_stopEvent != nint.Zero)
        {
            NativeMethods.CloseHandle(_stopEvent);
            _stopEvent = nint.Zero;
        }

        if (ProcessHandle != nint.Zero)
        {
            NativeMethods.CloseHandle(ProcessHandle);
        }
    }
}

/// <summary>
/// Starts ZalnoNo for one session, and on the secure desktop of that session when there is one.
/// </summary>
internal static class SessionAgentLauncher
{
    // Only LocalSystem and the session user, whose SID fills the gap, may open the event.
    private const string SessionUserSecurityDescriptor = "D:(A;;GA;;;SY)(A;;GA;;;{0})";

    private const string PrivilegeTcb = "SeTcbPrivilege";

    private const uint TokenAssignPrimary = 0x0001;
    private const uint TokenDuplicate = 0x0002;
    private const uint TokenQuery = 0x0008;
    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenAdjustDefault = 0x0080;
    private const uint TokenAdjustSessionId = 0x0100;
    private const uint MaximumAllowed = 0x02000000;

    private const uint SePrivilegeEnabled = 0x00000002;
    private const int ErrorNotAllAssigned = 1300;

    private const uint CreateNoWindow = 0x08000000;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    /// <summary>
    /// Launches the agent and returns it, or <c>null</c> if it could not be started.
    /// </summary>
    internal static SessionAgent? Start(ConsoleSessionState.Snapshot session, HostServiceConfig config, Action<string> log)
    {
        if (!File.Exists(config.AppPath))
        {
            log("cannot host: " + config.AppPath + " is not there");
            return null;
        }

        var desktop = session.TargetDesktop;
        // The session id and the tick count make the name unique per launch, so a stale agent from
        // an earlier launch cannot be stopped by mistake.
        var stopEventName = $@"Global\ZalnoNo.SessionAgent.Stop.{session.SessionId}.{Environment.TickCount64:x}";
        var commandLine =
            $"\"{config.AppPath}\" " +
            $"--zalnono-session-agent " +
            $"--zalnono-service-session={session.SessionId} " +
            $"--zalnono-service-desktop={DesktopArgument(desktop)} " +
            $"--zalnono-service-stop-event={stopEventName} " +
            $"--zalnono-service-session-state={session.PhaseName}" +
            (config.AgentArguments.Length > 0 ? " " + config.AgentArguments : "");

        // An agent running as the console user has to open the event by name itself, so there it is open to that user.
        var stopEvent = CreateStopEvent(stopEventName, session.SessionId, !session.IsSecureDesktop, log);

        // Start it in its own directory rather than Windows' system directory.
        var workingDirectory = Path.GetDirectoryName(config.AppPath);

        // Once the secure desktop exists, start as LocalSystem in the session that owns it. Anything running as the
        // console user cannot reach it.
        var agent = session.IsSecureDesktop
            ? StartAsLocalSystem(session.SessionId, desktop, commandLine, workingDirectory, stopEvent, stopEventName, log)
            : StartAsConsoleUser(session.SessionId, desktop, commandLine, workingDirectory, stopEvent, stopEventName, log);

        // On failure the launcher closes the event itself, because no SessionAgent exists to own
        // it; on success the agent's Dispose closes it.
        if (agent is null && stopEvent != nint.Zero)
        {
            NativeMethods.CloseHandle(stopEvent);
        }

        return agent;
    }

    /// <summary>
    /// The leaf part of a <c>winsta\desk</c> name, which is all that names the desktop within the session.
    /// </summary>
    private static string DesktopArgument(string desktop) => desktop.Contains('\\') ? desktop[(desktop.LastIndexOf('\\') + 1)..] : desktop;

    private static nint CreateStopEvent(string name, uint sessionId, bool openToSessionUser, Action<string> log)
    {
        var handleSecurityAttributes = new NativeMethods.SECURITY_ATTRIBUTES
        {
            nLength = Marshal.SizeOf<NativeMethods.SECURITY_ATTRIBUTES>(),
            lpSecurityDescriptor = nint.Zero,
            bInheritHandle = 0
        };

        // Without a descriptor the event gets the service's default rules; with the session user's one that user may open it.
        var securityDescriptorPointer = nint.Zero;
        try
        {
            if (openToSessionUser)
            {
                string? userSid = null;
                if (NativeMethods.WTSQueryUserToken(sessionId, out var userToken))
                {
                    using (var user = new WindowsIdentity(userToken)) userSid = user.User?.Value;
                    NativeMethods.CloseHandle(userToken);
                }

                // Revision 1 is the only revision the conversion accepts. If it fails, the event
                // is still created, but with the default rules.
                if (userSid is not null && NativeMethods.ConvertStringSecurityDescriptorToSecurityDescriptorW(string.Format(SessionUserSecurityDescriptor, userSid), 1, out securityDescriptorPointer, nint.Zero))
                {
                    handleSecurityAttributes.lpSecurityDescriptor = securityDescriptorPointer;
                }
                else
                {
                    log($"could not build the rules for {name}: {Marshal.GetLastWin32Error()}");
                }
            }

            // Manual-reset and initially unsignalled: once set, the event stays set for every wait
            // until the process is gone.
            var handle = NativeMethods.CreateEventW(ref handleSecurityAttributes, true, false, name);
            if (handle == nint.Zero)
            {
                log($"could not create {name}: {Marshal.GetLastWin32Error()}");
            }

            // A zero handle is returned rather than treated as a failure; the agent then starts
            // without an event and Stop can only terminate it.
            return handle;
        }
        finally
        {
            if (securityDescriptorPointer != nint.Zero)
            {
                NativeMethods.LocalFree(securityDescriptorPointer);
            }
        }
    }

    private static SessionAgent? StartAsConsoleUser(uint sessionId, string desktop, string commandLine, string? workingDirectory, nint stopEvent, string stopEventName, Action<string> log)
    {
        // Fails when no user is signed in to the session, which is why the secure-desktop path
        // does not use the console user's token.
        if (!NativeMethods.WTSQueryUserToken(sessionId, out var userToken))
        {
            log($"no user token for session {sessionId}: {Marshal.GetLastWin32Error()}");
            return null;
        }

        var primary = nint.Zero;
        var environment = nint.Zero;
        try
        {
            if (!NativeMethods.DuplicateTokenEx(userToken, MaximumAllowed, nint.Zero, NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, NativeMethods.TOKEN_TYPE.TokenPrimary, out primary))
            {
                log($"could not copy the user token: {Marshal.GetLastWin32Error()}");
                return null;
            }

            // Without the user's environment block the process inherits the service's environment,
            // and CreateUnicodeEnvironment is then left off.
            if (!NativeMethods.CreateEnvironmentBlock(out environment, primary, false))
            {
                log($"could not read the user environment: {Marshal.GetLastWin32Error()}");
                environment = nint.Zero;
            }

            return CreateProcess(primary, sessionId, desktop, commandLine, workingDirectory, environment, stopEvent, stopEventName, log);
        }
        finally
        {
            if (environment != nint.Zero)
            {
                NativeMethods.DestroyEnvironmentBlock(environment);
            }

            if (primary != nint.Zero)
            {
                NativeMethods.CloseHandle(primary);
            }

            NativeMethods.CloseHandle(userToken);
        }
    }

    private static SessionAgent? StartAsLocalSystem(uint sessionId, string desktop, string commandLine, string? workingDirectory, nint stopEvent, string stopEventName, Action<string> log)
    {
        // Adjust-privileges and adjust-session-id rights are asked for up front because the
        // duplicate is changed before launch.
        if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), TokenAssignPrimary | TokenDuplicate | TokenQuery | TokenAdjustPrivileges | TokenAdjustDefault | TokenAdjustSessionId, out var serviceToken))
        {
            log($"could not open the service's own token: {Marshal.GetLastWin32Error()}");
            return null;
        }

        var primary = nint.Zero;
        try
        {
            if (!NativeMethods.DuplicateTokenEx(serviceToken, MaximumAllowed, nint.Zero, NativeMethods.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, NativeMethods.TOKEN_TYPE.TokenPrimary, out primary))
            {
                log($"could not copy the service token: {Marshal.GetLastWin32Error()}");
                return null;
            }

            // Moving a token into another session is what SE_TCB_NAME is there for; Windows rejects the SessionId change
            // without it, however privileged the rest of the token is.
            EnablePrivilege(primary, PrivilegeTcb, log);

            var session = sessionId;
            if (!NativeMethods.SetTokenInformation(primary, NativeMethods.TOKEN_INFORMATION_CLASS.TokenSessionId, ref session, sizeof(uint)))
            {
                log($"could not move the token into session {sessionId}: {Marshal.GetLastWin32Error()}");
                return null;
            }

            return CreateProcess(primary, sessionId, desktop, commandLine, workingDirectory, nint.Zero, stopEvent, stopEventName, log);
        }
        finally
        {
            if (primary != nint.Zero)
            {
                NativeMethods.CloseHandle(primary);
            }

            NativeMethods.CloseHandle(serviceToken);
        }
    }

    private static void EnablePrivilege(nint token, string privilege, Action<string> log)
    {
        if (!NativeMethods.LookupPrivilegeValueW(null, privilege, out var luid))
        {
            log($"could not look up {privilege}: {Marshal.GetLastWin32Error()}");
            return;
        }

        var privileges = new NativeMethods.TOKEN_PRIVILEGES
        {
            PrivilegeCount = 1,
            Privileges = new NativeMethods.LUID_AND_ATTRIBUTES
            {
                Luid = luid,
                Attributes = SePrivilegeEnabled
            }
        };

        if (!NativeMethods.AdjustTokenPrivileges(token, false, ref privileges, (uint)Marshal.SizeOf<NativeMethods.TOKEN_PRIVILEGES>(), nint.Zero, nint.Zero))
        {
            log($"could not switch on {privilege}: {Marshal.GetLastWin32Error()}");
            return;
        }

        // AdjustTokenPrivileges succeeds even when the privilege is not held, and only the last
        // error tells them apart, so it must be read right away.
        if (Marshal.GetLastWin32Error() == ErrorNotAllAssigned)
        {
            log($"{privilege} is not held by this token, so moving a process into another session will fail");
        }
    }

    private static SessionAgent? CreateProcess(nint token, uint sessionId, string desktop, string commandLine, string? workingDirectory, nint environment, nint stopEvent, string stopEventName, Action<string> log)
    {
        var info = new NativeMethods.STARTUPINFO
        {
            cb = Marshal.SizeOf<NativeMethods.STARTUPINFO>(),
            lpDesktop = desktop
        };

        var options = CreateNoWindow;
        if (environment != nint.Zero)
        {
            options |= CreateUnicodeEnvironment;
        }

        // CreateProcessAsUser may write to this buffer, so it cannot live in read-only memory.
        var commandLinePointer = Marshal.StringToHGlobalUni(commandLine);
        bool created;
        NativeMethods.PROCESS_INFORMATION process;
        try
        {
            created = NativeMethods.CreateProcessAsUserW(token, null, commandLinePointer, nint.Zero, nint.Zero, false, options, environment, workingDirectory, ref info, out process);
            if (!created)
            {
                log($"could not start the agent on {desktop} in session {sessionId}: {Marshal.GetLastWin32Error()}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(commandLinePointer);
        }

        if (!created)
        {
            return null;
        }

        // Only the process handle is kept, so the thread handle is closed at once rather than
        // leaked.
        NativeMethods.CloseHandle(process.hThread);
        log($"started agent {process.dwProcessId} on {desktop} in session {sessionId}");

        return new SessionAgent
        {
            ProcessHandle = process.hProcess,
            ProcessId = process.dwProcessId,
            SessionId = sessionId,
            Desktop = desktop,
            StopEvent = stopEvent,
            StopEventName = stopEventName
        };
    }
}
