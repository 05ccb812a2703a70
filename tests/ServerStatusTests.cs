using BelraRex.Core;
using BelraRex.Stubs;

namespace BelraRex.Tests;

public class ServerStatusTests
{
    private static Task<StandIn> Servers() =>
        StandIn.Start(["--urls=https://127.0.0.1:0"], new() { PatchFolder = Directory.CreateTempSubdirectory().FullName, ServerName = "Servidor de prueba" });

    [Fact]
    public async Task LatencyOfGamePortAndNoFiguresOnceItCloses()
    {
        var servers = await Servers();
        var port = servers.GamePort;
        var reached = await LatencyProbe.MeasureAsync("127.0.0.1", port, 2, CancellationToken.None);
        Assert.Equal((2, 0.0), (reached.Received, reached.LossPercent));
        Assert.InRange(reached.MedianMs!.Value, 0, 2000);

        await servers.DisposeAsync();
        var closed = await LatencyProbe.MeasureAsync("127.0.0.1", port, 2, CancellationToken.None);
        Assert.Equal((0, 100.0), (closed.Received, closed.LossPercent));
        // With nothing received, median, minimum, maximum and jitter are all null instead of zero.
        Assert.Equal([null, null, null, null], new[] { closed.MedianMs, closed.MinMs, closed.MaxMs, closed.JitterMs });
    }

    [Fact]
    public async Task StatusQueryReadsNameAfterChallengeAndNullOnceClosed()
    {
        var servers = await Servers();
        var port = servers.QueryPort;
        var status = await CounterStrikeQuery.Read("127.0.0.1", port, CancellationToken.None);
        Assert.Equal("Servidor de prueba", status?.Name);
        Assert.InRange(status!.Milliseconds, 0, 2000);

        await servers.DisposeAsync();
        Assert.Null(await CounterStrikeQuery.Read("127.0.0.1", port, CancellationToken.None));
    }
}
