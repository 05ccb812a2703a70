/*
 * Summarizes a latency probe. When nothing was sent, the loss is 100%, and 4 sent with 3 received
 * gives 25%.
 */
namespace BelraRex.Core;

public sealed record LatencyResult(int Sent, int Received, double? MedianMs, double? MinMs, double? MaxMs, double? JitterMs) {
    public double LossPercent => Sent == 0 ? 100 : 100.0 * (Sent - Received) / Sent;
    public IReadOnlyList<double> Samples { get; init; } = [];
}
