/*
 * Checks when MemoryTrimPolicy.Due reports a trim as due: at exactly the interval, still due after
 * an hour when the interval is 0, with 48 hours treated as 24, and never when now is earlier than
 * the last trim.
 */
using BelraRex.Performance;

namespace BelraRex.Tests;

public class MemoryTrimPolicyTests
{
    [Fact]
    public void DueWaitsTheClampedIntervalAndNeverAfterTheClockWentBack()
    {
        var last = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
        Assert.True(MemoryTrimPolicy.Due(last, last.AddHours(12), 12));
        Assert.False(MemoryTrimPolicy.Due(last, last.AddHours(12).AddSeconds(-1), 12));
        Assert.True(MemoryTrimPolicy.Due(last, last.AddHours(1), 0));
        Assert.False(MemoryTrimPolicy.Due(last, last.AddHours(24).AddSeconds(-1), 48));
        Assert.True(MemoryTrimPolicy.Due(last, last.AddHours(24), 48));
        Assert.False(MemoryTrimPolicy.Due(last, last.AddDays(-30), 1));
    }
}
