/*
 * Drives the game through scripted key presses, aiming and waits, then checks the weapon state,
 * positions, health and cooldown text it leaves. The first test covers EX knives: it rushes the
 * first enemy, deals thirty hits and goes on a long cooldown, but turned away it only takes a
 * short cooldown. The second test covers Road Roller: a leap the player can steer, a slam, then
 * punches and an explosion, all while the player is hidden and their health holds. It also checks
 * that the punch pose copes with a missing arm bone. The third test checks DioPoseBlend halfway
 * through its time.
 */
using EyesOfHeavenDio;
using RoR2;
using UnityEngine;
using Xunit;

public class ExRollerTests
{
    [Fact]
    public void ExKnivesRushTheEnemyAheadWithThirtyKnivesAndBackOffWithoutOne()
    {
        Game.Begin();
        var enemy = Host.Enemies[0].healthComponent;
        Game.Run("press X", "wait 1");
        Assert.IsType<DioExKnives>(Game.Weapon().state);
        // After one second of the move the player must stand within 6 units of the enemy, so the
        // rush has closed the gap.
        Assert.True(Vector3.Distance(Host.Player.transform.position, enemy.body.transform.position) < 6f);
        Game.Run("press G", "press V", "press B", "wait 4");
        Assert.IsNotType<DioExKnives>(Game.Weapon().state);
        // This is measured from 2000, the health the test takes the enemy to start at. Thirty
        // knives at 1.8 times the player's damage must have landed, with one point of slack.
        Assert.True(2000f - enemy.health >= 30 * 1.8f * Host.Player.damage - 1f);
        Assert.Contains("\"35s\"", Game.Cooldown("EX knives"));
        Assert.All(new[] { "Road Roller", "MUDA barrage", "Blood drain" }, m => Assert.Contains("READY", Game.Cooldown(m)));
        Game.Begin();
        // Aimed the other way, X shows only a 3 s cooldown. Pressed again 2.7 s after the first
        // press, nothing starts. At 3.3 s it does.
        Game.Run("aim 0 0 -1", "press X", "wait 0.1");
        Assert.Contains("\"3s\"", Game.Cooldown("EX knives"));
        Game.Run("aim 0 0 1", "wait 2.5", "press X", "wait 0.1");
        Assert.IsNotType<DioExKnives>(Game.Weapon().state);
        Game.Run("wait 0.5", "press X", "wait 0.1");
        Assert.IsType<DioExKnives>(Game.Weapon().state);
    }

    [Fact]
    public void RoadRollerLeapsSteersSlamsPunchesAndExplodesUnhurt()
    {
        Game.Begin();
        var enemy = Host.Enemies[0].healthComponent;
        var model = Host.Player.modelLocator.modelTransform.GetComponent<CharacterModel>();
        string log = Game.Logged("press G", "wait 0.5");
        Assert.Contains("Road Roller host protection enabled", log);
        Assert.True(model.invisibilityCount > 0 && Host.Player.transform.position.y > 5f);
        Assert.Contains("\"45s\"", Game.Cooldown("Road Roller"));
        Game.Run("down W", "wait 1", "up W");
        Assert.True(Host.Player.transform.position.z > 15f);
        // The 50 damage dealt during the move must not show once the slam lands, since health
        // still reads 140.
        Host.Hurt(50f);
        Game.Run("wait 4.5");
        Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<DioGroundBreak>());
        Assert.Equal(140f, Host.Player.healthComponent.health);
        float slammed = enemy.health;
        Assert.True(slammed < 2000f);
        log = Game.Logged("wait 13");
        // The thirteen seconds after the slam must take off more than 40 × 0.8 plus 35 times the
        // player's damage.
        Assert.True(enemy.health < slammed - 40 * .8f * Host.Player.damage - 35 * Host.Player.damage);
        Assert.Contains("Road Roller host protection released.", log);
        Assert.IsNotType<DioRoadRoller>(Game.Weapon().state);
        Assert.Equal(0, model.invisibilityCount);
        // A rig without a left upper arm lies down and punches without it.
        Transform Bone(string name, Transform parent) { var t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = Vector3.up * .3f; return t; }
        Transform rig = new GameObject("Rig").transform, pelvis = Bone("pelvis", rig), spine = Bone("spine", pelvis), upper = Bone("r upperarm", spine), lower = Bone("r forearm", upper);
        DioPoseSolver.RollerPunch(rig, pelvis, spine, new Transform[2], new Transform[2], new Transform[2], new[] { null, upper }, new[] { Bone("l forearm", spine), lower }, new[] { Bone("l hand", spine), Bone("r hand", lower) }, Vector3.zero, Vector3.right, Vector3.forward, 1f, null);
        UnityEngine.Object.Destroy(rig.gameObject);
    }

    [Fact]
    public void PoseBlendStandsHalfwayAtHalfItsSeconds()
    {
        Game.Begin();
        var root = new GameObject("Rig");
        var bone = new GameObject("Bone").transform;
        bone.SetParent(root.transform, false);
        bone.localPosition = Vector3.zero;
        var blend = new DioPoseBlend(root);
        blend.Begin(1f);
        Game.Run("wait 0.5");
        // The pose changes after the blend began and half its one second passed. Apply then leaves
        // it midway from the snapshot: y 2 becomes 1, and a 90° turn becomes 45°.
        bone.localPosition = new Vector3(0f, 2f, 0f);
        bone.localRotation = Quaternion.Euler(0f, 90f, 0f);
        blend.Apply();
        Assert.Equal(1f, bone.localPosition.y, 1);
        Assert.Equal(45f, Quaternion.Angle(Quaternion.identity, bone.localRotation), 0);
        UnityEngine.Object.Destroy(root);
    }
}
