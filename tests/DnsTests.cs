/*
 * Tests DnsBenchmark against a loopback UDP responder that echoes each query back as an answer,
 * with the reply optionally altered. Also checks the command script that DnsSettings.Script builds
 * for DHCP and for static IPv4 servers.
 */
using System.Net;
using System.Net.Sockets;
using BelraRex.Performance;

namespace BelraRex.Tests;

public class DnsTests
{
    /// <summary>Answers one query per edit, echoing it as a one-answer response reshaped by the edit.</summary>
    static async Task Respond(UdpClient server, params Action<byte[]>[] edits)
    {
        // Each edit answers exactly one query, in order, so the number of edits must match the
        // number of queries the test sends.
        foreach (var edit in edits)
        {
            var query = await server.ReceiveAsync();
            var reply = query.Buffer;
            // By the DNS header layout, the top bit of byte 2 marks a response and byte 7 is the
            // low byte of the answer count.
            reply[2] |= 0x80; reply[7] = 1;
            edit(reply);
            await server.SendAsync(reply, query.RemoteEndPoint);
        }
    }

    [Fact]
    public async Task QueryTimesOnlyAValidAnswer()
    {
        // Port 0 lets the system choose a free port, which the query is then sent to.
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
        // A good answer, then a wrong id, a truncated reply and an error code.
        var answers = Respond(server, _ => { }, r => r[0] ^= 0xff, r => r[2] |= 0x02, r => r[3] |= 0x02);
        var times = new List<double?>();
        // The queries are sent one after another, so the first gets the unchanged answer and the
        // rest get the altered ones in order.
        for (var i = 0; i < 4; i++) times.Add(await DnsBenchmark.Query(IPAddress.Loopback, port, "patch.example"));
        await answers;
        Assert.NotNull(times[0]);
        Assert.Equal(new double?[] { null, null, null }, times.Skip(1));
    }

    [Fact]
    public async Task MeasureAsksTheFirstAddressAndNeedsTwoAnswers()
    {
        // Measure always asks port 53, so the responder takes it on a spare loopback address.
        using var server = new UdpClient(new IPEndPoint(IPAddress.Parse("127.5.3.1"), 53));
        // Only the first address has a responder; the second lies in a range reserved for
        // documentation.
        var provider = new DnsProvider("Local", ["127.5.3.1", "192.0.2.1"]);
        var answers = Respond(server, _ => { }, _ => { }, _ => { });
        await DnsBenchmark.Measure(provider);
        await answers;
        // Three answered queries in one Measure call.
        Assert.Equal(3, provider.Replies);
        Assert.NotNull(provider.Milliseconds);

        // One good answer and two error codes leave one valid reply, which is below the two needed
        // for a time.
        answers = Respond(server, _ => { }, r => r[3] |= 0x02, r => r[3] |= 0x02);
        await DnsBenchmark.Measure(provider);
        await answers;
        Assert.Equal(1, provider.Replies);
        Assert.Null(provider.Milliseconds);
    }

    [Fact]
    public void ScriptHasDhcpAndStaticFormsForIpv4Only()
    {
        // An empty address list gives the DHCP form.
        Assert.Contains("set dnsservers name=7 source=dhcp;", DnsSettings.Script(7, []));
        var script = DnsSettings.Script(7, ["1.1.1.1", "1.0.0.1"]);
        Assert.Contains("set dnsservers name=7 source=static address=1.1.1.1 validate=no;", script);
        // Addresses after the first are added with index 2 onward.
        Assert.Contains("add dnsservers name=7 address=1.0.0.1 index=2 validate=no;", script);
        // Both an IPv6 address and text with a semicolon are refused.
        foreach (var bad in new[] { "2606:4700::1111", "1.1.1.1;calc" })
            Assert.Throws<ArgumentException>(() => DnsSettings.Script(7, [bad]));
        // Interface index 0 is refused.
        Assert.Throws<ArgumentException>(() => DnsSettings.Script(0, ["1.1.1.1"]));
    }
}
