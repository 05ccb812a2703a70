/*
 * Makes the Defender offer only once, and only when neither client executable exists. The flag is
 * saved before the offer is invoked.
 */
using System.IO;

namespace BelraRex.Core;

public static class InstallationPrompts {
    public static void OfferDefenderOnce(string root, LauncherSettings settings, Action offer) {
        if (settings.DefenderPromptShown || File.Exists(settings.Executable(root, false)) || File.Exists(settings.Executable(root, true))) return;
        settings.DefenderPromptShown = true;
        settings.Save(root);
        offer();
    }
}
