/*
 * Checks which applications and limits TrafficLimiter.CreateScript refuses, how
 * WindowsCommand.Quote escapes single quotes, and how policy names are derived and accepted by
 * RemoveScript.
 */
using BelraRex.Performance;

namespace BelraRex.Tests;

public class TrafficLimiterTests
{
    static string Refusal(string path, decimal mbps) =>
        Assert.Throws<ArgumentException>(() => TrafficLimiter.CreateScript(path, mbps)).Message;

    [Fact]
    public void CreateScriptEnforcesBoundsAndExclusions()
    {
        var app = Path.GetFullPath("chat.exe");
        // Refused: a relative path, a non-.exe file, and limits of 0.09 and 10000.1 Mbps.
        foreach (var (path, mbps) in new[] { ("chat.exe", 5m), (Path.GetFullPath("chat.bat"), 5m), (app, 0.09m), (app, 10000.1m) })
            Assert.Equal("Aplicación o límite inválido.", Refusal(path, mbps));
        // Names of the game and launcher are excluded whatever their case.
        foreach (var name in new[] { "MAIN.exe", "Jugar.exe", "launcher.EXE" })
            Assert.Equal("MU y el launcher quedan excluidos.", Refusal(Path.GetFullPath(name), 5));
        var system = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe"));
        Assert.Equal("Los procesos de Windows quedan excluidos.", Refusal(system, 5));
    }

    [Fact]
    public void QuoteDoublesEveryQuoteThatEndsAPowerShellString() =>
        Assert.Equal("'C:\\O''Brien \u2018\u2018x\u2019\u2019 \u201A\u201Ay\u201B\u201B.exe'", WindowsCommand.Quote("C:\\O'Brien \u2018x\u2019 \u201Ay\u201B.exe"));

    [Fact]
    public void PolicyNameIsOneForTwoSpellingsAndRemoveScriptTakesOnlyThatForm()
    {
        var name = TrafficLimiter.PolicyName("/opt/Apps/Chat.exe");
        // Case and a .. segment do not change the name, so both spellings share one policy.
        Assert.Equal(name, TrafficLimiter.PolicyName("/opt/apps/tools/../CHAT.EXE"));
        Assert.NotEqual(name, TrafficLimiter.PolicyName("/opt/apps/other.exe"));
        Assert.Contains($"Remove-NetQosPolicy -Name '{name}'", TrafficLimiter.RemoveScript(name));
        foreach (var bad in new[] { name.ToLowerInvariant(), name + "';Stop-Computer;'" })
            Assert.Throws<ArgumentException>(() => TrafficLimiter.RemoveScript(bad));
    }
}
