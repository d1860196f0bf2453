using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalnoNo.HostService;

internal sealed class HostServiceConfig
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    /// <summary>
    /// Off until someone turns it on, so a fresh install hosts nothing.
    /// </summary>
    public bool Enabled { get; set; } = false;
    /// <summary>
    /// Anything but "allow", in any case, keeps the agent off the sign-in and lock screens.
    /// </summary>
    public string CredentialScreenAccess { get; set; } = "deny";

    /// <summary>
    /// Whether this service puts the agent on a desktop where the machine can be unlocked,
    /// which is what <see cref="CredentialScreenAccess"/> = "allow" is there to say.
    /// </summary>
    [JsonIgnore]
    internal bool CredentialScreenAllowed => string.Equals(
        CredentialScreenAccess,
        "allow",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>The agent executable the service starts.</summary>
    public string AppPath { get; set; } = "";
    public string AgentArguments { get; set; } = "";

    /// <summary>
    /// How long the supervisor waits for a network before it starts the agent anyway.
    /// </summary>
    public int NetworkReadyTimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// A missing, empty or unreadable file gives the defaults, which means disabled.
    /// </summary>
    internal static HostServiceConfig Load()
    {
        // The service reads this on every tick, so it must not fall over on the file being
        // half written by whoever edits it by hand.
        try
        {
            if (!File.Exists(HostServicePaths.ConfigFile))
                return new HostServiceConfig();
            return JsonSerializer.Deserialize<HostServiceConfig>(
                File.ReadAllText(HostServicePaths.ConfigFile),
                Options)
                ?? new HostServiceConfig();
        }
        catch
        {
            return new HostServiceConfig();
        }
    }

    internal void Save()
    {
        HostServicePaths.EnsureDirectory();
        // Writing to a side file and then moving it over means a reader never sees a half written
        // file.
        var temp = HostServicePaths.ConfigFile + ".new";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Options));
        File.Move(temp, HostServicePaths.ConfigFile, overwrite: true);
    }
}
