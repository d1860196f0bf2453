/*
 * Runs the published SelriTo.exe once per command in the shared Wine prefix and checks its exit
 * code, its standard output and the settings, state and log files it writes. Tests in the wine
 * collection share one prefix and don't run in parallel.
 */
namespace ZalnoNo.HostService.Tests;

/// <summary>Each of SelriTo's commands, run as a user runs it.</summary>
[Collection("wine")]
public sealed class CommandTests
{
    private readonly Wine _wine;

    public CommandTests(Wine wine)
    {
        _wine = wine;
        // Deletes the data directory and writes disabled, deny and empty-path settings, so that an
        // enabled flag or a log line from an earlier test can't carry over.
        _wine.Reset();
    }

    [Fact]
    public void No_arguments_print_the_usage_and_an_unknown_one_fails()
    {
        // No arguments exits 0 with the usage, while an unknown argument exits 1 and prints the
        // usage as well.
        var (exitCode, output) = _wine.Run();
        Assert.Equal(0, exitCode);
        Assert.Contains("--check-credential-screen", output);

        (exitCode, output) = _wine.Run("--bogus");
        Assert.Equal(1, exitCode);
        Assert.Contains("--install [--app-path PATH]", output);
    }

    [Fact]
    public void Install_hosts_the_app_on_the_secure_desktop_status_reports_it_and_uninstall_removes_it()
    {
        var (exitCode, output) = _wine.Run("--install", "--app-path", Wine.App, "--allow-credential-screen");
        Assert.Equal(0, exitCode);
        Assert.Contains("The service is installed and running.", output);
        Assert.True((bool)_wine.Settings["enabled"]!);
        Assert.Equal(Wine.App, (string?)_wine.Settings["appPath"]);
        Assert.Equal("allow", (string?)_wine.Settings["credentialScreenAccess"]);
        // The state is written by the running service after install, so it is polled every 250 ms
        // for up to 60 s, with read errors ignored meanwhile.
        Assert.True(Wine.WaitUntil(() => (int)_wine.State["agentProcessId"]! != 0));
        Assert.Equal(@"winsta0\Winlogon", (string?)_wine.State["agentDesktop"]);

        (exitCode, output) = _wine.Run("--status");
        Assert.Equal(0, exitCode);
        Assert.Contains("ZalnoNo Host: Running", output);
        Assert.Contains("Hosting is on; sign-in and lock screens are allowed.", output);
        Assert.Contains("ZalnoNo: " + Wine.App, output);
        // Status prints the state as JSON, where the backslash in winsta0\Winlogon appears
        // doubled.
        Assert.Contains("\"agentDesktop\": \"winsta0\\\\Winlogon\"", output);

        (exitCode, output) = _wine.Run("--uninstall");
        Assert.Equal(0, exitCode);
        Assert.Contains("Removed the service.", output);
        Assert.False((bool)_wine.Settings["enabled"]!);
        // The log must show the stop and no "did not close" line, meaning the hosted app exited
        // when told to.
        var log = File.ReadAllText(_wine.LogFile);
        Assert.Contains("the service is stopping", log);
        Assert.DoesNotContain("did not close", log);

        (exitCode, output) = _wine.Run("--status");
        Assert.Equal(1, exitCode);
        Assert.Contains("Not installed.", output);
    }

    [Fact]
    public void Install_needs_the_app_and_leaves_hosting_off_without_its_capability_file()
    {
        // Nothing beside the published SelriTo.exe is called ZalnoNo.exe.
        var (exitCode, output) = _wine.Run("--install");
        Assert.Equal(1, exitCode);
        Assert.Contains("Could not find ZalnoNo.exe.", output);

        (exitCode, output) = _wine.Run("--install", "--app-path=" + Wine.WindowsPath(_wine.BareApp));
        // Read before --uninstall, because uninstalling sets enabled to false.
        var settings = _wine.Settings;
        _wine.Run("--uninstall");
        Assert.Equal(0, exitCode);
        Assert.Contains("hosting was left off", output);
        Assert.False((bool)settings["enabled"]!);
        Assert.Equal(Wine.WindowsPath(_wine.BareApp), (string?)settings["appPath"]);
    }

    [Fact]
    public void Credential_screen_access_turns_on_and_off()
    {
        Assert.Equal(0, _wine.Run("--allow-credential-screen").ExitCode);
        Assert.Equal("allow", (string?)_wine.Settings["credentialScreenAccess"]);

        Assert.Equal(0, _wine.Run("--deny-credential-screen").ExitCode);
        Assert.Equal("deny", (string?)_wine.Settings["credentialScreenAccess"]);
    }

    [Fact]
    public void Enable_needs_the_capability_file_and_disable_always_goes_through()
    {
        // Without the capability file, enable fails and leaves hosting off, whereas disable
        // succeeds with the same bare app.
        _wine.WriteSettings(false, "deny", Wine.WindowsPath(_wine.BareApp));
        Assert.Equal(1, _wine.Run("--enable").ExitCode);
        Assert.False((bool)_wine.Settings["enabled"]!);

        _wine.WriteSettings(false, "deny", Wine.App);
        Assert.Equal(0, _wine.Run("--enable").ExitCode);
        Assert.True((bool)_wine.Settings["enabled"]!);

        _wine.WriteSettings(true, "deny", Wine.WindowsPath(_wine.BareApp));
        Assert.Equal(0, _wine.Run("--disable").ExitCode);
        Assert.False((bool)_wine.Settings["enabled"]!);
    }

    [Fact]
    public void Check_credential_screen_needs_it_allowed_and_the_app_then_starts_and_closes_the_app_on_winlogon()
    {
        // All three runs keep hosting off: denied access fails first, then a missing app path
        // fails, then the real app passes.
        _wine.WriteSettings(false, "deny", Wine.App);
        var (exitCode, output) = _wine.Run("--check-credential-screen");
        Assert.Equal(1, exitCode);
        Assert.Contains("is off on this machine", output);

        _wine.WriteSettings(false, "allow", Wine.WindowsPath("/nonexistent/ZalnoNo.exe"));
        (exitCode, output) = _wine.Run("--check-credential-screen");
        Assert.Equal(1, exitCode);
        Assert.Contains("ZalnoNo is not where the settings say it is", output);

        _wine.WriteSettings(false, "allow", Wine.App);
        (exitCode, output) = _wine.Run("--check-credential-screen");
        Assert.Equal(0, exitCode);
        Assert.Contains(@"It works: ZalnoNo is running as process", output);
        Assert.Contains(@"on winsta0\Winlogon", output);
        Assert.DoesNotContain("did not close", File.ReadAllText(_wine.LogFile));
    }
}
