/*
 * The XpMultiplier test preference multiplies the XP picked up, and says so once a run.
 */
using LanneTra.OverExtend;
using Xunit;

namespace OverExtend.Tests;

/// <summary>
/// Shares the "Game" collection and its fixture with the other game test classes.
/// </summary>
[Collection("Game")]
public sealed class XpTests(GameFixture game)
{
    [Fact]
    public void XpPickedUpIsMultipliedAndLoggedOnceARun()
    {
        game.NewRun();
        // With the default multiplier, 10 XP picked up adds exactly 10.
        game.World.GainXp(10);
        Assert.Equal(10, game.World.Stats!.Xp);
        OverExtendMod.XpMultiplier.Value = 3;
        try
        {
            // With the multiplier at 3, two pickups of 10 add 60, for 70 in all, and the log line
            // appears once. A new run logs it again, and finally the multiplier is set back to 1.
            string log = GameFixture.Capture(() => { game.World.GainXp(10); game.World.GainXp(10); });
            Assert.Equal(70, game.World.Stats.Xp);
            Assert.Single(log.Split('\n'), l => l.Contains("XP ramassée multipliée par 3"));
            game.NewRun();
            Assert.Contains("multipliée par 3", GameFixture.Capture(() => game.World.GainXp(10)));
        }
        finally { OverExtendMod.XpMultiplier.Value = 1; }
    }
}
