/*
 * Checks that ClientProcess.Start refuses a missing or wrong client, and that before refusing it
 * has already seeded config.ini from its template while leaving an existing boost.ini untouched.
 */
using BelraRex.Core;

namespace BelraRex.Tests;

public class PlayTests
{
    [Fact]
    public void StartRefusesBadClientsAndSeedsConfigsWithoutOverwriting()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var settings = new LauncherSettings();
        // The root has no client folder yet, so the executable cannot be found.
        Assert.Throws<FileNotFoundException>(() => ClientProcess.Start(root, settings, true, "vulkan"));
        var folder = Directory.CreateDirectory(Path.Combine(root, "Vulkan")).FullName;
        File.WriteAllText(Path.Combine(folder, "Jugar.exe"), "");
        File.WriteAllText(Path.Combine(folder, "config.ini.template"), "seed");
        File.WriteAllText(Path.Combine(folder, "boost.ini.template"), "seed");
        File.WriteAllText(Path.Combine(folder, "boost.ini"), "mine");
        // The backend is checked after seeding and before config.ini is written or anything starts.
        Assert.Throws<InvalidDataException>(() => ClientProcess.Start(root, settings, false, "opengl"));
        Assert.Equal("seed", File.ReadAllText(Path.Combine(folder, "config.ini")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(folder, "boost.ini")));
        // Performance.ini is neither seeded nor written when the start is refused.
        Assert.False(File.Exists(Path.Combine(folder, "Performance.ini")));
        // Pointing the classic path at the test host's own executable is refused as well.
        settings.ClassicExecutable = Environment.ProcessPath!;
        Assert.Throws<InvalidOperationException>(() => ClientProcess.Start(root, settings, true, "vulkan"));
    }
}
