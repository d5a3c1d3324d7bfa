/*
 * Checks the held MUDA barrage and the blood drain through their Weapon states, enemy health and
 * the move panel's cooldown cell. The barrage's cooldown starts at release, while blood drain's 12
 * s starts at the press. Whiffing, catching and the client path, where NetworkServer.active is
 * off, each end the drain state at a different time.
 */
using EyesOfHeavenDio;
using LocalStandCombat;
using UnityEngine;
using Xunit;

public class MovesTests
{
    [Fact]
    public void BarragePunchesWhileHeldAndCoolsDownFromRelease()
    {
        Game.Begin();
        var enemy = Host.Enemies[0].healthComponent;
        Game.Run("down V", "wait 1");
        float early = enemy.health;
        Assert.IsType<DioBarrage>(Game.Weapon().state);
        // While the barrage is held, the Stand stays within 2 m of the enemy's core.
        Assert.True(Vector3.Distance(StandPrimaryController.Of(Host.Player.gameObject).Position, enemy.body.corePosition) < 2f);
        Game.Run("wait 8");
        Assert.True(enemy.health < early - 500f);
        Game.Run("up V", "wait 0.5");
        float after = enemy.health;
        Assert.IsNotType<DioBarrage>(Game.Weapon().state);
        Assert.Contains("\"8s\"", Game.Cooldown("MUDA barrage"));
        // V pressed during the cooldown does nothing: the enemy's health doesn't change, and 1 s
        // is left after 7 of the 8.
        Game.Run("press V", "wait 7");
        Assert.Equal(after, enemy.health);
        Assert.Contains("\"1s\"", Game.Cooldown("MUDA barrage"));
    }

    [Fact]
    public void BloodDrainMissesNothingThenHoldsTheEnemyAheadSixTicksAndHealsDio()
    {
        Game.Begin();
        // Aimed backwards with nothing there, the drain state lasts past 1 s, ends by 1.15 s, and
        // the panel shows 11 s.
        Game.Run("aim 0 0 -1", "press B", "wait 1");
        Assert.IsType<DioBloodDrain>(Game.Weapon().state);
        Game.Run("wait 0.15");
        Assert.IsNotType<DioBloodDrain>(Game.Weapon().state);
        Assert.Contains("\"11s\"", Game.Cooldown("Blood drain"));
        Game.Run("wait 10.9");
        Assert.Contains("READY", Game.Cooldown("Blood drain"));
        var victim = Host.Spawn(0f, 2.5f);
        // DIO is hurt first so that the healing can be seen on his health.
        Game.Run("aim 0 0 1", "hurt 60", "press B", "wait 0.5");
        Assert.NotNull(victim.GetComponent<DioGrabHold>());
        Assert.True(Vector3.Distance(victim.corePosition, Host.Player.corePosition) < 2f);
        Game.Run("wait 1.5");
        // The victim started at 2000, and each of the six ticks takes off one DIO damage value.
        Assert.Equal(2000f - 6 * Host.Player.damage, victim.healthComponent.health);
        Assert.Equal(Host.Player.healthComponent.fullHealth, Host.Player.healthComponent.health);
        Assert.IsNotType<DioBloodDrain>(Game.Weapon().state);
        Assert.Contains("\"10s\"", Game.Cooldown("Blood drain"));
        // A client authority can't see the server's catch, so it holds the state for a catch's whole 1.8 s.
        Game.Begin();
        // Turning NetworkServer.active off makes the run act as a client, and the finally block
        // restores it for the other tests.
        UnityEngine.Networking.NetworkServer.active = false;
        try { Game.Run("press B", "wait 1.6"); Assert.IsType<DioBloodDrain>(Game.Weapon().state); Game.Run("wait 0.3"); }
        finally { UnityEngine.Networking.NetworkServer.active = true; }
        Assert.IsNotType<DioBloodDrain>(Game.Weapon().state);
    }
}
