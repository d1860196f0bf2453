using System.Diagnostics;
using System.Text.Json.Nodes;

namespace ZalnoNo.HostService.Tests;

/// <summary>
/// One Wine prefix for the whole run, kept up with <c>wineserver -p</c> as a running Windows machine is and ended
/// with <c>wineserver -k</c>, where the published SelriTo.exe and the stand-in ZalnoNo.exe run as a user runs them.
/// </summary>
public sealed class Wine : IDisposable
{
    private static readonly string Published = Path.Combine(AppContext.BaseDirectory, "wine");

    private readonly string _prefix = Path.Combine(Path.GetTempPath(), "selrito-tests-" + Guid.NewGuid().ToString("N"));

    public Wine()
    {
        Directory.CreateDirectory(_prefix);
        Wineserver("-p");
        // A ZalnoNo.exe with no zalnono-session-agent.capability beside it.
        Directory.CreateDirectory(Path.GetDirectoryName(BareApp)!);
        File.WriteAllBytes(BareApp, []);
        // The first call in a new prefix sets the prefix up.
        Run();
    }

    /// <summary>The stand-in ZalnoNo.exe, with its capability file, as SelriTo sees it.</summary>
    internal static string App => WindowsPath(Path.Combine(Published, "ZalnoNo", "ZalnoNo.exe"));

    internal string BareApp => Path.Combine(_prefix, "bare", "ZalnoNo.exe");

    internal string DataDirectory => Path.Combine(_prefix, "drive_c", "ProgramData", "ZalnoNo");

    internal string SettingsFile => Path.Combine(DataDirectory, "host-service.json");

    internal string LogFile => Path.Combine(DataDirectory, "host-service.log");

    internal JsonNode Settings => JsonNode.Parse(File.ReadAllText(SettingsFile))!;

    internal JsonNode State => JsonNode.Parse(File.ReadAllText(Path.Combine(DataDirectory, "host-service-state.json")))!;

    /// <summary>A path on this machine as Windows programs under Wine see it.</summary>
    internal static string WindowsPath(string path) => "Z:" + path.Replace('/', '\\');

    /// <summary>Starts each test from no settings, state or log; the network wait is left out.</summary>
    internal void Reset()
    {
        if (Directory.Exists(DataDirectory))
        {
            Directory.Delete(DataDirectory, recursive: true);
        }

        WriteSettings(false, "deny", "");
    }

    internal void WriteSettings(bool enabled, string credentialScreenAccess, string appPath)
    {
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(SettingsFile, new JsonObject
        {
            ["enabled"] = enabled,
            ["credentialScreenAccess"] = credentialScreenAccess,
            ["appPath"] = appPath,
            ["networkReadyTimeoutSeconds"] = 0,
        }.ToJsonString());
    }

    internal (int ExitCode, string Output) Run(params string[] arguments)
    {
        using var process = Start(arguments);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    internal Process Start(params string[] arguments)
    {
        var info = new ProcessStartInfo("wine") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(Published, "SelriTo", "SelriTo.exe"));
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        info.Environment["WINEPREFIX"] = _prefix;
        info.Environment["WINEDEBUG"] = "-all";
        return Process.Start(info)!;
    }

    /// <summary>Ctrl+C: Wine hands SIGINT on as one.</summary>
    internal static void Interrupt(Process process) => Process.Start("kill", ["-INT", process.Id.ToString()])!.WaitForExit();

    internal static bool WaitUntil(Func<bool> condition, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                if (condition())
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Not written yet.
            }

            Thread.Sleep(250);
        }

        return false;
    }

    public void Dispose()
    {
        Wineserver("-k");
        Directory.Delete(_prefix, recursive: true);
    }

    private void Wineserver(string option)
    {
        var info = new ProcessStartInfo("wineserver", option);
        info.Environment["WINEPREFIX"] = _prefix;
        Process.Start(info)!.WaitForExit();
    }
}

[CollectionDefinition("wine")]
public sealed class WineCollection : ICollectionFixture<Wine>;
