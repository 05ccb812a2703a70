using System.IO;
using System.Text.Json;

namespace BelraRex.Performance;

/// <summary>
/// The RAM cleaner's choices, kept per user beside the other boost backups.
/// </summary>
public sealed class BoostPreferences
{
    /// <summary>
    /// Per-user folder under LocalApplicationData, shared with PowerProfile's backup.
    /// </summary>
    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyrirenProject", "Launcher");
    private static string FilePath => Path.Combine(DirectoryPath, "boost.json");
    /// <summary>
    /// The routine starts switched off.
    /// </summary>
    public bool AutomaticMemoryTrim { get; set; }
    public bool TrimOnGameStart { get; set; }
    public int TrimIntervalHours { get; set; } = 12;
    public List<string> ExcludedApplications { get; set; } = [];
    public DateTimeOffset LastTrim { get; set; }

    public static BoostPreferences Load()
    {
        // A missing or corrupt file yields defaults, as GeneralPreferences does.
        try { return JsonSerializer.Deserialize<BoostPreferences>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(DirectoryPath);
        // Written to a temp file and then moved over the target, so a crash mid-write leaves the
        // old file intact.
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this));
        File.Move(FilePath + ".tmp", FilePath, true);
    }
}

/// <summary>
/// The originals that SystemBoost restores when an option is unselected.
/// </summary>
public sealed class BoostState
{
    public List<string> Active { get; set; } = [];
    public List<RegistryChange> Originals { get; set; } = [];
    public uint? KeyboardSpeed { get; set; }
    public uint? KeyboardDelay { get; set; }
    public int? LastAccess { get; set; }
    public Dictionary<string, bool> ServiceRunning { get; set; } = [];
}
