/*
 * Stores per-user launcher preferences as JSON under the local application data folder, and turns
 * start-with-Windows on or off through the current user's Run registry key.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.Json;

namespace BelraRex.Core;

public sealed class GeneralPreferences {
    public bool StartWithWindows { get; set; }
    public bool CloseToTray { get; set; }
    public bool ConnectionAlerts { get; set; }
    /// <summary>
    /// These initializers also act as defaults for properties that are absent from an older JSON
    /// file.
    /// </summary>
    public bool ServerAlerts { get; set; } = true;
    public bool HardwareMonitor { get; set; }
    public int WindowWidth { get; set; } = 1600;
    public int WindowHeight { get; set; } = 950;
    public int ProbeSeconds { get; set; } = 2;
    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLix", "Launcher", "general.json");
    public static GeneralPreferences Load() {
        // A missing file or folder raises an IOException, so a first run falls back to default
        // preferences.
        try { return JsonSerializer.Deserialize<GeneralPreferences>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { return new(); }
    }
    public void Save() {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writing to a .tmp file and then moving it over the target avoids leaving a half-written
        // general.json.
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this));
        File.Move(FilePath + ".tmp", FilePath, true);
    }
    public static void SetStartup(bool enabled, string executable) {
        if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable)) throw new IOException("Ejecutable del launcher inválido.");
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        // The path is quoted so that spaces in it survive. Passing false to DeleteValue makes
        // disabling a no-op when the value does not exist.
        if (enabled) key.SetValue("PelraLixLauncher", $"\"{executable}\" --choose");
        else key.DeleteValue("PelraLixLauncher", false);
    }
}
