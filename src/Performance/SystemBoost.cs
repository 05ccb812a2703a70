/*
 * Applies and reverts a chosen set of Windows tweaks and keeps their original values in a JSON
 * backup. Apply turns the difference between the selected and active options into enabling and
 * disabling sets. It records originals before changing anything and builds an elevated script
 * together with a matching rollback script. The state is saved before any change is made. Then
 * user-registry values, keyboard repeat and the power plan are written, and restored entries are
 * removed in a second save. Load rejects a backup whose values fall outside the ranges this code
 * writes.
 */
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

using Microsoft.Win32;

namespace BelraRex.Performance;

public static class SystemBoost {
  public const string GpuRegistryPath=@"Software\Microsoft\DirectX\UserGpuPreferences";
  private static string StateFile=>Path.Combine(BoostPreferences.DirectoryPath,"system-backup.json");

  /// <summary>
  /// A missing file gives an empty state, while unreadable or out-of-range content raises
  /// IOException, so Apply stops before changing anything.
  /// </summary>
  public static BoostState Load() {
    if(!File.Exists(StateFile))return new();
    var state=JsonSerializer.Deserialize<BoostState>(File.ReadAllText(StateFile))??throw new IOException("Respaldo del sistema no válido.");
    foreach(var row in state.Originals)row.Validate();
    // These ranges match what the class writes: last-access 0–3, keyboard speed up to 31 and delay
    // up to 3, and service entries only for the two names PrepareServices records.
    if(state.LastAccess is<0 or>3||state.KeyboardSpeed>31||state.KeyboardDelay>3||state.ServiceRunning.Keys.Any(key=>key is not("SysMain"or"WSearch")))throw new IOException("Respaldo del sistema no válido.");
    return state;
  }

  private static void Save(BoostState state) {
    Directory.CreateDirectory(BoostPreferences.DirectoryPath);
    var temporary=StateFile+".tmp";
    // Writing to a temporary file and then moving it means a partly written file never takes the
    // backup's name.
    File.WriteAllText(temporary,JsonSerializer.Serialize(state));
    File.Move(temporary,StateFile,overwrite:true);
  }

  /// <summary>
  /// The second argument marks rows written through the elevated script rather than WriteUser. Each
  /// distinct executable, compared case-insensitively, adds one GPU row keyed by its full path.
  /// </summary>
  public static List<RegistryChange> RegistryTargets(IEnumerable<string> executables)=>
    new List<RegistryChange> {
      new("animations",false,@"Control Panel\Desktop\WindowMetrics","MinAnimate",RegistryValueKind.String,"0"),
      new("transparency",false,@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize","EnableTransparency",RegistryValueKind.DWord,"0"),
      // Windows Game Mode remains explicitly enabled regardless of its traditional desktop effects.
      new("gamemode",false,@"Software\Microsoft\GameBar","AutoGameModeEnabled",RegistryValueKind.DWord,"1"),
      new("capture",false,@"System\GameConfigStore","GameDVR_Enabled",RegistryValueKind.DWord,"0"),
      new("capture",false,@"Software\Microsoft\Windows\CurrentVersion\GameDVR","AppCaptureEnabled",RegistryValueKind.DWord,"0"),
      new("sysmain",true,@"SYSTEM\CurrentControlSet\Services\SysMain","Start",RegistryValueKind.DWord,"4"),
      new("search",true,@"SYSTEM\CurrentControlSet\Services\WSearch","Start",RegistryValueKind.DWord,"4"),
      new("counters",true,@"SYSTEM\CurrentControlSet\Services\PerfOS\Performance","Disable Performance Counters",RegistryValueKind.DWord,"1"),
      new("counters",true,@"SYSTEM\CurrentControlSet\Services\PerfProc\Performance","Disable Performance Counters",RegistryValueKind.DWord,"1")}
    .Concat(executables.Distinct(StringComparer.OrdinalIgnoreCase).Select(path=>{var full=Path.GetFullPath(path);return new RegistryChange("gpu",false,GpuRegistryPath,full,RegistryValueKind.String,ReadGpuPreference(full));}))
    .ToList();

  private static string ReadGpuPreference(string path) {
    using var key=Registry.CurrentUser.OpenSubKey(GpuRegistryPath);
    // A missing key or a non-string value passes null, which merges to just the GPU entry.
    return MergeGpuPreference(key?.GetValue(path) as string);
  }

  /// <summary>DirectX values are semicolon-terminated key=value entries; replace only the effective GPU entry.</summary>
  public static string MergeGpuPreference(string? existing)=>
    string.Join(";",(existing??"").Split(';',StringSplitOptions.RemoveEmptyEntries).Where(value=>!value.StartsWith("GpuPreference=",StringComparison.OrdinalIgnoreCase)).Append("GpuPreference=2"))+";";

  public static async Task Apply(IReadOnlySet<string> selected,IEnumerable<string> executables) {
    var known=BoostOption.Create().Select(option=>option.Id).ToHashSet();
    // An unknown option is rejected before any state is read or changed.
    if(selected.Any(option=>!known.Contains(option)))throw new ArgumentException("Opción desconocida.");
    var state=Load();var currentlyActive=state.Active.ToHashSet();
    // Options that are already active are left out, so their originals are not captured a second
    // time.
    var enabling=selected.Except(currentlyActive).ToHashSet();
    // Restore every saved value not selected now; a failed click must not preserve stale optimizations.
    var disabling=currentlyActive.Union(state.Originals.Select(row=>row.Option)).Except(selected).ToHashSet();
    // Keyboard and last-access values are not kept in Originals, so their own saved fields decide
    // whether they need restoring.
    if(state.KeyboardSpeed!=null&&!selected.Contains("keyboard"))disabling.Add("keyboard");
    if(state.LastAccess!=null&&!selected.Contains("lastaccess"))disabling.Add("lastaccess");
    var targets=RegistryTargets(executables);
    var operations=targets.Where(row=>enabling.Contains(row.Option)).ToList();
    foreach(var target in operations) {
      // An original is captured only once per option, path and name, so a later retry keeps the
      // first recorded value.
      if(!state.Originals.Any(row=>row.Option==target.Option&&row.Path==target.Path&&row.Name==target.Name))state.Originals.Add(target.Current());
    }
    // Rows for disabled options come from Originals, whose values are the saved ones, so applying
    // them restores the earlier settings.
    operations.AddRange(state.Originals.Where(row=>disabling.Contains(row.Option)));
    // Current() snapshots every affected row before any write; the machine rows among them form
    // the elevated rollback.
    var userApply=operations.Select(row=>row.Current()).ToList();
    var machineApply=operations.Where(row=>row.Machine).Select(row=>row.Script()).ToList();
    var machineRollback=userApply.Where(row=>row.Machine).Select(row=>row.Script()).ToList();
    await PrepareServices(state,enabling,disabling,machineApply,machineRollback);
    if(enabling.Contains("keyboard")&&state.KeyboardSpeed==null) {var (speed,delay)=KeyboardRepeat.Read();state.KeyboardSpeed=speed;state.KeyboardDelay=delay;}
    if(enabling.Contains("lastaccess")) {
      // ??= keeps the value saved earliest, so the rollback returns to it rather than to an
      // already changed setting.
      state.LastAccess??=await ReadLastAccess();machineApply.Add(LastAccessScript(1));machineRollback.Add(LastAccessScript(state.LastAccess.Value));
    }
    if(disabling.Contains("lastaccess")&&state.LastAccess!=null) {
      // The restore writes the saved value, and the rollback goes back to whatever is set now.
      var current=await ReadLastAccess();machineApply.Add(LastAccessScript(state.LastAccess.Value));machineRollback.Add(LastAccessScript(current));
    }
    // The power plan receives the full selection rather than only the newly enabled options.
    var power=await BoostPowerPlan.Prepare(selected.Contains("power"),selected.Contains("cores"));
    if(power.Apply.Length>0){machineApply.Add(power.Apply);machineRollback.Add(power.Rollback);}
    // Saving before anything changes keeps the captured originals even if a later step fails.
    Save(state);
    // All elevated commands run as one script joined with semicolons, and the rollback script is
    // passed alongside it.
    if(machineApply.Count>0)await WindowsCommand.ApplyAsAdministrator(string.Join(";",machineApply),string.Join(";",machineRollback));
    foreach(var change in operations.Where(row=>!row.Machine))change.WriteUser();
    if(enabling.Contains("keyboard"))KeyboardRepeat.Apply(31,0);
    if(disabling.Contains("keyboard")&&state.KeyboardSpeed is{} keyboardSpeed&&state.KeyboardDelay is{} keyboardDelay)KeyboardRepeat.Apply(keyboardSpeed,keyboardDelay);
    BoostPowerPlan.Completed(power);
    // Once every change has been applied, the restored originals are dropped and the selection
    // becomes the active set.
    state.Active=selected.ToList();state.Originals.RemoveAll(row=>disabling.Contains(row.Option));
    if(disabling.Contains("keyboard")){state.KeyboardSpeed=null;state.KeyboardDelay=null;}
    if(disabling.Contains("lastaccess"))state.LastAccess=null;
    if(disabling.Contains("sysmain"))state.ServiceRunning.Remove("SysMain");
    if(disabling.Contains("search"))state.ServiceRunning.Remove("WSearch");Save(state);
  }

  /// <summary>
  /// Each affected service has its status read first. Enabling records that status only when none
  /// is saved yet and queues a stop. Disabling restores the recorded status, and the rollback
  /// always returns to the status just read.
  /// </summary>
  private static async Task PrepareServices(BoostState state,IReadOnlySet<string> enabling,IReadOnlySet<string> disabling,List<string> commands,List<string> rollback) {
    foreach(var (option,service) in new[]{("sysmain","SysMain"),("search","WSearch")}) {
      if(!enabling.Contains(option)&&!disabling.Contains(option))continue;
      var running=await WindowsCommand.ReadPowerShell($"(Get-Service -Name '{service}' -ErrorAction Stop).Status.ToString()")=="Running";
      if(enabling.Contains(option)) {state.ServiceRunning.TryAdd(service,running);commands.Add($"Stop-Service -Name '{service}' -ErrorAction Stop");}
      else if(state.ServiceRunning.TryGetValue(service,out var saved))commands.Add(ServiceState(service,saved));
      rollback.Add(ServiceState(service,running));
    }
  }

  private static string ServiceState(string name,bool running)=>$"{(running?"Start":"Stop")}-Service -Name '{name}' -ErrorAction Stop";

  private static async Task<int> ReadLastAccess() {
    var output=await WindowsCommand.ReadPowerShell(@"& ($env:SystemRoot+'\System32\fsutil.exe') behavior query disablelastaccess");
    // Takes the first digit 0–3 that follows "=" in the output; when no such digit exists,
    // IOException is raised.
    var match=Regex.Match(output,@"=\s*([0-3])\b");
    if(!match.Success)throw new IOException("Windows no permite leer la política de último acceso.");
    return int.Parse(match.Groups[1].Value);
  }

  private static string LastAccessScript(int value) {
    // The value is range-checked before it enters the script, and the generated command throws
    // when the tool exits with a non-zero code.
    if(value is<0 or>3)throw new ArgumentException("Valor NTFS inválido.");
    return $@"& ($env:SystemRoot+'\System32\fsutil.exe') behavior set disablelastaccess {value};if($LASTEXITCODE -ne 0){{throw 'NTFS'}}";
  }
}
