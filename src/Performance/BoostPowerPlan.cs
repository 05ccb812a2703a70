using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelraRex.Performance;

/// <summary>
/// The launcher's own high-performance plan behind the "power" and "cores" options. The plan that
/// was active before is kept, so unselecting "power" brings it back and removes the own plan.
/// </summary>
public static class BoostPowerPlan
{
    /// <summary>
    /// Own is the launcher's plan and Previous the plan to return to; Cores tells whether core
    /// parking is off in the own plan.
    /// </summary>
    public sealed record Plan(Guid Own, Guid Previous, bool Cores);
    /// <summary>
    /// Apply and Rollback are PowerShell for the elevated run; Next is the plan kept once Apply
    /// succeeded, null when none is.
    /// </summary>
    public sealed record Change(string Apply, string Rollback, Plan? Next);

    private static string StateFile => Path.Combine(BoostPreferences.DirectoryPath, "power-boost.json");

    public static async Task<Change> Prepare(bool power, bool cores)
    {
        var saved = File.Exists(StateFile) ? JsonSerializer.Deserialize<Plan>(File.ReadAllText(StateFile)) : null;
        if (!power)
        {
            // The plan that was active comes back before the own plan is removed.
            return saved is null ? new("", "", null)
                : new(Command($"/setactive {saved.Previous}") + ";" + Command($"/delete {saved.Own}"), Command($"/setactive {saved.Own}"), null);
        }
        if (saved is not null && saved.Cores == cores) return new("", "", saved);
        // A fresh copy of the high-performance scheme is made for every change, so unselecting
        // "cores" returns to that scheme's own core parking.
        var previous = saved?.Previous ?? await ActiveScheme();
        var next = new Plan(Guid.NewGuid(), previous, cores);
        var apply = new List<string> { Command($"/duplicatescheme SCHEME_MIN {next.Own}"), Command($"/changename {next.Own} \"Syriren Project\"") };
        if (cores) apply.AddRange([Command($"/setacvalueindex {next.Own} SUB_PROCESSOR CPMINCORES 100"), Command($"/setdcvalueindex {next.Own} SUB_PROCESSOR CPMINCORES 100")]);
        apply.Add(Command($"/setactive {next.Own}"));
        if (saved is not null) apply.Add(Command($"/delete {saved.Own}"));
        return new(string.Join(";", apply), Command($"/setactive {saved?.Own ?? previous}") + ";" + Command($"/delete {next.Own}"), next);
    }

    /// <summary>
    /// Called once the elevated run succeeded; keeps the new plan, or forgets it when "power" was
    /// unselected.
    /// </summary>
    public static void Completed(Change change)
    {
        // An empty Apply changed nothing, so nothing new is kept.
        if (change.Apply.Length == 0) return;
        if (change.Next is null) { File.Delete(StateFile); return; }
        Directory.CreateDirectory(BoostPreferences.DirectoryPath);
        File.WriteAllText(StateFile + ".tmp", JsonSerializer.Serialize(change.Next));
        File.Move(StateFile + ".tmp", StateFile, true);
    }

    private static async Task<Guid> ActiveScheme()
    {
        var match = Regex.Match(await PowerProfile.Run("/getactivescheme"), "[a-fA-F0-9]{8}-(?:[a-fA-F0-9]{4}-){3}[a-fA-F0-9]{12}");
        if (!match.Success) throw new IOException("No se pudo identificar el plan de energía actual.");
        return Guid.Parse(match.Value);
    }

    /// <summary>
    /// A native command's exit code does not stop PowerShell by itself, so a nonzero code is
    /// turned into a throw.
    /// </summary>
    private static string Command(string arguments) => $@"& ($env:SystemRoot+'\System32\powercfg.exe') {arguments};if($LASTEXITCODE -ne 0){{throw 'POWER'}}";
}
