using System.Runtime.InteropServices;
using static ZalnoNo.HostService.NativeMethods;

namespace ZalnoNo.HostService;

/// <summary>
/// Which session is on the console, whether anybody is signed in to it and whether it is
/// locked, asked of Windows.
/// </summary>
internal static class ConsoleSessionState
{
    /// <summary>Distance from the session id to the session flags in WTSINFOEX level 1.</summary>
    private const int Level1SessionFlagsOffset = 8;

    /// <summary>
    /// Sessions are read fresh on every call; nothing is cached, so a caller always sees the
    /// console as it is now.
    /// </summary>
    internal static Snapshot Read()
    {
        var sessionId = WTSGetActiveConsoleSessionId();
        // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF while the console is between sessions,
        // for example during a switch.
        if (sessionId == uint.MaxValue)
        {
            return new Snapshot(SessionPhase.NoConsole, sessionId, false, "none", null);
        }

        var hasUserToken = false;
        // A user token exists only when someone is signed in to the session, so its presence is
        // what separates the sign-in screen from a user's desktop.
        if (WTSQueryUserToken(sessionId, out var token))
        {
            hasUserToken = true;
            // Only the existence of the token matters here, so it is closed at once rather than
            // held.
            CloseHandle(token);
        }

        var connectState = ReadConnectState(sessionId);
        var userName = ReadUserName(sessionId);
        var locked = ReadLocked(sessionId);

        // Nobody signed in is the sign-in screen; a lock state that is not known counts as locked.
        var phase = !hasUserToken
            ? SessionPhase.PreLogin
            : locked == false ? SessionPhase.UserSession : SessionPhase.Locked;

        return new Snapshot(phase, sessionId, hasUserToken, connectState, userName)
        {
            LockStateKnown = locked.HasValue,
        };
    }

    private static string ReadConnectState(uint sessionId)
    {
        if (!WTSQuerySessionInformationW(
                IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSConnectState, out var buffer, out var bytes)
            || buffer == IntPtr.Zero
            || bytes < 4)
        {
            // A failed call can still hand back a buffer, and it has to be freed on that path too.
            if (buffer != IntPtr.Zero)
                WTSFreeMemory(buffer);
            return "unknown";
        }
        try
        {
            return ((WTS_CONNECTSTATE_CLASS)Marshal.ReadInt32(buffer)).ToString();
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static string? ReadUserName(uint sessionId)
    {
        if (!WTSQuerySessionInformationW(
                IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSUserName, out var buffer, out _)
            || buffer == IntPtr.Zero)
        {
            if (buffer != IntPtr.Zero)
                WTSFreeMemory(buffer);
            return null;
        }
        try
        {
            var name = Marshal.PtrToStringUni(buffer);
            // An empty or blank name means nobody is signed in, and callers see that as null.
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static bool? ReadLocked(uint sessionId)
    {
        if (!WTSQuerySessionInformationW(
                IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSSessionInfoEx, out var buffer, out var bytes)
            || buffer == IntPtr.Zero
            || bytes < 4)
        {
            if (buffer != IntPtr.Zero)
                WTSFreeMemory(buffer);
            return null;
        }
        try
        {
            // Only level 1 is understood here.
            if (Marshal.ReadInt32(buffer, 0) != 1)
                return null;

            foreach (var offset in SessionInfoExDataOffsets)
            {
                // The bounds check comes before each read, so a short buffer never has the flags
                // read past its end.
                if (bytes >= offset + Level1SessionFlagsOffset + 4 &&
                    Marshal.ReadInt32(buffer, offset) == (int)sessionId)
                {
                    // Any value other than lock or unlock gives null, which the phase logic treats
                    // as locked.
                    return Marshal.ReadInt32(buffer, offset + Level1SessionFlagsOffset) switch
                    {
                        0 => true,  // WTS_SESSIONSTATE_LOCK
                        1 => false, // WTS_SESSIONSTATE_UNLOCK
                        _ => null,
                    };
                }
            }
            return null;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// Where the level 1 data may start in the WTSINFOEX buffer; the session id found there
    /// tells which one holds.
    /// </summary>
    private static readonly int[] SessionInfoExDataOffsets =
    [
        8,
        4
    ];

    internal readonly record struct Snapshot(
        SessionPhase Phase,
        uint SessionId,
        bool HasUserToken,
        string ConnectState,
        string? UserName)
    {
        /// <summary>
        /// False when Windows would not say whether the session is locked; such a session
        /// is treated as locked.
        /// </summary>
        internal bool LockStateKnown { get; init; } = true;

        /// <summary>
        /// The sign-in screen and the lock screen both sit on the Winlogon desktop.
        /// </summary>
        internal bool IsSecureDesktop => Phase is SessionPhase.PreLogin or SessionPhase.Locked;

        /// <summary>
        /// Where the agent has to be standing. A process creates windows on whatever
        /// desktop it last attached to, and there is only one Winlogon desktop a session.
        /// </summary>
        internal string TargetDesktop => IsSecureDesktop
            ? @"winsta0\Winlogon"
            : @"winsta0\default";

        /// <summary>
        /// These names are what the state file and log show, so changing them changes what readers
        /// of that file see.
        /// </summary>
        internal string PhaseName => Phase switch
        {
            SessionPhase.NoConsole => "no_console",
            SessionPhase.PreLogin => "pre_login",
            SessionPhase.Locked => "locked",
            _ => "user_session",
        };
    }
}
