/*
 * Checks derived display figures: the VIP status and expiry texts of a profile, packet loss from
 * sent and received counts, and the country code picked for an AWS region.
 */
using BelraRex.Account;
using BelraRex.Core;
using BelraRex.Performance;

namespace BelraRex.Tests;

public class StatusFiguresTests
{
    [Fact]
    public void ProfileShowsTierAndExpiry()
    {
        static AccountProfile Profile(int tier, long expires) => new("player", "player@example.com", tier, expires);
        Assert.Equal("VIP 3", Profile(3, 0).Status);
        Assert.Equal("Cuenta normal", Profile(4, 0).Status);
        // Without a tier the expiry reads as no active VIP even with a maximal expiry.
        Assert.Equal("Sin VIP activo", Profile(0, long.MaxValue).Expiry);
        Assert.Equal("VIP permanente", Profile(1, long.MaxValue).Expiry);
        // Noon UTC on 15 November 2023 is that date in any common time zone.
        Assert.Matches(@"^15.11.2023 \d\d:\d\d$", Profile(1, 1700049600).Expiry);
    }

    [Fact]
    public void LossIsFullWhenNothingWasSent()
    {
        // Nothing sent counts as full loss; 4 sent and 3 received is 25%.
        Assert.Equal(100, new LatencyResult(0, 0, null, null, null, null).LossPercent);
        Assert.Equal(25, new LatencyResult(4, 3, 10, 9, 12, 1).LossPercent);
    }

    [Fact]
    public void CountryMatchesExactCodesBeforePrefixes()
    {
        static string Country(string code) => new AwsRegion("", code, "").Country;
        Assert.Equal("fr", Country("eu-west-3"));
        Assert.Equal("au", Country("ap-southeast-2"));
        // ap-south-2 gets its own country even though ap-southeast codes share its start.
        Assert.Equal("in", Country("ap-south-2"));
        Assert.Equal("us", Country("us-gov-west-1"));
        Assert.Equal("us", Country("xx-none-1"));
        // Only US codes may fall back to "us", so every listed region outside it has its country.
        Assert.All(AwsRegion.All(), region => Assert.True(region.Country != "us" || region.Code.StartsWith("us-"), region.Code));
    }
}
