/*
 * Lists active IPv4 network adapters, measures how fast DNS resolvers answer a UDP query, and
 * switches an adapter's DNS servers with a saved way back. DnsBenchmark.Measure calls Query three
 * times; Query builds the packet with Question, sends it and checks the reply with ValidResponse.
 * The results are written into the mutable properties of DnsProvider. DnsSettings.Apply saves the
 * adapter's static servers to a per-adapter JSON file the first time only, then applies the
 * provider's servers. Restore replays that file and deletes it.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelraRex.Performance;

public sealed record DnsAdapter(Guid Id, string Name, int Index, string LocalAddress, string[] CurrentServers)
{
    public string Label => Name + " · " + LocalAddress;
    /// <summary>
    /// Keeps interfaces that are up, not loopback, have a GUID id, an IPv4 unicast address and IPv4
    /// properties. Index is the IPv4 interface index that Script later passes to netsh as name=.
    /// </summary>
    public static List<DnsAdapter> Active()
    {
        var result = new List<DnsAdapter>();
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (network.OperationalStatus != OperationalStatus.Up ||
                network.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                !Guid.TryParse(network.Id, out var id)) continue;
            var properties = network.GetIPProperties();
            var local = properties.UnicastAddresses.FirstOrDefault(value => value.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
            if (local is null) continue;
            var ipv4 = properties.GetIPv4Properties();
            if (ipv4 is null) continue;
            // CurrentServers holds only the IPv4 DNS addresses the OS reports for the adapter,
            // whatever their source.
            var dns = properties.DnsAddresses.Where(value => value.AddressFamily == AddressFamily.InterNetwork)
                .Select(value => value.ToString()).ToArray();
            result.Add(new DnsAdapter(id, network.Name, ipv4.Index, local.ToString(), dns));
        }
        return result;
    }
}

public static class DnsBenchmark
{
    private const string ProbeHost = "patch.server.example";
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(1800);
    /// <summary>
    /// Only the provider's first address is probed, on port 53, in three sequential samples. Sorted
    /// replies 12.0, 15.2, 30.5 give values[1] = 15.2, the median. Two replies [10, 20] give index
    /// 1, the higher one. With one or no reply, Milliseconds is null, but Replies still records the
    /// count.
    /// </summary>
    public static async Task Measure(DnsProvider provider, IPAddress? localAddress = null, CancellationToken cancellation = default)
    {
        var values = new List<double>();
        for (var sample = 0; sample < 3; sample++)
        {
            var value = await Query(IPAddress.Parse(provider.Addresses[0]), 53, ProbeHost, localAddress, cancellation);
            if (value is double result) values.Add(result);
        }
        values.Sort();
        provider.Replies = values.Count;
        provider.Milliseconds = values.Count >= 2 ? values[values.Count / 2] : null;
    }

    /// <summary>
    /// The 12-byte header carries the id big-endian, the recursion-desired flag in byte 2 and a
    /// question count of 1 in byte 5. The name follows as length-prefixed labels, then a zero
    /// terminator and type A, class IN.
    /// </summary>
    public static byte[] Question(string host, ushort id)
    {
        var packet = new List<byte>(80);
        var header = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(header, id);
        header[2] = 0x01; header[5] = 0x01;
        packet.AddRange(header);
        foreach (var label in host.Split('.'))
        {
            // An empty label, as in "a..b" or a trailing dot, throws, as does any character other
            // than an ASCII letter, digit or hyphen.
            if (label.Length is < 1 or > 63 || label.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
                throw new ArgumentException("Dominio DNS no válido.");
            packet.Add((byte)label.Length);
            packet.AddRange(Encoding.ASCII.GetBytes(label));
        }
        packet.AddRange([0, 0, 0x01, 0, 0x01]);
        if (packet.Count > 267) throw new ArgumentException("Dominio DNS demasiado largo.");
        return packet.ToArray();
    }

    /// <summary>
    /// A reply passes only when all of these hold: at least 12 bytes, a matching id, the response
    /// bit set, the truncation bit clear, a zero response code, one question and at least one
    /// answer.
    /// </summary>
    public static bool ValidResponse(ReadOnlySpan<byte> response, ushort id)
    {
        return response.Length >= 12 && BinaryPrimitives.ReadUInt16BigEndian(response) == id &&
            (response[2] & 0x80) != 0 && (response[2] & 0x02) == 0 && (response[3] & 0x0f) == 0 &&
            BinaryPrimitives.ReadUInt16BigEndian(response[4..]) == 1 && BinaryPrimitives.ReadUInt16BigEndian(response[6..]) > 0;
    }

    /// <summary>
    /// Returns elapsed milliseconds from just before the send to the receive, or null on a socket
    /// error, an invalid reply or the 1800 ms timeout. Cancellation by the caller's own token is
    /// rethrown. The first datagram decides: an invalid one is not followed by further waiting.
    /// </summary>
    public static async Task<double?> Query(IPAddress server, int port, string host, IPAddress? localAddress = null, CancellationToken cancellation = default)
    {
        var id = (ushort)RandomNumberGenerator.GetInt32(65536);
        var packet = Question(host, id);
        // Binding to localAddress on an ephemeral port sends the query out through the chosen
        // adapter.
        using var client = new UdpClient(new IPEndPoint(localAddress ?? IPAddress.Any, 0));
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(Timeout);
        try
        {
            // Connecting the UDP socket makes receives accept datagrams only from this server.
            client.Connect(server, port);
            var watch = Stopwatch.StartNew();
            await client.SendAsync(packet, limit.Token);
            var response = await client.ReceiveAsync(limit.Token);
            return ValidResponse(response.Buffer, id) ? watch.Elapsed.TotalMilliseconds : null;
        }
        catch (SocketException) { return null; }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return null; }
    }
}

public sealed record DnsProvider(string Name, string[] Addresses)
{
    public string AddressLabel => string.Join(" / ", Addresses);
    public double? Milliseconds { get; set; }
    public int Replies { get; set; }
    public bool Fastest { get; set; }
    /// <summary>
    /// The "/3" matches the three samples taken by Measure.
    /// </summary>
    public string Result => Milliseconds is double value ? $"{value:0.0} ms · {Replies}/3 respuestas" : "Sin respuesta válida";
    public static List<DnsProvider> PublicResolvers() => [
        new("Cloudflare", ["1.1.1.1", "1.0.0.1"]), new("Google", ["8.8.8.8", "8.8.4.4"]),
        new("Quad9", ["9.9.9.9", "149.112.112.112"]), new("OpenDNS", ["208.67.222.222", "208.67.220.220"]),
        new("Control D · sin filtro", ["76.76.2.0", "76.76.10.0"]),
        new("AdGuard · filtra anuncios", ["94.140.14.14", "94.140.15.15"]), new("Comodo Secure", ["8.26.56.26", "8.20.247.20"])];
}

public static class DnsSettings
{
    private static string BackupPath(Guid id) => Path.Combine(BoostPreferences.DirectoryPath, "dns-" + id.ToString("N") + ".json");
    public static string Script(int index, IReadOnlyList<string> servers)
    {
        if (index < 1 || servers.Count > 8 || servers.Any(value => !IPAddress.TryParse(value, out var address) || address.AddressFamily != AddressFamily.InterNetwork))
            throw new ArgumentException("Configuración DNS IPv4 no válida.");
        var command = @"& ($env:SystemRoot+'\System32\netsh.exe') interface ipv4 ";
        if (servers.Count == 0) return command + $"set dnsservers name={index} source=dhcp; if($LASTEXITCODE -ne 0){{throw 'DNS'}}; Clear-DnsClientCache";
        var steps = new List<string> { command + $"set dnsservers name={index} source=static address={servers[0]} validate=no; if($LASTEXITCODE -ne 0){{throw 'DNS'}}" };
        for (var i = 1; i < servers.Count; i++)
            steps.Add(command + $"add dnsservers name={index} address={servers[i]} index={i + 1} validate=no; if($LASTEXITCODE -ne 0){{throw 'DNS'}}");
        steps.Add("Clear-DnsClientCache");
        return string.Join(";", steps);
    }
    private sealed record Backup(Guid Adapter, string[] StaticServers);
    /// <summary>
    /// Looks the adapter up again to get its current index and throws if it is gone. While a backup
    /// file exists, later calls reuse it, so Restore returns to the configuration from before the
    /// first change.
    /// </summary>
    public static async Task Apply(DnsAdapter adapter, DnsProvider provider)
    {
        var active = DnsAdapter.Active().SingleOrDefault(value => value.Id == adapter.Id)
            ?? throw new IOException("El adaptador ya no está activo.");
        Directory.CreateDirectory(BoostPreferences.DirectoryPath);
        var file = BackupPath(adapter.Id);
        if (!File.Exists(file))
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + adapter.Id.ToString("B"));
            // A missing NameServer value yields an empty list, which Script maps to DHCP on
            // restore.
            var servers = (key?.GetValue("NameServer") as string ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Validates the registry values before they are saved: bad entries throw here, so no
            // backup file is written.
            _ = Script(active.Index, servers);
            File.WriteAllText(file, JsonSerializer.Serialize(new Backup(adapter.Id, servers)));
        }
        var backup = JsonSerializer.Deserialize<Backup>(File.ReadAllText(file)) ?? throw new IOException("Respaldo DNS inválido.");
        if (backup.Adapter != adapter.Id) throw new IOException("El respaldo pertenece a otro adaptador.");
        // The provider script is passed together with a script rebuilt from the backup.
        await WindowsCommand.ApplyAsAdministrator(Script(active.Index, provider.Addresses), Script(active.Index, backup.StaticServers));
    }

    /// <summary>
    /// The file is deleted only after the command completes without throwing, so a failed restore
    /// keeps the backup.
    /// </summary>
    public static async Task Restore(DnsAdapter adapter)
    {
        var file = BackupPath(adapter.Id);
        if (!File.Exists(file)) throw new IOException("Este adaptador no tiene cambios DNS guardados por SYRIREN PROJECT.");
        var backup = JsonSerializer.Deserialize<Backup>(File.ReadAllText(file)) ?? throw new IOException("Respaldo DNS inválido.");
        if (backup.Adapter != adapter.Id) throw new IOException("Respaldo DNS no válido.");
        var active = DnsAdapter.Active().SingleOrDefault(value => value.Id == adapter.Id)
            ?? throw new IOException("El adaptador ya no está activo.");
        await WindowsCommand.ApplyAsAdministrator(Script(active.Index, backup.StaticServers), "");
        File.Delete(file);
    }
}
