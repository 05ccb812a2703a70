/*
 * Measures TCP connect latency to a host by opening a fresh connection for each sample and pausing
 * between samples. It then summarizes the successful samples as median, minimum, maximum and mean
 * jitter. Failed or timed-out attempts are dropped rather than counted as zero, and only
 * cancellation of the caller's token escapes as an exception.
 */
using System.Net.Sockets;

namespace BelraRex.Core;

public static class LatencyProbe
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(250);

    public static async Task<LatencyResult> MeasureAsync(
        string host,
        int port,
        int samples,
        CancellationToken token)
    {
        var values = new List<double>();
        for (var i = 0; i < samples; i++)
        {
            token.ThrowIfCancellationRequested();
            var value = await OnceAsync(host, port, token).ConfigureAwait(false);
            if (value is not null) values.Add(value.Value);
            // There is no pause after the last sample, so n samples take n-1 pauses.
            if (i < samples - 1) await Task.Delay(Pause, token).ConfigureAwait(false);
        }

        // Reached when samples is zero or negative or when every attempt failed; the statistics
        // are null while the requested count is still reported.
        if (values.Count == 0)
            return new LatencyResult(samples, 0, null, null, null, null);

        var ordered = values.OrderBy(static v => v).ToList();
        var middle = ordered.Count / 2;
        // With four values 10, 20, 30, 40, middle is 2 and the median is (20+30)/2 = 25.
        var median = ordered.Count % 2 == 1
            ? ordered[middle]
            : (ordered[middle - 1] + ordered[middle]) / 2;
        // Jitter is the mean absolute difference between consecutive successes in the order they
        // were measured, not sorted: 10, 14, 11 gives (4+3)/2 = 3.5.
        var jitter = values.Count > 1
            ? values.Zip(values.Skip(1), static (a, b) => Math.Abs(b - a)).Average()
            : 0;

        return new LatencyResult(
            samples,
            values.Count,
            median,
            ordered[0],
            ordered[^1],
            jitter)
        {
            Samples = values.ToArray()
        };
    }

    private static async Task<double?> OnceAsync(
        string host,
        int port,
        CancellationToken token)
    {
        using var client = new TcpClient();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source ends this attempt after ProbeTimeout while still honoring the caller's
        // token.
        limit.CancelAfter(ProbeTimeout);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(host, port, limit.Token).ConfigureAwait(false);
            return watch.Elapsed.TotalMilliseconds;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // The filter tells the per-attempt timeout apart from caller cancellation, which
            // propagates.
            return null;
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
