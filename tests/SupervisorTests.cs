/*
 * Runs SelriTo under the shared Wine prefix with --run-console, changes its settings file while it
 * runs, and checks the reasons it writes to its state file and log. Each check polls through
 * Wine.WaitUntil, which retries until the file parses and the condition holds.
 */
namespace ZalnoNo.HostService.Tests;

/// <summary>The supervisor's rules, run in the window with --run-console.</summary>
[Collection("wine")]
public sealed class SupervisorTests
{
    private readonly Wine _wine;

    public SupervisorTests(Wine wine)
    {
        _wine = wine;
        // Every test shares one prefix, so the data directory is wiped and hosting is written as
        // off before anything starts.
        _wine.Reset();
    }

    /// <summary>
    /// Throws while the state file is absent or half written, and WaitUntil treats that as not yet.
    /// </summary>
    private string HeldReason => (string)_wine.State["hostingHeldReason"]!;

    [Fact]
    public void Hosts_the_app_until_hosting_is_off_or_not_permitted_and_stops_on_ctrl_c()
    {
        _wine.WriteSettings(true, "allow", Wine.App);
        using var console = _wine.Start("--run-console");
        Assert.True(Wine.WaitUntil(() => (int)_wine.State["agentProcessId"]! != 0));

        Assert.Equal(0, _wine.Run("--disable").ExitCode);
        Assert.True(Wine.WaitUntil(() => HeldReason == "disabled"));
        Assert.Matches(@"stopping agent \d+ on winsta0\\Winlogon: disabled", File.ReadAllText(_wine.LogFile));

        // The console is locked under Wine, so the sign-in and lock screens must be allowed.
        _wine.WriteSettings(true, "deny", Wine.App);
        Assert.True(Wine.WaitUntil(() => HeldReason == "credential_screen_not_permitted"));

        // A settings file that does not parse reads as the defaults: hosting off.
        File.WriteAllText(_wine.SettingsFile, "{ \"enabled\": tru");
        Assert.True(Wine.WaitUntil(() => HeldReason == "disabled"));

        Wine.Interrupt(console);
        Assert.True(console.WaitForExit(30_000));
        Assert.EndsWith("supervisor stopped", File.ReadAllText(_wine.LogFile).TrimEnd());
    }

    [Fact]
    public void Five_failed_starts_hold_it_off()
    {
        // An app path that cannot start, so every attempt fails until the hold-off.
        _wine.WriteSettings(true, "allow", Wine.WindowsPath("/nonexistent/ZalnoNo.exe"));
        using var console = _wine.Start("--run-console");
        Assert.True(Wine.WaitUntil(() => HeldReason == "held_after_failures"));
        Wine.Interrupt(console);
        console.WaitForExit(30_000);

        Assert.Contains("holding off: the agent failed 5 times in 10 minutes", File.ReadAllText(_wine.LogFile));
    }
}
