using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalnoNo.HostService;

internal sealed class HostServiceState
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    public string ServiceVersion { get; set; } = "";
    public string SessionState { get; set; } = "unknown";
    public uint ConsoleSessionId { get; set; }
    public string ConnectState { get; set; } = "unknown";
    public bool Enabled { get; set; }
    public bool CredentialScreenAllowed { get; set; }
    public bool NetworkReady { get; set; }

    /// <summary>
    /// 0 is not a process id, which makes it the way to say 'not hosting' without a
    /// separate flag that could disagree with it.
    /// </summary>
    public int AgentProcessId { get; set; }
    public string HostingHeldReason { get; set; } = "";
    public string AgentDesktop { get; set; } = "";
    public string UpdatedAt { get; set; } = "";

    [JsonIgnore]
    internal bool Hosting => AgentProcessId != 0;

    /// <summary>
    /// The timestamp is set even if the write then fails.
    /// </summary>
    internal void Save()
    {
        UpdatedAt = DateTimeOffset.UtcNow.ToString("O");
        try
        {
            HostServicePaths.EnsureDirectory();
            var temp = HostServicePaths.StateFile + ".new";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Options));
            File.Move(temp, HostServicePaths.StateFile, overwrite: true);
        }
        catch
        {
            // The state file is only there to be looked at; failing to write it must not
            // stop the supervisor.
        }
    }

    /// <summary>
    /// Describe is compared between rounds to decide whether to log, so it must hold no timestamp
    /// or anything else that changes every round.
    /// </summary>
    internal string Describe() =>
        $"session {ConsoleSessionId} {SessionState} ({ConnectState}), " +
        (Hosting
            ? $"agent {AgentProcessId} on {AgentDesktop}"
            : "not hosting" + (HostingHeldReason.Length > 0 ? $": {HostingHeldReason}" : ""));
}
