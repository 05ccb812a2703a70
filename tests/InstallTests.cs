/*
 * Checks that OfferDefenderOnce shows its offer at most once per folder, saving the shown flag
 * before calling the offer. It also checks that the offer is skipped, with the flag left unset,
 * when the folder already holds Classic/Jugar.exe.
 */
using BelraRex.Core;

namespace BelraRex.Tests;

public class InstallTests
{
    [Fact]
    public void DefenderOfferIsAskedOnceAndOnlyBeforeAClientExists()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var asked = 0;
        // The flag is already saved when the offer runs.
        InstallationPrompts.OfferDefenderOnce(root, new LauncherSettings(), () => { asked++; Assert.True(LauncherSettings.Load(root).DefenderPromptShown); });
        // Settings loaded from disk already carry the flag, so this call asks nothing.
        InstallationPrompts.OfferDefenderOnce(root, LauncherSettings.Load(root), () => asked++);
        Assert.Equal(1, asked);

        var installed = Directory.CreateTempSubdirectory().FullName;
        // An empty Jugar.exe is enough to count as an installed client.
        Directory.CreateDirectory(Path.Combine(installed, "Classic"));
        File.WriteAllText(Path.Combine(installed, "Classic", "Jugar.exe"), "");
        var settings = new LauncherSettings();
        InstallationPrompts.OfferDefenderOnce(installed, settings, () => asked++);
        Assert.Equal(1, asked);
        Assert.False(settings.DefenderPromptShown);
    }
}
