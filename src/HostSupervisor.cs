using System.Net.NetworkInformation;

namespace ZalnoNo.HostService;

/// <summary>
/// Keeps one agent on the machine's active console session: starts it, replaces it when
/// the session or its desktop changes, and holds off after repeated failures.
///
/// <para>
/// Why it is not hosting is written to the service state file and the service log.
/// </para>
/// </summary>
internal sealed class HostSupervisor : IDisposable
{
    /// <summary>Five failures inside <see cref="FailureWindow"/> and we stop for this session.</summary>
    private const int FailuresBeforeHold = 5;

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private readonly List<DateTimeOffset> _recentFailures = [];
    private readonly Action<string> _log;

    private SessionAgent? _agent;
    private bool _held;
    private DateTimeOffset? _waitingForNetworkSince;
    private SessionPhase? _lastPhase;
    private string _lastDescription = "";

    internal HostSupervisor(Action<string> log) => _log = log;

    /// <summary>Runs until the token is cancelled, which is when the service stops.</summary>
    internal void Run(CancellationToken cancellationToken)
    {
        _log("supervisor started");
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                Tick();
            }
            catch (Exception error)
            {
                // A bug here must not become a service that has stopped without a word.
                _log("supervisor round failed: " + error.GetType().Name + ": " + error.Message);
            }
            // Waiting on the token's handle wakes the loop at once when the service stops, instead
            // of after the full interval.
            cancellationToken.WaitHandle.WaitOne(PollInterval);
        }
        // The agent is stopped only after the loop ends, so no tick can start a new one
        // afterwards.
        StopAgent("the service is stopping");
        _log("supervisor stopped");
    }

    /// <summary>
    /// A session change arrived: look at the machine now rather than at the next tick.
    /// </summary>
    internal void Nudge(string reason)
    {
        _log("session change: " + reason);
        // Runs on the service's callback thread, and _gate keeps it from overlapping a round on
        // the supervisor thread.
        try { Tick(); } catch (Exception error) { _log("nudge failed: " + error.Message); }
    }

    private void Tick()
    {
        lock (_gate)
        {
            TickLocked();
        }
    }

    private void TickLocked()
    {
        // Configuration is reloaded every round, so edits take effect within a second without a
        // restart.
        var config = HostServiceConfig.Load();
        var session = ConsoleSessionState.Read();
        var networkReady = IsNetworkReady();

        // Said once for each phase, not on every round.
        if (!session.LockStateKnown && _lastPhase != session.Phase)
        {
            _log($"Windows would not say whether session {session.SessionId} is locked; " +
                 "treating it as locked");
        }

        // A phase change gives a held agent another try.
        if (_lastPhase is not null && _lastPhase != session.Phase && _held)
        {
            _log($"state moved from {_lastPhase} to {session.Phase}: trying the agent again");
            ClearHold();
        }
        _lastPhase = session.Phase;

        var state = new HostServiceState
        {
            ServiceVersion = typeof(HostSupervisor).Assembly.GetName().Version?.ToString() ?? "",
            SessionState = session.PhaseName,
            ConsoleSessionId = session.SessionId,
            ConnectState = session.ConnectState,
            Enabled = config.Enabled,
            CredentialScreenAllowed = config.CredentialScreenAllowed,
            NetworkReady = networkReady,
        };

        // Reasons that hold hosting back for reasons other than failure stop a running agent, but
        // record no failure.
        var reasonHeld = WhyNotHosting(config, session, networkReady);
        if (reasonHeld is not null)
        {
            if (_agent is not null) StopAgent(reasonHeld);
            state.HostingHeldReason = reasonHeld;
            Publish(state);
            return;
        }

        // The agent can die on its own, and the desktop can change under it with no session
        // transition to say so.
        if (_agent is not null &&
            (_agent.HasExited ||
             _agent.SessionId != session.SessionId ||
             _agent.Desktop != session.TargetDesktop))
        {
            if (_agent.HasExited)
            {
                _log($"agent {_agent.ProcessId} exited");
                RecordFailure();
            }
            // Only an agent that exited counts as a failure; one moved off by a session or desktop
            // change does not.
            StopAgent(_agent.HasExited ? "it exited" : "the desktop or session changed");
        }

        if (_held)
        {
            state.HostingHeldReason = "held_after_failures";
            Publish(state);
            return;
        }

        if (_agent is null)
        {
            // A launch that returns null counts as a failure, so five failed starts in ten minutes
            // bring on the hold.
            _agent = SessionAgentLauncher.Start(session, config, _log);
            if (_agent is null) RecordFailure();
        }

        if (_agent is not null)
        {
            state.AgentProcessId = _agent.ProcessId;
            state.AgentDesktop = _agent.Desktop;
        }
        else
        {
            state.HostingHeldReason = _held ? "held_after_failures" : "agent_would_not_start";
        }
        Publish(state);
    }

    private string? WhyNotHosting(
        HostServiceConfig config,
        ConsoleSessionState.Snapshot session,
        bool networkReady)
    {
        if (!config.Enabled) return "disabled";
        if (session.Phase == SessionPhase.NoConsole) return "no_console";
        if (session.IsSecureDesktop && !config.CredentialScreenAllowed)
        {
            return "credential_screen_not_permitted";
        }
        if (!networkReady)
        {
            // Waiting, not failing, until the timeout has run out.
            _waitingForNetworkSince ??= DateTimeOffset.UtcNow;
            // With a timeout of 120, the agent waits up to two minutes without a network and then
            // starts anyway; a negative timeout counts as zero.
            if (DateTimeOffset.UtcNow - _waitingForNetworkSince <
                TimeSpan.FromSeconds(Math.Max(0, config.NetworkReadyTimeoutSeconds)))
            {
                return "network_not_ready";
            }
        }
        else
        {
            // The timer restarts only once a network has been seen, so an outage that keeps
            // flapping does not extend the wait.
            _waitingForNetworkSince = null;
        }
        return null;
    }

    /// <summary>
    /// Whether any interface that is neither loopback nor a tunnel is up.
    /// </summary>
    private static bool IsNetworkReady()
    {
        try
        {
            if (!NetworkInterface.GetIsNetworkAvailable()) return false;
            return NetworkInterface
                .GetAllNetworkInterfaces()
                .Any(nic => nic.OperationalStatus == OperationalStatus.Up &&
                            nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
        }
        catch
        {
            // Never block hosting on being unable to ask.
            return true;
        }
    }

    private void RecordFailure()
    {
        var now = DateTimeOffset.UtcNow;
        // Failures older than the window are dropped first, so only those in the last ten minutes
        // count.
        _recentFailures.RemoveAll(at => now - at > FailureWindow);
        _recentFailures.Add(now);
        if (_recentFailures.Count < FailuresBeforeHold) return;
        _held = true;
        _log($"holding off: the agent failed {_recentFailures.Count} times in " +
             $"{FailureWindow.TotalMinutes:0} minutes");
    }

    private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(10);

    /// <summary>Forgets the recent failures and lifts the hold.</summary>
    internal void ClearHold()
    {
        _recentFailures.Clear();
        _held = false;
    }

    private void StopAgent(string why)
    {
        if (_agent is null) return;
        _log($"stopping agent {_agent.ProcessId} on {_agent.Desktop}: {why}");
        _agent.Stop(StopGrace, _log);
        _agent.Dispose();
        _agent = null;
    }

    private void Publish(HostServiceState state)
    {
        state.Save();
        var description = state.Describe();
        if (description == _lastDescription) return;
        _lastDescription = description;
        _log(description);
    }

    /// <summary>
    /// The agent is disposed but not stopped here; stopping happens at the end of Run.
    /// </summary>
    public void Dispose() => _agent?.Dispose();
}
