using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace BelraRex.Core;

public sealed record CounterStrikeStatus(string Name, double Milliseconds);

/// <summary>
/// Reads the server name with an A2S_INFO query over UDP. Milliseconds is the time of the request
/// that the info reply answered.
/// </summary>
public static class CounterStrikeQuery
{
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);
    private static readonly byte[] Request = [0xFF, 0xFF, 0xFF, 0xFF, .. Encoding.ASCII.GetBytes("TSource Engine Query\0")];

    /// <summary>
    /// Returns null when the server does not answer, or answers with something other than an info
    /// reply.
    /// </summary>
    public static async Task<CounterStrikeStatus?> Read(string host, int port, CancellationToken token)
    {
        using var udp = new UdpClient();
        try
        {
            udp.Connect(host, port);
            var watch = Stopwatch.StartNew();
            var reply = await Exchange(udp, Request, token);
            // A challenge reply ('A') asks for the same request again with its four challenge
            // bytes appended.
            if (reply is { Length: >= 9 } && reply[4] == 0x41)
            {
                watch.Restart();
                reply = await Exchange(udp, [.. Request, .. reply.AsSpan(5, 4)], token);
            }
            var elapsed = watch.Elapsed.TotalMilliseconds;
            if (reply is null || reply.Length < 6 || BitConverter.ToInt32(reply, 0) != -1) return null;
            // The Source reply ('I') has a protocol byte before the name; the older GoldSource
            // reply ('m') has the server address.
            var start = reply[4] switch { 0x49 => 6, 0x6D => Array.IndexOf(reply, (byte)0, 5) + 1, _ => 0 };
            var end = start > 0 ? Array.IndexOf(reply, (byte)0, start) : -1;
            return end < 0 ? null : new(Encoding.UTF8.GetString(reply, start, end - start), elapsed);
        }
        catch (SocketException)
        {
            return null;
        }
    }

    private static async Task<byte[]?> Exchange(UdpClient udp, byte[] request, CancellationToken token)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each wait gets its own two-second limit while still honouring the caller's token.
        limit.CancelAfter(ReplyTimeout);
        try
        {
            await udp.SendAsync(request, limit.Token);
            return (await udp.ReceiveAsync(limit.Token)).Buffer;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return null;
        }
    }
}
