namespace ZalnoNo.HostService;

/// <summary>
/// What the console session is showing, as <see cref="ConsoleSessionState.Read"/> finds it.
/// </summary>
internal enum SessionPhase
{
    NoConsole,
    PreLogin,
    Locked,
    UserSession,
}
