/*
 * Checks DIO's stand jump and stand block end to end: keys are fed through Game.Run, and height,
 * the Weapon state, the move panel row and the health lost to a hit are read back. Hit deals a
 * fixed 100 damage, so the value it returns is the share that got through the guard.
 */
using System.Linq;
using EyesOfHeavenDio;
using RoR2;
using Xunit;

public class JumpGuardTests
{
    static float Y => Host.Player.transform.position.y;
    /// <summary>
    /// Joins the GUI record line holding the name with the line after it, so a check can find a
    /// status label next to the move's name.
    /// </summary>
    static string Row(string name) => string.Join(" ", UnityEngine.FrameRecord.Gui.SkipWhile(l => !l.Contains(name)).Take(2));
    static float Hit(CharacterBody from, DamageType type = DamageType.Generic)
    {
        float before = Host.Player.healthComponent.health;
        Host.Player.healthComponent.TakeDamage(new DamageInfo { attacker = from.gameObject, damage = 100f, position = from.corePosition, damageType = type });
        return before - Host.Player.healthComponent.health;
    }

    [Fact]
    public void StandJumpLaunchesHoversWhileJumpIsHeldAndCoolsDown()
    {
        Game.Begin();
        // C pressed while airborne after a normal jump leaves ReadyAt at 0, so no cooldown is
        // started.
        Game.Run("press Space", "wait 0.2", "press C", "wait 1.5");
        Assert.Equal(0f, Host.Player.GetComponent<DioStandJump>().ReadyAt);
        Game.Run("press C", "wait 0.3");
        Assert.True(Y > 5f);
        // Space held after the launch keeps the height steady (to one decimal), and C has nothing
        // to fire while the panel still counts down.
        Game.Run("wait 0.5", "down Space", "wait 0.5");
        float held = Y;
        Game.Run("press C", "wait 1.5");
        Assert.Equal(held, Y, 1);
        Assert.Contains("6s", Row("Stand jump"));
        // Once Space is released DIO falls back to y ≈ 1, and C during the cooldown doesn't launch
        // him.
        Game.Run("up Space", "wait 1.5", "press C", "wait 0.3");
        Assert.Equal(1f, Y, 1);
        Game.Run("wait 6");
        Assert.Contains("READY", Row("Stand jump"));
    }

    [Fact]
    public void StandBlockCutsFrontalHitsWhileHeld()
    {
        Game.Begin();
        Game.Run("level 20", "down F", "wait 0.3");
        Assert.Equal("DioStandBlock", Game.Weapon().state.GetType().Name);
        Assert.Contains("GUARD", Row("Stand block"));
        // A frontal hit while guarding lets 10 of 100 through, matching
        // DioGuardMath.DamageMultiplier of 0.1.
        Assert.Equal(10f, Hit(Host.Enemies[0]), 2);
        Game.Run("up F", "wait 0.3");
        Assert.Equal("Idle", Game.Weapon().state.GetType().Name);
        Assert.Contains("HOLD", Row("Stand block"));
        Assert.Equal(100f, Hit(Host.Enemies[0]), 2);
    }

    [Fact]
    public void GuardLetsRearDamageOverTimeAndUnblockableHitsPass()
    {
        Game.Begin();
        // The second spawned enemy stands behind DIO, so its hits come from the rear.
        Game.Run("level 20", "down F", "spawn 0 -3", "wait 0.3");
        Assert.Equal(100f, Hit(Host.Enemies[1]), 2);
        Assert.Equal(100f, Hit(Host.Enemies[0], DamageType.DoT), 2);
        Assert.Equal(100f, Hit(Host.Enemies[0], DamageType.BypassBlock), 2);
        // A plain frontal hit still gets cut to 10 afterwards, so the guard held through the three
        // hits that passed.
        Assert.Equal(10f, Hit(Host.Enemies[0]), 2);
        Game.Run("up F");
    }
}
