using System.ServiceProcess;

namespace ZalnoNo.HostService;

/// <summary>
/// The Windows service: runs the supervisor on a thread of its own and passes session
/// changes on to it.
///
/// <para>
/// Failures stay in this service's own log and in the state file, and never stop the
/// service.
/// </para>
/// </summary>
internal sealed class SelriToService : ServiceBase
{
    /// <summary>
    /// The trailing underscore keeps this constant from clashing with ServiceBase.ServiceName.
    /// </summary>
    internal const string ServiceName_ = "SelriTo";
    internal const string DisplayName = "ZalnoNo Host";
    internal const string Description =
        "Keeps ZalnoNo reachable before anybody signs in, and puts it back on the sign-in " +
        "and lock screens when Windows switches to them.";

    private readonly HostSupervisor _supervisor;
    private readonly CancellationTokenSource _stopping = new();
    private Thread? _thread;

    internal SelriToService()
    {
        ServiceName = ServiceName_;
        // Session changes, so the supervisor looks at the console as soon as it moves.
        CanHandleSessionChangeEvent = true;
        CanShutdown = true;
        CanStop = true;
        _supervisor = new HostSupervisor(HostServiceLog.Write);
    }

    protected override void OnStart(string[] args)
    {
        HostServiceLog.Write(
            $"service starting, version {typeof(SelriToService).Assembly.GetName().Version}");
        // A background thread cannot keep the process alive if the Join in OnStop gives up.
        _thread = new Thread(() => _supervisor.Run(_stopping.Token))
        {
            IsBackground = true,
            Name = "ZalnoNo host supervisor",
        };
        _thread.Start();
    }

    protected override void OnStop()
    {
        HostServiceLog.Write("service stopping");
        _stopping.Cancel();
        // The join is capped at 20 seconds so the service does not hang past what the service
        // control manager allows; the agent's own stop grace is 5 seconds.
        _thread?.Join(TimeSpan.FromSeconds(20));
        _supervisor.Dispose();
    }

    /// <summary>
    /// Shutdown stops the agent the same way Stop does, rather than leaving it to be killed
    /// with the session.
    /// </summary>
    protected override void OnShutdown()
    {
        HostServiceLog.Write("the machine is shutting down");
        // OnStop may run twice if Stop comes before shutdown; cancelling again and disposing the
        // supervisor again are both harmless.
        OnStop();
    }

    /// <summary>
    /// A session change makes the supervisor look at the machine at once rather than at its
    /// next round.
    /// </summary>
    protected override void OnSessionChange(SessionChangeDescription change)
    {
        _supervisor.Nudge($"{change.Reason} in session {change.SessionId}");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _stopping.Dispose();
        base.Dispose(disposing);
    }
}
