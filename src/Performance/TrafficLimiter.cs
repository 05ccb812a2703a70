/*
 * Throttles chosen executables with Windows QoS policies created and removed by PowerShell
 * scripts, and switches Windows visual effects through SystemParametersInfo. Apply records each
 * policy name in a journal file before running the elevated script, so RemoveAll can later remove
 * every policy it recorded. WindowsCommand runs scripts through an encoded PowerShell command
 * line, and ApplyAsAdministrator pairs each script with a rollback that runs when it fails.
 * WindowsVisualEffects saves the current effect values to a JSON backup before its first change
 * and can restore them from that backup.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BelraRex.Performance;

public static class TrafficLimiter
{
    /// <summary>
    /// One policy name per line; Names keeps only lines that match the policy name pattern.
    /// </summary>
    private static string Journal => Path.Combine(BoostPreferences.DirectoryPath, "traffic-limits.txt");

    /// <summary>
    /// The full path is uppercased before hashing, so the same executable gets the same name
    /// whatever casing or relative form is passed. ToHexString gives uppercase hex, so the first 20
    /// characters match the [A-F0-9]{20} pattern that RemoveScript and Names require, and the name
    /// can be put inside single quotes unchanged.
    /// </summary>
    public static string PolicyName(string path) =>
        "SyrirenProject-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))).Substring(0, 20);

    public static string CreateScript(string path, decimal mbps)
    {
        // Accepts only a fully qualified .exe path and 0.1 to 10000 Mbps. Files named Main, Jugar
        // or Launcher, and any path that starts with the Windows folder, are refused.
        if (!Path.IsPathFullyQualified(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            mbps < 0.1m || mbps > 10000)
            throw new ArgumentException("Aplicación o límite inválido.");
        if (Path.GetFileNameWithoutExtension(path).Equals("Main", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileNameWithoutExtension(path).Equals("Jugar", StringComparison.OrdinalIgnoreCase) ||
            Path.GetFileNameWithoutExtension(path).Equals("Launcher", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("MU y el launcher quedan excluidos.");
        if (path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Los procesos de Windows quedan excluidos.");
        var name = PolicyName(path);
        // Example: 2.5 Mbps gives 2,500,000 bits per second; the 10000 maximum gives
        // 10,000,000,000, which still fits in a long.
        var bitsPerSecond = (long)(mbps * 1_000_000m);
        // $syrirenCreated stays false until New-NetQosPolicy succeeds. The rollback checks it so
        // that a policy that already existed before this run is never removed.
        return "$syrirenCreated=$false;" +
               "Get-Command New-NetQosPolicy -ErrorAction Stop|Out-Null;" +
               $"if(Get-NetQosPolicy -Name '{name}' -PolicyStore ActiveStore -ErrorAction SilentlyContinue)" +
               "{throw 'La aplicación ya tiene un límite Syriren. Quítalo antes de cambiarlo.'};" +
               $"New-NetQosPolicy -Name '{name}' -AppPathNameMatchCondition {WindowsCommand.Quote(path)} -ThrottleRateActionBitsPerSecond {bitsPerSecond} -PolicyStore ActiveStore -NetworkProfile All -ErrorAction Stop|Out-Null;" +
               "$syrirenCreated=$true;" +
               $"if(!(Get-NetQosPolicy -Name '{name}' -PolicyStore ActiveStore -ErrorAction Stop))" +
               "{throw 'No se pudo verificar la política'}";
    }

    public static string RemoveScript(string name)
    {
        // The name is checked because it is put into the script without Quote.
        if (!Regex.IsMatch(name, "^SyrirenProject-[A-F0-9]{20}$"))
            throw new ArgumentException("Nombre de política inválido.");
        // Removes only a policy that exists, so running this again, or for a name whose creation
        // never ran, does not fail.
        return $"if(Get-NetQosPolicy -Name '{name}' -PolicyStore ActiveStore -ErrorAction SilentlyContinue)" +
               $"{{Remove-NetQosPolicy -Name '{name}' -PolicyStore ActiveStore -Confirm:$false -ErrorAction Stop}}";
    }

    public static async Task Apply(string path, decimal mbps)
    {
        var apply = CreateScript(path, mbps);
        var policy = PolicyName(path);
        Directory.CreateDirectory(BoostPreferences.DirectoryPath);
        // The journal is written before the elevated run, so a policy is recorded even if the
        // process stops partway through.
        var names = Names().Append(policy).Distinct().ToArray();
        File.WriteAllLines(Journal, names);
        // The rollback runs inside the same script as apply, so it sees $syrirenCreated and
        // removes the policy only if this run created it.
        await WindowsCommand.ApplyAsAdministrator(apply, $"if($syrirenCreated){{{RemoveScript(policy)}}}");
    }

    private static string[] Names() => File.Exists(Journal)
        ? File.ReadAllLines(Journal).Where(s => Regex.IsMatch(s, "^SyrirenProject-[A-F0-9]{20}$")).ToArray()
        : [];

    public static async Task RemoveAll()
    {
        var names = Names();
        if (names.Length == 0) return;
        // All removals run under one administrator prompt. The journal is deleted only when the
        // script exits 0, because a failure makes ApplyAsAdministrator throw first.
        await WindowsCommand.ApplyAsAdministrator(string.Join(";", names.Select(RemoveScript)), "");
        File.Delete(Journal);
    }
}

public static class WindowsCommand
{
    private static string PowerShellPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");

    public static async Task<string> ReadPowerShell(string script)
    {
        // Forces UTF-8 output so the text read back from the redirected streams decodes correctly.
        var info = new ProcessStartInfo(PowerShellPath, Encoded("[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false);" + script))
        { UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true };
        using var process = Process.Start(info) ?? throw new IOException("No se pudo abrir PowerShell.");
        // Both streams are read while the process runs, so a full stderr or stdout pipe cannot
        // block PowerShell before WaitForExitAsync returns.
        var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new IOException((await error).Trim());
        return (await output).Trim();
    }

    public static async Task ApplyAsAdministrator(string apply, string rollback)
    {
        // Any error in apply jumps to catch, which runs the rollback, ignores its errors and exits
        // 1; the caller sees only the exit code.
        var script = $"$ErrorActionPreference='Stop';try{{{apply};exit 0}}catch{{try{{{rollback}}}catch{{}};exit 1}}";
        try
        {
            var info = new ProcessStartInfo(PowerShellPath, Encoded(script))
            { UseShellExecute=true, Verb="runas", WindowStyle=ProcessWindowStyle.Hidden };
            using var process = Process.Start(info) ?? throw new IOException("No se pudo solicitar autorización de Windows.");
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new IOException("Windows no pudo completar el cambio. Se intentó recuperar la configuración anterior; el respaldo se conserva para restaurarlo.");
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Win32 error 1223 means the operation was cancelled by the user, here by declining
            // the UAC prompt.
            throw new IOException("Se canceló la autorización de administrador. No se aplicó este cambio.", exception);
        }
    }

    /// <summary>
    /// PowerShell also ends a single-quoted string at the typographic quotes ‘ ’ ‚ ‛, so each of
    /// them is doubled like the ASCII one.
    /// </summary>
    public static string Quote(string value) => "'" + Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
    /// <summary>
    /// -EncodedCommand expects base64 of UTF-16LE text, which Encoding.Unicode produces, so the
    /// script needs no command-line quoting.
    /// </summary>
    private static string Encoded(string script) => "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
}

public static class WindowsVisualEffects
{
    /// <summary>
    /// Get and Set are the read and write action codes; Parameter tells Write to pass the value as
    /// the numeric parameter instead of the pointer argument.
    /// </summary>
    public sealed record Option(string Title, uint Get, uint Set, bool Parameter=false);

    public static readonly Option[] Options =
    [
        new("Animar controles y elementos de las ventanas",0x1042,0x1043),
        new("Atenuar elementos después de hacer clic",0x1014,0x1015),
        new("Animar información sobre herramientas",0x1016,0x1017),
        new("Atenuar información sobre herramientas",0x1018,0x1019),
        new("Animar menús",0x1002,0x1003),
        new("Atenuar menús",0x1012,0x1013),
        new("Deslizar cuadros combinados",0x1004,0x1005),
        new("Desplazamiento suave de listas",0x1006,0x1007),
        new("Mostrar contenido al arrastrar ventanas",0x26,0x25,true),
        new("Mostrar sombra bajo el puntero",0x101A,0x101B),
        new("Mostrar sombras bajo las ventanas",0x1024,0x1025),
        new("Suavizar bordes de las fuentes",0x4A,0x4B,true),
        new("Efectos de selección de listas",0x100E,0x100F)
    ];

    [DllImport("user32.dll", SetLastError=true, EntryPoint="SystemParametersInfoW")]
    private static extern bool ReadNative(uint action,uint parameter,out int value,uint flags);
    [DllImport("user32.dll", SetLastError=true, EntryPoint="SystemParametersInfoW")]
    private static extern bool WriteNative(uint action,uint parameter,nint value,uint flags);

    private static string Backup => Path.Combine(BoostPreferences.DirectoryPath, "visual-effects-backup.json");
    public static bool Read(Option option) => ReadNative(option.Get,0,out var value,0) ? value!=0 : throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    private static void Write(Option option,bool enabled)
    {
        // Exactly one of parameter and value carries the flag, depending on Parameter; the other
        // is always 0.
        var parameter = option.Parameter && enabled ? 1u : 0u;
        nint value = !option.Parameter && enabled ? 1 : 0;
        if (!WriteNative(option.Set,parameter,value,3)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
    public static void Apply(IReadOnlyDictionary<uint,bool> desired)
    {
        var values = Options.ToDictionary(o=>o.Get,Read);
        Directory.CreateDirectory(BoostPreferences.DirectoryPath);
        // The backup is written only when none exists, so repeated calls keep the values from
        // before the first change.
        if (!File.Exists(Backup)) File.WriteAllText(Backup,System.Text.Json.JsonSerializer.Serialize(values));
        // Only codes present in desired are written. On any failure every option is written back
        // to the values read above, Win32 errors during that restore are ignored, and the original
        // exception is rethrown.
        try { foreach(var option in Options) if (desired.TryGetValue(option.Get,out var value)) Write(option,value); }
        catch { foreach(var option in Options) try{Write(option,values[option.Get]);}catch(System.ComponentModel.Win32Exception){} throw; }
    }
    public static void Restore()
    {
        if (!File.Exists(Backup)) return;
        var values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<uint,bool>>(File.ReadAllText(Backup)) ?? throw new IOException("Respaldo no válido.");
        // Apply does not overwrite the existing backup. If Apply throws, the file is not deleted,
        // so Restore can be tried again.
        Apply(values); File.Delete(Backup);
    }
}
