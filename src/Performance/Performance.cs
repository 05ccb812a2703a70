/*
 * Covers three areas. Network checks time a ping, build a short per-hop route report and measure
 * download and upload throughput against a public speed-test service. A power-plan switch saves
 * the active powercfg scheme GUID to a backup file, then activates SCHEME_MIN; Restore reapplies
 * that GUID and deletes the file, so Enable must run before Restore has anything to do. A
 * registry-change record reads a live value, writes it under HKCU or renders it as a PowerShell
 * command, and each write or script first passes Validate.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace BelraRex.Performance;

public static class NetworkTests
{
    /// <summary>
    /// Returns the round-trip milliseconds only on Success; a timeout, an unreachable status or a
    /// PingException yields null, while cancellation still throws.
    /// </summary>
    public static async Task<double?> Ping(string host, CancellationToken token)
    {
        using var ping = new Ping();
        try { var reply = await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(1500), new byte[32], null, token); return reply.Status == IPStatus.Success ? reply.RoundtripTime : null; }
        catch (PingException) { return null; }
    }
    public static async Task<string> Trace(string host, IProgress<string> progress, CancellationToken token)
    {
        const int maxHops = 20, probes = 3;
        // Only the first IPv4 address is probed, because the TTL replies are matched against that
        // one target.
        var target = (await Dns.GetHostAddressesAsync(host, token)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? throw new InvalidOperationException("El host no tiene dirección IPv4.");
        var result = new StringBuilder($"MTR breve ({probes} sondas por salto, hasta {maxHops} saltos)\nSaltos sin respuesta pueden filtrar ICMP; no prueban pérdida en el destino.\n\n");
        for (var ttl = 1; ttl <= maxHops; ttl++)
        {
            token.ThrowIfCancellationRequested();
            var times = new List<long>();
            IPAddress? address = null;
            bool reached = false;
            for (var probe = 0; probe < probes; probe++)
            {
                using var ping = new Ping();
                try
                {
                    var watch = Stopwatch.StartNew();
                    // With TTL set to the hop number, the router at that hop answers TtlExpired
                    // with its own address, and the target itself answers Success.
                    var reply = await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(900), new byte[32], new PingOptions(ttl, true), token);
                    // Times are wall-clock elapsed time truncated to whole milliseconds, and
                    // address keeps the last probe that answered.
                    if (reply.Status is IPStatus.Success or IPStatus.TtlExpired) { times.Add((long)watch.Elapsed.TotalMilliseconds); address = reply.Address; }
                    reached |= reply.Status == IPStatus.Success;
                }
                catch (PingException) { }
            }
            // For example, hop 3 with replies of 12 and 15 ms and one miss prints "2/3   13.5 ms";
            // a hop with no replies prints "*" and "Sin respuesta".
            result.AppendLine($"{ttl,2}   {address?.ToString() ?? "*",-18}   {times.Count}/{probes}   {(times.Count > 0 ? times.Average().ToString("0.0") + " ms" : "Sin respuesta")}");
            // Each report carries the whole text accumulated so far, not just the new hop.
            progress.Report(result.ToString());
            // Stops after the first hop where any probe reached the target; otherwise all 20 hops
            // are tried.
            if (reached) break;
        }
        return result.ToString();
    }
    public static async Task<(double DownloadMbps, double UploadMbps)> Speed(IProgress<string> progress, CancellationToken token, IProgress<double>? downloaded = null)
    {
        // Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode instead of
        // being measured.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(40) };
        progress.Report("Midiendo descarga (10 MB)…");
        var watch = Stopwatch.StartNew();
        const int expected = 10_000_000;
        using var response = await http.GetAsync("https://speed.cloudflare.com/__down?bytes=" + expected.ToString(), HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        var buffer = new byte[65536]; long received = 0; int read;
        // Reading stops with an error as soon as more bytes arrive than were requested, so a
        // larger body is never fully read.
        while ((read = await stream.ReadAsync(buffer, token)) > 0) { received += read; if (received > expected) throw new InvalidOperationException("Respuesta mayor al límite de prueba."); }
        if (received != expected) throw new InvalidOperationException("Descarga incompleta.");
        // Timing includes connection and headers; for example, 10,000,000 bytes in 4 s gives
        // 80,000,000 bits / 4 / 1,000,000 = 20 Mbps.
        var down = received * 8 / watch.Elapsed.TotalSeconds / 1_000_000;
        downloaded?.Report(down);
        progress.Report("Midiendo subida (2 MB)…");
        watch.Restart();
        const int uploadBytes = 2_000_000;
        using var body = new ByteArrayContent(new byte[uploadBytes]);
        using var upload = await http.PostAsync("https://speed.cloudflare.com/__up", body, token);
        upload.EnsureSuccessStatusCode();
        // The byte count is multiplied as an int, and 16,000,000 bits fits; for example, 2 s gives
        // 8 Mbps, including the wait for the response.
        var up = uploadBytes * 8 / watch.Elapsed.TotalSeconds / 1_000_000;
        return (down, up);
    }
}

public static class PowerProfile
{
    /// <summary>
    /// Holds the GUID of the plan that was active before Enable.
    /// </summary>
    private static readonly string Backup = Path.Combine(BoostPreferences.DirectoryPath, "power-plan.txt");
    public static async Task Enable()
    {
        var match = Regex.Match(await Run("/getactivescheme"), "[a-fA-F0-9]{8}-(?:[a-fA-F0-9]{4}-){3}[a-fA-F0-9]{12}");
        if (!match.Success) throw new IOException("No se pudo identificar el plan de energía actual.");
        // The backup is written only when absent, so a second Enable keeps the first saved plan
        // instead of recording SCHEME_MIN itself.
        if (!File.Exists(Backup)) { Directory.CreateDirectory(Path.GetDirectoryName(Backup)!); await File.WriteAllTextAsync(Backup, match.Value); }
        await Run("/setactive SCHEME_MIN");
    }
    public static async Task Restore()
    {
        if (!File.Exists(Backup)) return;
        // Unparsable contents throw and leave the file in place.
        if (!Guid.TryParse(await File.ReadAllTextAsync(Backup), out var original)) throw new IOException("Respaldo de energía no válido.");
        await Run($"/setactive {original}");
        // The backup is deleted only after powercfg succeeded, so a failed restore can be retried.
        File.Delete(Backup);
    }
    internal static async Task<string> Run(string arguments)
    {
        var start = new ProcessStartInfo("powercfg.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start) ?? throw new IOException("No se pudo abrir powercfg.");
        // A non-zero exit throws with the trimmed stderr text; otherwise stdout is returned.
        var output = await process.StandardOutput.ReadToEndAsync(); var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync(); if (process.ExitCode != 0) throw new IOException("Windows no permitió cambiar el plan de energía. " + error.Trim());
        return output;
    }
}

/// <summary>
/// A null Value means the registry value is absent, to be deleted rather than set.
/// </summary>
public sealed record RegistryChange(string Option, bool Machine, string Path, string Name, RegistryValueKind Kind, string? Value)
{
    public RegistryChange Current()
    {
        // A missing key or value yields a copy with Value null and the original Kind; String and
        // DWord values come back as invariant-culture text.
        using var key = (Machine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(Path);
        var value = key?.GetValue(Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value is null) return this with { Value = null };
        var kind = key!.GetValueKind(Name);
        if (kind is not RegistryValueKind.String and not RegistryValueKind.DWord) throw new InvalidOperationException("Tipo de configuración no compatible: " + Name);
        return this with { Kind = kind, Value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) };
    }
    public void WriteUser()
    {
        Validate();
        if (Machine) throw new InvalidOperationException("Este cambio requiere administrador.");
        using var key = Registry.CurrentUser.CreateSubKey(Path);
        // Deleting passes false, so a value that does not exist is not an error.
        if (Value is null) key.DeleteValue(Name, false);
        else key.SetValue(Name, Kind == RegistryValueKind.DWord ? int.Parse(Value, System.Globalization.CultureInfo.InvariantCulture) : Value, Kind);
    }
    public string Script()
    {
        Validate();
        var key = WindowsCommand.Quote((Machine ? @"HKLM:\" : @"HKCU:\") + Path);
        var name = WindowsCommand.Quote(Name);
        // An absent value becomes a guarded Remove-ItemProperty whose errors are silenced.
        if (Value is null) return $"if(Test-Path {key}){{Remove-ItemProperty -LiteralPath {key} -Name {name} -ErrorAction SilentlyContinue}}";
        // A DWord is parsed and re-printed, so only a plain integer appears unquoted; strings, key
        // paths and names all go through WindowsCommand.Quote.
        var value = Kind == RegistryValueKind.DWord ? int.Parse(Value, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture) : WindowsCommand.Quote(Value);
        // A missing key is made with New-Item -Force, including missing parents, before the property
        // is set; an existing key is left alone, as New-Item -Force would empty it.
        return $"if(-not(Test-Path {key})){{New-Item -Path {key} -Force|Out-Null}}; New-ItemProperty -LiteralPath {key} -Name {name} -PropertyType {Kind} -Value {value} -Force|Out-Null";
    }
    public void Validate()
    {
        // An entry is allowed when Option, hive, Path and Name all match a target listed by
        // SystemBoost.RegistryTargets.
        var known = SystemBoost.RegistryTargets([]).Any(target => target.Option == Option && target.Machine == Machine && target.Path == Path && target.Name == Name);
        // Otherwise only a per-program "gpu" entry under HKCU at GpuRegistryPath is accepted,
        // named by a fully qualified path ending in ".exe" in any case.
        var gpu = Option == "gpu" && !Machine && Path == SystemBoost.GpuRegistryPath && System.IO.Path.IsPathFullyQualified(Name) && Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        if (!known && !gpu) throw new InvalidOperationException("El respaldo contiene una opción no permitida.");
        // Only String and DWord kinds are accepted, with at most 4096 characters of value text.
        if (Kind is not (RegistryValueKind.String or RegistryValueKind.DWord) || (Value?.Length ?? 0) > 4096) throw new InvalidOperationException("Valor de respaldo no válido.");
        if (Kind == RegistryValueKind.DWord && Value is not null && !int.TryParse(Value, out _)) throw new InvalidOperationException("Valor numérico no válido.");
    }
}
