/*
 * Checks the system boost's registry rules: merging the GPU preference string, validating each
 * change against the known targets, guarding key creation in scripts, and loading the saved backup
 * only when every part of it is recognised.
 */
using System.Text.Json;
using BelraRex.Performance;
using Microsoft.Win32;

namespace BelraRex.Tests;

public class PcBoostTests
{
    [Fact]
    public void MergeGpuPreferenceReplacesOnlyTheGpuEntry()
    {
        Assert.Equal("GpuPreference=2;", SystemBoost.MergeGpuPreference(null));
        // The existing entry is matched regardless of case, removed from its place and appended as
        // GpuPreference=2 with a closing semicolon.
        Assert.Equal("A=1;B=x;GpuPreference=2;", SystemBoost.MergeGpuPreference("A=1;gpupreference=1;B=x"));
    }

    [Fact]
    public void ValidateRefusesWhatIsNotAKnownTarget()
    {
        // A target built from an empty list serves as the valid template, and a null Value on it
        // still passes; each refused change below alters one field of it or of the GPU entry.
        var known = SystemBoost.RegistryTargets([])[1];
        (known with { Value = null }).Validate();
        var gpu = new RegistryChange("gpu", false, SystemBoost.GpuRegistryPath, Path.GetFullPath("game.exe"), RegistryValueKind.String, "GpuPreference=2;");
        gpu.Validate();
        // Refused: the machine hive, another name or option, a GPU entry not named by full path,
        // binary kind, an unexpected value, and a value of 4097 characters.
        RegistryChange[] refused = [known with { Machine = true }, known with { Name = "Other" }, known with { Option = "animations" },
            gpu with { Name = "game.exe" }, gpu with { Machine = true }, known with { Kind = RegistryValueKind.Binary },
            known with { Value = "one" }, gpu with { Value = new string('x', 4097) }];
        foreach (var change in refused) Assert.Throws<InvalidOperationException>(change.Validate);
    }

    [Fact]
    public void MachineScriptLeavesAnExistingKeyAlone()
    {
        // New-Item -Force on an existing registry key empties it, so it may only run when the key is missing.
        var script = SystemBoost.RegistryTargets([]).First(target => target.Option == "sysmain").Script();
        Assert.Matches(@"^if\(-not\(Test-Path '[^']+'\)\)\{New-Item [^}]+\}; New-ItemProperty ", script);
    }

    [Fact]
    public void LoadRefusesATamperedBackup()
    {
        Directory.CreateDirectory(BoostPreferences.DirectoryPath);
        var file = Path.Combine(BoostPreferences.DirectoryPath, "system-backup.json");
        void Write(BoostState state) => File.WriteAllText(file, JsonSerializer.Serialize(state));
        // A backup with LastAccess 1, a running SysMain and one known original loads; each
        // following write changes one part of it.
        Write(new() { LastAccess = 1, ServiceRunning = { ["SysMain"] = true }, Originals = [SystemBoost.RegistryTargets([])[0]] });
        Assert.Single(SystemBoost.Load().Originals);
        Write(new() { Originals = [new("animations", false, @"Software\Other", "MinAnimate", RegistryValueKind.String, "0")] });
        Assert.Throws<InvalidOperationException>(SystemBoost.Load);
        Write(new() { LastAccess = 4 });
        Assert.Throws<IOException>(SystemBoost.Load);
        Write(new() { ServiceRunning = { ["Spooler"] = true } });
        Assert.Throws<IOException>(SystemBoost.Load);
        File.Delete(file);
    }
}
