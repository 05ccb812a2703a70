/*
 * Decides whether the running copy is a fresh download that should move. An existing Jugar.exe, a
 * launcher.json whose configured executable exists, or already running from C:\SYRIREN PROJECT
 * keeps it in place. Otherwise the default folder is prepared and its launcher is started with
 * --choose, after which App shuts this process down.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using BelraRex.Core;

namespace BelraRex;

/// <summary>Keeps first-run downloads from filling Downloads with launcher plus per-game data.</summary>
public static class InstallerLocation
{
    public const string DefaultDirectory = @"C:\SYRIREN PROJECT";

    public static bool RelocateFreshDownload()
    {
        var current = AppContext.BaseDirectory;
        if (File.Exists(Path.Combine(current, "Jugar.exe"))) return false;
        var settingsPath = Path.Combine(current, "launcher.json");
        // Reading the file directly means a missing launcher.json just skips this check. Malformed
        // JSON throws and ends startup through the catch in App.OnStartup.
        if (File.Exists(settingsPath) && JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(settingsPath), LauncherSettings.JsonOptions) is { } currentSettings && File.Exists(currentSettings.Executable(current, false))) return false;
        if (IsDefaultDirectory(current)) return false;
        OpenDefaultInstallation();
        return true;
    }

    /// <summary>
    /// Comparison ignores case and a trailing separator, so "c:\syriren project\" matches.
    /// </summary>
    public static bool IsDefaultDirectory(string path) => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), DefaultDirectory, StringComparison.OrdinalIgnoreCase);

    public static void OpenDefaultInstallation() { PrepareDefaultInstallation(); Process.Start(new ProcessStartInfo(Path.Combine(DefaultDirectory, "Launcher.exe"), "--choose") { WorkingDirectory = DefaultDirectory, UseShellExecute = true }); }

    public static void PrepareDefaultInstallation()
    {
        var root = DefaultDirectory;
        UpdatePaths.RejectLinks(root, root);
        Directory.CreateDirectory(root);
        var target = Path.Combine(root, "Launcher.exe");
        // The copy is skipped when already running from the target, since copying a file onto
        // itself fails.
        if (!string.Equals(Path.GetFullPath(Environment.ProcessPath!), target, StringComparison.OrdinalIgnoreCase)) File.Copy(Environment.ProcessPath!, target, true);
        DesktopShortcut.Create(root);
        var settings = LauncherSettings.Load(root);
        // An existing launcher.json is never overwritten; only a first install writes it.
        if (!File.Exists(Path.Combine(root, "launcher.json"))) settings.Save(root);
        InstallationPrompts.OfferDefenderOnce(root, settings, DefenderExclusion.Offer);
    }
}
