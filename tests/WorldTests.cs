/*
 * Checks the world-affecting moves: the knife volley, time skip distances and the time stop. Throw
 * presses Mouse1 and steps about one frame at a time, for at most 60 steps, until DioKnife objects
 * exist. Skip starts a fresh run and returns the log of a time skip made after the given lines.
 * Crit is set to 0 where damage is checked, so the totals are exact.
 */
using System;
using System.Linq;
using EyesOfHeavenDio;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

public class WorldTests
{
    static DioKnife[] Knives() => UnityEngine.Object.FindObjectsOfType<DioKnife>();

    // Presses Mouse1 and steps frame by frame until the volley leaves.
    static DioKnife[] Throw()
    {
        Game.Run("press Mouse1");
        for (int i = 0; i < 60 && Knives().Length == 0; i++) Game.Run("wait 0.0167");
        return Knives();
    }


    [Fact]
    public void KnifeVolleyLeavesAtFortyFivePercentHitsAndDespawns()
    {
        Game.Begin();
        Host.Player.baseCrit = 0f;
        // A volley is 15 knives, released between 45% and 50% of the move's duration at the
        // current attack speed.
        Assert.Equal(15, Throw().Length);
        Assert.InRange(Game.Weapon().state.fixedAge / DioPlugin.MoveDuration(.75f, Host.Player.attackSpeed), .45f, .5f);
        Game.Run("wait 1");
        Assert.Empty(Knives());
        // Each knife deals 1.8 × DIO's damage, taken from the enemy's 2000.
        Assert.Equal(2000f - 15 * 1.8f * Host.Player.damage, Host.Enemies[0].healthComponent.health, 2);
    }

    static string Skip(params string[] lines) { Game.Begin(); return Game.Logged(lines.Concat(new[] { "press LeftShift", "wait 1.2" }).ToArray()); }

    [Fact]
    public void TimeSkipStopsShortOfEnemyOrTerrainAndPunches()
    {
        string log = Skip("wait 1.5");
        float enemyZ = Host.Enemies[0].transform.position.z;
        Assert.Contains("Time skip punch hits=1", log);
        Assert.Contains("Time skip distance=", log);
        Assert.Equal(enemyZ - 1.2f - 2f, Host.Player.transform.position.z, 1); // 2 m short of where the 0.7 m sweep meets the 0.5 m hurtbox
        // Aimed along x with nothing in the way, the skip goes its full 80 m.
        Assert.Contains("Time skip distance=80", Skip("aim 1 0 0"));
        Assert.Equal(80f, Host.Player.transform.position.x, 1);
        Game.Begin();
        var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
        try
        {
            // A wall 1 m thick, centred at x = 20, stops DIO between 18 and 19.5.
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 10f, 10f);
            wall.transform.position = new Vector3(20f, 0f, 0f);
            Game.Logged("aim 1 0 0", "press LeftShift", "wait 1.2");
            Assert.InRange(Host.Player.transform.position.x, 18f, 19.5f);
        }
        finally { UnityEngine.Object.Destroy(wall); }
    }

    [Fact]
    public void TheWorldFreezesTheEnemyWhileDioActsThenResumes()
    {
        Game.Begin();
        Host.Player.baseCrit = 0f;
        var enemy = Host.Enemies[0];
        string log = Game.Logged("level 4", "press R", "wait 0.5");
        // The bass cue is logged after "Time stop started: 8s".
        Assert.True(log.IndexOf("Main time stop bass cue") > log.IndexOf("Time stop started: 8s"), log);
        // The enemy's state machines, motor and master AI are gathered, and all four of them are
        // disabled during the stop.
        var paused = enemy.GetComponents<MonoBehaviour>().Where(b => b is EntityStateMachine || b is CharacterMotor).Append(enemy.master.GetComponent<BaseAI>()).ToArray();
        Assert.Equal(4, paused.Count(b => !b.enabled));
        Vector3 held = enemy.transform.position;
        float age = enemy.GetComponent<EntityStateMachine>().state.fixedAge;
        Game.Run("aim 0 0 -1", "down W", "wait 1", "up W", "aim 0 0 1");
        var knives = Throw(); var thrown = knives.Select(k => k.transform.position).ToArray();
        Game.Run("wait 1");
        var hung = knives.Select(k => k.transform.position).ToArray();
        Game.Run("wait 0.5");
        Assert.True(Host.Player.transform.position.z < -3f);
        // Knives move between .1 and 3.01 m in the first second, then don't move at all in the
        // next half second.
        Assert.All(thrown.Zip(hung), p => Assert.InRange(Vector3.Distance(p.First, p.Second), .1f, 3.01f));
        Assert.Equal(hung, knives.Select(k => k.transform.position));
        Assert.Equal(held, enemy.transform.position);
        Assert.Equal(age, enemy.GetComponent<EntityStateMachine>().state.fixedAge);
        // No damage lands during the stop; the enemy stays at 2000.
        Assert.Equal(2000f, enemy.healthComponent.health);
        Assert.Equal("Scene Camera", UnityEngine.Object.FindObjectsOfType<DioScreenPulse>().Single().name);
        Assert.Contains(FrameRecord.Camera, l => l.StartsWith("Blit") && l.Contains("DioTimeOverlay") && l.Contains("_Stopped=1"));
        // After resuming, the paused parts run again, the enemy moves, and the hung knives' damage
        // lands then.
        Assert.Contains("Time resumed; restored", Game.Logged("wait 6"));
        Assert.All(paused, b => Assert.True(b.enabled));
        Assert.NotEqual(held, enemy.transform.position);
        Assert.Equal(2000f - 15 * 1.8f * Host.Player.damage, enemy.healthComponent.health, 2);
    }
}
