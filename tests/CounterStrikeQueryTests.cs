using System.Net;
using System.Net.Sockets;
using BelraRex.Core;

namespace BelraRex.Tests;

public class CounterStrikeQueryTests
{
    [Fact]
    public async Task SilentServerGivesNull()
    {
        // A bound socket that never answers: the query waits out its limit and gives null.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)silent.Client.LocalEndPoint!).Port;
        Assert.Null(await CounterStrikeQuery.Read("127.0.0.1", port, CancellationToken.None));
    }
}
