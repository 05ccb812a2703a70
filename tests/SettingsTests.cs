/*
 * Checks how LauncherSettings loads and repairs launcher.json, how the client executable is chosen
 * from where Main.exe lies, and that general preferences fall back to defaults when their file is
 * corrupt.
 */
using BelraRex.Core;

namespace BelraRex.Tests;

public class SettingsTests
{
    [Fact]
    public void LoadWritesDefaultsRestoresDiscordAndRefusesNull()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(root, "launcher.json");
        // A missing launcher.json is created with the defaults, port 44405 among them.
        Assert.Equal(44405, LauncherSettings.Load(root).ServerPort);
        Assert.True(File.Exists(file));
        // Lower-case keys still bind; a blank Discord link is restored to its default while an
        // empty support link is kept as it is.
        File.WriteAllText(file, """{ "discordurl": " ", "SupportUrl": "", "serverport": 1 }""");
        var loaded = LauncherSettings.Load(root);
        Assert.Equal(new LauncherSettings().DiscordUrl, loaded.DiscordUrl);
        Assert.Equal("", loaded.SupportUrl);
        Assert.Equal(1, loaded.ServerPort);
        // A file holding the JSON literal null is refused rather than read as empty settings.
        File.WriteAllText(file, "null");
        Assert.Throws<InvalidDataException>(() => LauncherSettings.Load(root));
    }

    [Fact]
    public void ExecutableFollowsWhereMainExeIs()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var settings = new LauncherSettings();
        var vulkan = Path.Combine(root, "Vulkan", "Jugar.exe");
        // With no Main.exe anywhere the modern client defaults to Vulkan; a Main.exe in the root
        // moves it there, and one inside Vulkan moves it back.
        Assert.Equal(vulkan, settings.Executable(root, false));
        File.WriteAllText(Path.Combine(root, "Main.exe"), "");
        Assert.Equal(Path.Combine(root, "Jugar.exe"), settings.Executable(root, false));
        Directory.CreateDirectory(Path.Combine(root, "Vulkan"));
        File.WriteAllText(Path.Combine(root, "Vulkan", "Main.exe"), "");
        Assert.Equal(vulkan, settings.Executable(root, false));
        Assert.Equal(Path.Combine(root, "Classic", "Jugar.exe"), settings.Executable(root, true));
        // A custom path is kept even where Main.exe would pick another folder.
        settings.ModernExecutable = "Other/Start.exe";
        Assert.Equal(Path.Combine(root, "Other", "Start.exe"), settings.Executable(root, false));
    }

    [Fact]
    public void GeneralPreferencesFallBackToDefaultsOnACorruptFile()
    {
        // The file is truncated mid-value, so every field comes back at its default, width 1600
        // and alerts on.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLix", "Launcher", "general.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, """{ "WindowWidth": 800, "ServerAlerts": """);
        var loaded = GeneralPreferences.Load();
        Assert.Equal(1600, loaded.WindowWidth);
        Assert.True(loaded.ServerAlerts);
    }
}
