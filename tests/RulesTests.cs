/*
 * Checks the pure rule helpers with fixed numbers, without booting a run: Stand range, contact
 * crossing, speeds, the attack clock and the guard's front arc.
 */
using EyesOfHeavenDio;
using LocalStandCombat;
using Xunit;

public class RulesTests
{
    [Fact]
    public void StandPrimaryRulesBoundRangeContactAndSpeeds()
    {
        // InRange takes a squared distance: 25 m is in and 25.1 m is out.
        Assert.True(StandPrimaryRules.InRange(25f * 25f));
        Assert.False(StandPrimaryRules.InRange(25.1f * 25.1f));
        // An advance from .35 to .45 crosses contact; one from .6 to .7 doesn't.
        Assert.True(StandPrimaryRules.CrossesContact(.35f, .45f, 1f, .4f, .6f));
        Assert.False(StandPrimaryRules.CrossesContact(.6f, .7f, 1f, .4f, .6f));
        Assert.Equal(24f, StandPrimaryRules.TravelSpeed(2f));
        // Low and high inputs give 3 and 34, the ends of the range these cases show.
        Assert.Equal(3f, StandPrimaryRules.TravelSpeed(.1f));
        Assert.Equal(34f, StandPrimaryRules.TravelSpeed(10f));
        Assert.Equal(2f, StandPrimaryRules.AnimationSpeed(4f), 4);
        var clock = new StandAttackClock();
        // The first Advance returns .275 without timing out; a second identical Advance sets
        // TimedOut.
        Assert.Equal(.275f, clock.Advance(1f, .5f, true, false), 4);
        Assert.False(clock.TimedOut);
        clock.Advance(1f, .5f, true, false);
        Assert.True(clock.TimedOut);
    }

    [Fact]
    public void GuardMathTakesTheFrontSixtyDegreesOnly()
    {
        // Straight ahead counts, and so does a point about 41° off the facing; 90°, behind, and a
        // zero facing vector don't.
        Assert.True(DioGuardMath.InFront(0f, 1f, 0f, 5f));
        Assert.True(DioGuardMath.InFront(0f, 1f, .86f, 1f));
        Assert.False(DioGuardMath.InFront(0f, 1f, 1f, 0f));
        Assert.False(DioGuardMath.InFront(0f, 1f, 0f, -1f));
        Assert.False(DioGuardMath.InFront(0f, 0f, 0f, 1f));
        Assert.Equal(.1f, DioGuardMath.DamageMultiplier);
    }
}
