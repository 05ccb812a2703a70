/*
 * Keeps only the newest progress report, and a poller takes it atomically, clearing it so each
 * report is returned once.
 */
namespace BelraRex.Core;

public sealed class LatestProgress : IProgress<UpdateProgress>
{
    private UpdateProgress? latest;

    public void Report(UpdateProgress value) =>
        Interlocked.Exchange(ref latest, value);

    public UpdateProgress? Take() => Interlocked.Exchange(ref latest, null);
}
