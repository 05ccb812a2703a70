/*
 * Measures network stability for 30 seconds by pinging two public DNS hosts over ICMP and
 * connecting once to the game server over TCP, starting all three probes together each round.
 * Results build up in one list, and each round sends a snapshot of that list to the progress
 * callback. Describe then groups the probes by target and protocol and summarises reply counts,
 * failure streaks, latency range and sample-to-sample variation.
 */
using System.Diagnostics;
using System.Text;

using BelraRex.Core;

namespace BelraRex.Performance;

/// <summary>
/// 30-second active network probe. It complements passive latency: the round runs together and a slow exterior host cannot serialize the round-trip.
/// </summary>
public static class StabilityTest {
  public sealed record Probe(DateTimeOffset Time,string Target,string Protocol,double? Milliseconds);
  public sealed record Report(DateTimeOffset Started,DateTimeOffset Finished,IReadOnlyList<Probe> Probes);

  public static async Task<Report> Run(string server,int port,IProgress<Report> progress,CancellationToken token) {
    var started=DateTimeOffset.Now;var watch=Stopwatch.StartNew();var probes=new List<Probe>();
    // The linked source fires after 30 seconds and cancels any probe or delay still in flight,
    // while the caller's token can still cancel the whole run.
    using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(30));
    try {
      while(watch.Elapsed<TimeSpan.FromSeconds(30)) {
        var round=watch.Elapsed;
        // All three probes start before any await, so a round lasts as long as its slowest probe
        // rather than the sum of all three.
        Task<Probe>[] checks={Internet("8.8.8.8",deadline.Token),Internet("1.1.1.1",deadline.Token),Game(server,port,deadline.Token)};
        probes.AddRange(await Task.WhenAll(checks));
        // ToArray passes a snapshot, so later rounds never change a report the consumer already
        // received.
        progress.Report(new(started,DateTimeOffset.Now,probes.ToArray()));
        // Start the next second after work already finished; overlapping waits would inflate the test duration.
        var delay=TimeSpan.FromSeconds(1)-(watch.Elapsed-round);
        // For example, a round that took 300 ms waits 700 ms; a round longer than one second
        // starts the next round immediately.
        if(delay>TimeSpan.Zero)await Task.Delay(delay,deadline.Token);
      }
    }catch(OperationCanceledException) when(!token.IsCancellationRequested) {}
    token.ThrowIfCancellationRequested();
    return new(started,DateTimeOffset.Now,probes.ToArray());
  }
  /// <summary>
  /// The timestamp is taken before the await, so each probe is stamped with its start time.
  /// </summary>
  private static async Task<Probe> Internet(string host,CancellationToken token) {var time=DateTimeOffset.Now;return new(time,host,"ICMP",await NetworkTests.Ping(host,token));}
  private static async Task<Probe> Game(string host,int port,CancellationToken token) {var time=DateTimeOffset.Now;var result=await LatencyProbe.MeasureAsync(host,port,1,token);return new(time,$"{host}:{port}","TCP",result.MedianMs);}

  public static string Describe(Report report) {
    var text=new StringBuilder($"Duración: {(report.Finished-report.Started).TotalSeconds:0} / 30 segundos\n");
    // GroupBy keeps the original order inside each group, so the streak count below walks each
    // target chronologically.
    foreach(var group in report.Probes.GroupBy(p=>(p.Target,p.Protocol))) {
      var values=group.Where(p=>p.Milliseconds!=null).Select(p=>p.Milliseconds!.Value).ToArray();
      var fails=group.Count()-values.Length;
      var current=0;
      var longest=0;
      // For example, the sequence null, null, 5, null gives current values 1, 2, 0, 1, so longest
      // is 2.
      foreach(var sample in group) {current=sample.Milliseconds==null?current+1:0;longest=Math.Max(longest,current);}
      text.AppendLine($"\n{group.Key.Target} · {group.Key.Protocol}\nRespuestas {values.Length}/{group.Count()} · Fallos {fails} ({100d*fails/group.Count():0.0}%)\nMáximo de fallos consecutivos: {longest}");
      // The variation is the mean absolute difference between consecutive successful samples: 10,
      // 14, 11 gives (4+3)/2 = 3.5; a single value prints 0.
      if(values.Length>0)text.AppendLine($"Latencia mín./prom./máx.: {values.Min():0.0} / {values.Average():0.0} / {values.Max():0.0} ms\nVariación entre muestras: {(values.Length>1?values.Zip(values.Skip(1),(a,b)=>Math.Abs(a-b)).Average():0):0.0} ms");
    }
    text.AppendLine("\nICMP sin respuesta puede ser filtrado. TCP mide conexión al puerto de MU; no certifica pérdida de paquetes ni una desconexión dentro del juego.");
    return text.ToString();
  }
}
