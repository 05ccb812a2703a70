/*
 * Runs a real ping against loopback and checks the Spanish stability report that
 * StabilityTest.Describe builds from a session's probe results, grouped by target and protocol.
 */
using BelraRex.Performance;

namespace BelraRex.Tests;

public class NetworkToolsTests
{
    [Fact]
    public async Task PingAnswersOnLoopback() =>
        Assert.NotNull(await NetworkTests.Ping("127.0.0.1", CancellationToken.None));

    [Fact]
    public void DescribeCountsFailuresRunsAndVariation()
    {
        var start = DateTimeOffset.UnixEpoch;
        // Null marks a probe with no answer; the expected 7.5 ms equals the mean of the gaps
        // between successive answers, 10 and 5.
        double?[] icmp = [20, null, null, 30, null, 25];
        var probes = icmp.Select(ms => new StabilityTest.Probe(start, "8.8.8.8", "ICMP", ms))
            .Append(new(start, "mu:44405", "TCP", null)).ToList();
        var text = StabilityTest.Describe(new(start, start.AddSeconds(30), probes));
        Assert.StartsWith("Duración: 30 / 30 segundos", text);
        Assert.Contains("8.8.8.8 · ICMP\nRespuestas 3/6 · Fallos 3 (50.0%)\nMáximo de fallos consecutivos: 2", text);
        Assert.Contains("Latencia mín./prom./máx.: 20.0 / 25.0 / 30.0 ms\nVariación entre muestras: 7.5 ms", text);
        Assert.Contains("mu:44405 · TCP\nRespuestas 0/1 · Fallos 1 (100.0%)", text);
        // The TCP target never answered, so only the ICMP one has a latency line.
        Assert.Equal(2, text.Split("Latencia").Length);
    }
}
