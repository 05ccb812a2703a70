/*
 * Provides several independent performance helpers: graphics keys written into INI files with a
 * JSON record of original values for undo, the user's keyboard repeat settings, an HTTPS
 * throughput test, listing and trimming process working sets, an interval check for scheduled
 * trims, and a DNS/adapter summary. IniProfile's Apply and Restore share only the backup file:
 * Apply appends to it and Restore replays and deletes it. LiveSpeedTest runs the provider lookup,
 * then the download, then the upload in sequence, and reports each phase through one IProgress.
 */
namespace BelraRex.Performance;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;

/// <summary>Applies graphics profiles to the client's INI files and keeps a backup of the original values.</summary>
public sealed class IniProfile
{
    private readonly string directory; private readonly string backup;
    /// <summary>
    /// Sentinel returned by GetPrivateProfileString when a key is absent, so an absent key can be
    /// told apart from an empty value and stored as null.
    /// </summary>
    private const string MissingValue = "__SYRIREN_MISSING__";

    public IniProfile(string directory)
    {
        // Resolved once, so the backup path and every INI path stay fixed even if the process
        // working directory changes later.
        this.directory = Path.GetFullPath(directory);
        backup = Path.Combine(this.directory, "belrarex-profile-backup.json");
    }

    public void Apply(bool classic, string profile, bool shadows, bool effects, bool weather, bool fps, bool? environment=null, bool? vsync=null)
    {
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Primero instala el cliente.");
        // Loading any existing backup keeps the values recorded by the first Apply, so repeated
        // applies still restore what was there before any profile.
        var entries = File.Exists(backup)
            ? JsonSerializer.Deserialize<List<Original>>(File.ReadAllText(backup))!
            : [];
        void Set(string file, string section, string key, string value)
        {
            // Only the first write to a given file/section/key records its prior value, and later
            // writes in this or any later Apply leave that record alone.
            if(!entries.Any(e=>e.File==file&&e.Section==section&&e.Key==key))
            {
                // The backup is saved right after each new entry and before the write, so if a
                // later Set throws, every key already changed can still be restored.
                var data=new StringBuilder(1024); GetPrivateProfileString(section,key,MissingValue,data,(uint)data.Capacity,Path.Combine(directory,
                    file)); entries.Add(new(file,section,key,data.ToString()==MissingValue?null:data.ToString()));
                File.WriteAllText(backup,JsonSerializer.Serialize(entries));
            }
            // Each key is backed up before this write, so a failure here leaves a recorded but
            // unchanged key, which Restore rewrites with its own value.
            if(!WritePrivateProfileString(section,key,value,Path.Combine(directory,file))) throw new IOException("No se pudo guardar el perfil gráfico.");
        }
        // The weather key is written in both modes, before the classic branch returns.
        Set("config.ini","Weather","Enabled",weather?"1":"0");
        // Classic mode changes only crowd detail and boost keys and ignores shadows, effects, fps,
        // environment and vsync.
        if (classic)
        {
            // For example, "Calidad" gives Enabled=0 with 24 full-detail players, and
            // "Rendimiento" gives Enabled=1 with 12.
            Set("Performance.ini","CrowdDetail","Enabled",profile=="Calidad"?"0":"1");
            Set("Performance.ini","CrowdDetail","FullDetailPlayers",
                profile=="Rendimiento"?"12":"24");
            Set("boost.ini","Boost","AdaptiveFocus","1");
            Set("boost.ini","Boost","RaisePriorities","1");
            return;
        }
        Set("config.ini","Render","DisableBodyShadows",shadows?"0":"1");
        Set("config.ini","Render","DisableWingShadow",shadows?"0":"1");
        Set("config.ini","Render","DisableParticles",effects?"0":"1");
        // An explicit environment value wins; when it is null, boids stay enabled for every
        // profile except "Rendimiento".
        Set("config.ini","Render","DisableBoids",(environment ?? profile!="Rendimiento")?"0":"1");
        // VSync is written only when a value is given, so a null leaves the existing setting and
        // its backup entry untouched.
        if(vsync is { } enabled) Set("config.ini","Render","VSync",enabled?"1":"0");
        // -1 is written when the frame cap is off, 60 when it is on.
        Set("config.ini","Render","FpsCap",fps?"60":"-1");
        Set("config.ini","Render","Antialiasing",
            profile == "Calidad" ? "4" : profile=="Equilibrado" ? "2" : "0");
        Set("config.ini","Render","Anisotropy",profile=="Calidad"?"8":"2");
    }

    /// <summary>
    /// Restore writes back every recorded key and then deletes the backup, so a second call does
    /// nothing until Apply runs again.
    /// </summary>
    public void Restore()
    {
        if (!File.Exists(backup)) return;
        foreach (var entry in JsonSerializer.Deserialize<List<Original>>(File.ReadAllText(backup))!)
        {
            // Each entry is checked before it is written, so entries ahead of an invalid one are
            // already restored and the backup file is kept.
            if (entry.File is not ("config.ini" or "boost.ini" or "Performance.ini")) throw new InvalidDataException("Respaldo no válido.");
            // A null Value makes WritePrivateProfileString delete the key, which removes keys that
            // did not exist before Apply.
            if(!WritePrivateProfileString(entry.Section,entry.Key,entry.Value,Path.Combine(directory,
                entry.File))) throw new IOException("No se pudo restaurar el perfil.");
        }
        File.Delete(backup);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetPrivateProfileString(string section, string key, string fallback, StringBuilder value, uint size, string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WritePrivateProfileString(string section, string key, string value, string path);
    /// <summary>
    /// Value is null when the key was absent at backup time.
    /// </summary>
    private sealed record Original(string File, string Section, string Key, string? Value);
}

/// <summary>User-session keyboard repeat/delay policy.</summary>
public static class KeyboardRepeat
{
    const uint GetSpeed=0x000A;
    const uint GetDelay=0x0016;
    const uint SetSpeed=0x000B;
    const uint SetDelay=0x0017;
    const uint UpdateProfile=0x0001;
    const uint Broadcast=0x0002;
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    static extern bool Get(uint action,uint parameter,ref uint value,uint flags);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    static extern bool Set(uint action,uint value,nint parameter,uint flags);
    public static (uint Speed,uint Delay) Read()
    {
        // Speed and delay are read with two separate calls, and a failure in either throws with
        // the last Win32 error.
        uint speed=0,delay=0; if(!Get(GetSpeed,0,ref speed,0)||!Get(GetDelay,0,ref delay,0)) throw new Win32Exception(Marshal.GetLastWin32Error()); return(speed,delay);
    }
    public static void Apply(uint speed,uint delay)
    {
        // The limits match the system ranges: speed 0 to 31 and delay 0 to 3.
        if(speed>31||delay>3) throw new ArgumentException("Parámetros del teclado no válidos.");
        // UpdateProfile|Broadcast updates the user profile and broadcasts the change. If the speed is set
        // and then the delay fails, the speed stays changed.
        if(!Set(SetSpeed,speed,0,UpdateProfile|Broadcast)||!Set(SetDelay,delay,0,UpdateProfile|Broadcast)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}

/// <summary>Real download/upload measurement against Cloudflare's HTTPS endpoints.</summary>
public static class LiveSpeedTest
{
    public sealed record Update(string Phase, double Mbps=0, string? Connection=null);

    /// <summary>
    /// The provider lookup, download and upload share one HttpClient with a 45-second timeout per
    /// request. Cancelling the token aborts the whole run.
    /// </summary>
    public static async Task<(double Down,double Up)> Run(IProgress<Update> progress,CancellationToken token)
    {
        using var http=new HttpClient{Timeout=TimeSpan.FromSeconds(45)};
        progress.Report(new("Detectando proveedor…"));
        var identity=await Identity(http,token);
        progress.Report(new("Preparando descarga…",0,identity));
        var down=await Download(http,progress,token);
        var up=await Upload(http,progress,token);
        progress.Report(new("Completado",0,identity));
        return(down,up);
    }

    const int DownloadTarget = 10_000_000;

    // Provider from the observed public address, then the current
    // Cloudflare colocation; server selection is shown as automatic.
    static async Task<string>Identity(HttpClient http,CancellationToken outer)
    {
        string provider="Proveedor no disponible",ip="IP no disponible",node="Automático";
        // One linked source with an 8-second limit covers both lookups together, so a slow first
        // lookup leaves less time for the second.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(outer);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            using var doc=JsonDocument.Parse(await http.GetStringAsync(
                "https://ipwho.is/?fields=success,ip,connection",timeout.Token));
            var root=doc.RootElement;
            if(root.GetProperty("success").GetBoolean())
            {
                ip=root.GetProperty("ip").GetString()??ip;
                provider=root.GetProperty("connection").GetProperty("isp").GetString()??provider;
            }
        }
        catch(Exception ex) when(ex is HttpRequestException
            or JsonException or OperationCanceledException or KeyNotFoundException)
        {
            // Lookup failures keep the default labels, but a cancellation that came from the
            // caller is rethrown instead of being swallowed.
            outer.ThrowIfCancellationRequested();
        }
        try
        {
            var trace=await http.GetStringAsync(
                "https://speed.cloudflare.com/cdn-cgi/trace",timeout.Token);
            // The "colo=" prefix is five characters, so [5..] keeps only the location code; if
            // there is no such line, the default label stays.
            node=trace.Split('\n').FirstOrDefault(s=>s.StartsWith("colo="))?[5..].Trim()??node;
        }
        catch(Exception ex) when(ex is HttpRequestException or OperationCanceledException)
        {
            outer.ThrowIfCancellationRequested();
        }
        return $"{provider}\n{ip} · Servidor Cloudflare {node} · selección automática";
    }

    /// <summary>
    /// Repeats fixed 10,000,000-byte downloads until 6 seconds have passed or 190,000,000 bytes
    /// have arrived. For example, 40,000,000 bytes in 8 s gives 40 Mbps.
    /// </summary>
    static async Task<double> Download(HttpClient http,IProgress<Update> progress,CancellationToken token)
    {
        var watch=Stopwatch.StartNew();
        long total=0; double last=0;
        var buffer=new byte[64*1024];
        do
        {
            using var response=await http.GetAsync($"https://speed.cloudflare.com/__down?bytes={DownloadTarget}",
                HttpCompletionOption.ResponseHeadersRead,token);
            response.EnsureSuccessStatusCode();
            await using var stream=await response.Content.ReadAsStreamAsync(token);
            long received=0; int count;
            while((count=await stream.ReadAsync(buffer, token))>0)
            {
                received+=count;
                total+=count;
                // Guards against a server sending more than requested; received counts per
                // response, while total counts the whole run.
                if(received>DownloadTarget) throw new InvalidOperationException("La descarga supera el límite solicitado.");
                // Progress is sent at most once every 0.1 s to limit UI updates.
                if(watch.Elapsed.TotalSeconds-last<.1) continue;
                last=watch.Elapsed.TotalSeconds;
                progress.Report(new("Descarga",total*8/watch.Elapsed.TotalSeconds/1_000_000));
            }
            // A short body fails the test instead of skewing the rate.
            if(received!=DownloadTarget) throw new InvalidOperationException("Descarga incompleta.");
        } while(watch.Elapsed.TotalSeconds<6 && total<190_000_000);
        var mbps=total*8/watch.Elapsed.TotalSeconds/1_000_000;
        progress.Report(new("Descarga",mbps));
        return mbps;
    }

    /// <summary>
    /// Posts 2,000,000-byte bodies until 6 seconds have passed or 48,000,000 bytes are sent, so at
    /// most 24 posts are made.
    /// </summary>
    static async Task<double> Upload(HttpClient http,IProgress<Update> progress,CancellationToken token)
    {
        var watch=Stopwatch.StartNew();
        long total=0;
        do
        {
            long previous=total;
            using var body=new MeasuredUpload(2_000_000,bytes=>
            {
                // Adds the bytes completed in earlier posts to the bytes sent in the current one,
                // so the live rate covers the whole run.
                progress.Report(new("Subida",(previous + bytes) * 8 / watch.Elapsed.TotalSeconds / 1_000_000));
            });
            using var response=await http.PostAsync("https://speed.cloudflare.com/__up",body,token);
            response.EnsureSuccessStatusCode();
            // The full body size is counted only after a successful response.
            total+=2_000_000;
        } while(watch.Elapsed.TotalSeconds<6 && total<48_000_000);
        var mbps=total*8/watch.Elapsed.TotalSeconds/1_000_000;
        progress.Report(new("Subida",mbps));
        return mbps;
    }
}

/// <summary>
/// Streams size bytes from a zero-filled buffer in 64 KiB writes and calls report with the running
/// byte count.
/// </summary>
internal sealed class MeasuredUpload(int size,Action<long> report) : HttpContent
{
    protected override bool TryComputeLength(out long length)
    {
        // A known length lets HttpClient send a Content-Length header instead of chunking.
        length=size;
        return true;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        Write(stream,CancellationToken.None);

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context,CancellationToken token) =>
        Write(stream,token);

    async Task Write(Stream stream,CancellationToken token)
    {
        var buffer=new byte[64*1024];
        long sent=0;
        var watch=Stopwatch.StartNew();
        double last=0;
        while(sent<size)
        {
            int count=(int)Math.Min(buffer.Length,size-sent);
            await stream.WriteAsync(buffer.AsMemory(0,count),token);
            sent+=count;
            // Reports at most every 0.1 s, plus once at the end, so the last callback always
            // carries the full size.
            if(watch.Elapsed.TotalSeconds-last>=.1||sent==size)
            {
                last=watch.Elapsed.TotalSeconds;
                report(sent);
            }
        }
    }
}

/// <summary>Current-user memory information and optional process working-set trim.</summary>
public static class MemoryTools
{
    /// <summary>
    /// Grants only the query and quota rights that K32EmptyWorkingSet needs on the target process.
    /// </summary>
    const uint TrimProcessAccess=QueryLimitedInformation|SetQuota;
    const uint QueryLimitedInformation=0x1000;
    const uint SetQuota=0x0100;

    /// <summary>
    /// Processes with these names are skipped by both listing and trimming, whatever their path.
    /// </summary>
    static readonly HashSet<string> ProtectedNames=new(StringComparer.OrdinalIgnoreCase)
    {"Main","Jugar","Launcher","System","Idle","csrss","winlogon","services","lsass","svchost","dwm",
     "MsMpEng","NisSrv","SecurityHealthService","smss","fontdrvhost","sihost"};

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length,Load;
        public ulong TotalPhysical,AvailablePhysical,TotalPageFile,
            AvailablePageFile,TotalVirtual,AvailableVirtual,AvailableExtended;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    public static (ulong Total,ulong Available,uint Load) Snapshot()
    {
        // GlobalMemoryStatusEx requires Length to be set to the structure size before the call.
        var status=new MemoryStatus{Length=(uint)Marshal.SizeOf<MemoryStatus>()};
        if(!GlobalMemoryStatusEx(ref status)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return (status.TotalPhysical,status.AvailablePhysical,status.Load);
    }

    /// <summary>
    /// Collects processes in the caller's session that are not protected and whose main module lies
    /// outside the Windows folder, sums their working sets by executable path, and returns the 25
    /// largest.
    /// </summary>
    public static IReadOnlyList<MemoryApplication> Applications()
    {
        using var current=Process.GetCurrentProcess();
        var rows=new List<(string Path,long Bytes)>();
        foreach(var process in Process.GetProcesses())
        using(process)
        {
            try
            {
                // Reading MainModule or the session of a process the caller cannot access throws,
                // and the catch below skips that process.
                if(process.SessionId != current.SessionId || ProtectedNames.Contains(process.ProcessName)) continue;
                var path=process.MainModule?.FileName;
                if(path is not null && !path.StartsWith(Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows),StringComparison.OrdinalIgnoreCase))
                    rows.Add((path,process.WorkingSet64));
            }
            catch(Exception ex) when(ex is Win32Exception or InvalidOperationException or
                NotSupportedException) { continue; }
        }
        // Several processes of one executable become one row. For example, three instances of 100
        // MB each appear as 300 MB.
        return rows.GroupBy(row=>row.Path,StringComparer.OrdinalIgnoreCase)
            .Select(group=>new MemoryApplication{Path=group.Key,Bytes=group.Sum(row=>row.Bytes)})
            .OrderByDescending(row=>row.Bytes).Take(25).ToList();
    }

    /// <summary>
    /// Applies the same session, name and Windows-folder filters as Applications, then trims only
    /// paths that are in selected and not in excluded. Returns how many processes were actually
    /// trimmed.
    /// </summary>
    public static int TrimSelected(IReadOnlySet<string> selected,IReadOnlySet<string> excluded)
    {
        using var current=Process.GetCurrentProcess();
        int count=0;
        foreach(var process in Process.GetProcesses())
        using(process)
        {
            try
            {
                if(process.SessionId != current.SessionId || ProtectedNames.Contains(process.ProcessName))
                    continue;
                var path=process.MainModule?.FileName;
                if(path is null || !selected.Contains(path) || excluded.Contains(path) ||
                    path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        StringComparison.OrdinalIgnoreCase)) continue;
                using var handle=OpenProcess(TrimProcessAccess,false,process.Id);
                // An invalid handle or a failed trim is not counted and does not throw.
                if(!handle.IsInvalid && K32EmptyWorkingSet(handle)) count++;
            }
            catch(Exception ex) when(ex is Win32Exception or InvalidOperationException or
                NotSupportedException) { continue; }
        }
        return count;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeProcessHandle OpenProcess(uint access,bool inherit,int id);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool K32EmptyWorkingSet(SafeProcessHandle process);
}

/// <summary>Guards scheduled working-set work to the configured interval.</summary>
public static class MemoryTrimPolicy
{
    /// <summary>
    /// The interval is clamped to 1 to 24 hours, so 0 acts as 1. A now earlier than previous
    /// returns false. For example, previous 10:00, now 10:59, hours 1 gives false.
    /// </summary>
    public static bool Due(DateTimeOffset previous,DateTimeOffset now,int hours)=>
        now>=previous && now-previous>=TimeSpan.FromHours(Math.Clamp(hours,1,24));
}

public sealed class MemoryApplication
{
    public string Path { get; init; } = "";
    public bool Selected { get; set; }
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    public long Bytes { get; init; }
    /// <summary>
    /// For example, 52,428,800 bytes shows as "50 MB".
    /// </summary>
    public string Usage => $"{Bytes/1024d/1024:N0} MB de working set";
}

/// <summary>Local DNS/adapter summary.</summary>
public static class NetworkDiagnostics
{
    /// <summary>
    /// Resolves the host and lists each adapter that is up and not loopback, with its DNS servers.
    /// A failed resolution throws before any adapter is read.
    /// </summary>
    public static async Task<string> Describe(string host)
    {
        var addresses=await Dns.GetHostAddressesAsync(host);
        var adapters=NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter=>adapter.OperationalStatus==OperationalStatus.Up &&
                adapter.NetworkInterfaceType!=NetworkInterfaceType.Loopback)
            .Select(adapter=>
            {
                var properties=adapter.GetIPProperties();
                var dns=string.Join(", ",properties.DnsAddresses.Select(address=>address.ToString()));
                return $"{adapter.Name} · {adapter.NetworkInterfaceType}\nDNS: {dns}";
            });
        return $"Servidor: {host}\nResolución DNS: {string.Join(", ",addresses.Select(address=>address.ToString()))}\n\n{string.Join("\n\n",adapters)}";
    }
}
