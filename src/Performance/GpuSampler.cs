/*
 * Reports GPU 3D load by summing the "Utilization Percentage" counters of every "engtype_3D"
 * instance of "GPU Engine", clamped to 0–100. The first Read creates and primes the counters and
 * returns null. Later reads return the sum. Any of the caught errors disposes the counters and
 * resets them, so the next Read starts over.
 */
using System.Diagnostics;

namespace BelraRex.Performance;

public sealed class GpuSampler : IDisposable
{
    private readonly List<PerformanceCounter> counters = [];
    private bool initialized;
    public double? Read()
    {
        try
        {
            if (!initialized)
            {
                initialized = true;
                foreach (var name in new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                    .Where(name => name.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase)))
                    counters.Add(new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true));
                foreach (var counter in counters) counter.NextValue();
                return null;
            }
            // Instances 80 and 50 sum to 130, which is clamped to 100. Instances appearing after
            // the first Read are not included until a reset.
            return counters.Count == 0 ? null : Math.Clamp(counters.Sum(counter => (double)counter.NextValue()), 0, 100);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            Dispose(); return null;
        }
    }
    public void Dispose()
    {
        foreach (var counter in counters) counter.Dispose();
        counters.Clear(); initialized = false;
    }
}
