/*
 * Checks that a corrupt preferences file falls back to defaults, and that saved values load back
 * through Load.
 */
using BelraRex.Performance;

namespace BelraRex.Tests;

public class BoostPreferencesTests
{
    [Fact]
    public void CorruptFileGivesDefaultsAndSaveRoundTrips()
    {
        Directory.CreateDirectory(BoostPreferences.DirectoryPath);
        var file = Path.Combine(BoostPreferences.DirectoryPath, "boost.json");
        // Text that is not JSON makes Load catch the JsonException and return a new instance, so
        // the initializer's 12 shows through.
        File.WriteAllText(file, "{ not json");
        var loaded = BoostPreferences.Load();
        Assert.False(loaded.AutomaticMemoryTrim);
        Assert.Equal(12, loaded.TrimIntervalHours);

        loaded.TrimIntervalHours = 6;
        loaded.ExcludedApplications.Add(@"C:\Apps\chat.exe");
        loaded.Save();
        var saved = BoostPreferences.Load();
        Assert.Equal(6, saved.TrimIntervalHours);
        Assert.Equal([@"C:\Apps\chat.exe"], saved.ExcludedApplications);
        // On Unix .NET takes LocalApplicationData from XDG_DATA_HOME, so the written file must sit
        // under the folder that variable names.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, file);
    }
}
