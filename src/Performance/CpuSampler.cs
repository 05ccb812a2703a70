using System.Diagnostics;

namespace BelraRex.Performance;

public sealed class CpuSampler : IDisposable
{
    private PerformanceCounter? counter;
    public double? Read()
    {
        try
        {
            if (counter is null)
            {
                counter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                // Rate counters return zero on their first read, so the first call primes the
                // counter and returns null.
                counter.NextValue();
                return null;
            }
            return Math.Clamp(counter.NextValue(), 0, 100);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            // Dropping the counter resets the sampler so the next call tries to build it again.
            Dispose(); return null;
        }
    }
    public void Dispose()
    {
        counter?.Dispose();
        counter = null;
    }
}
