/*
 * Checks what plug-in loading leaves behind: the written BepInEx config file, default gamepad
 * chords, DIO's body content, and the combo's logged steps. Game.Begin boots the plug-in once, so
 * the config file and content checked here come from that single load.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using EyesOfHeavenDio;
using RoR2;
using Xunit;

public class PluginTests
{
    [Fact]
    public void LoadWritesEverySettingWithItsDescriptionAndMigratesOnce()
    {
        Game.Begin();
        string[] cfg = File.ReadAllLines(Path.Combine(Paths.ConfigPath, DioPlugin.Id + ".cfg"));
        // Counts setting lines of the form "Key = value"; each has its own "## " description line,
        // and two more such lines make 27.
        Assert.Equal(25, cfg.Count(l => l.Length > 0 && char.IsLetter(l[0]) && l.Contains(" = ")));
        Assert.Equal(25 + 2, cfg.Count(l => l.StartsWith("## ")));
        Assert.Contains("TriggerChordRevision = 1", cfg);
        // The six default move chords in order; the first, 2176, is R3+RT.
        Assert.Equal(new ushort[] { 2176, 1152, 320, 576, 640, 384 }, DioPlugin.GamepadMoves.Select(m => m.Value));
    }

    [Fact]
    public void ContentGivesDioHisStatsSkillsSkinsAndStates()
    {
        Game.Begin();
        CharacterBody body = Host.Player;
        Assert.Equal(140f, body.healthComponent.fullHealth);
        var skills = new[] { body.skillLocator.primary, body.skillLocator.secondary, body.skillLocator.utility, body.skillLocator.special };
        Assert.Equal(new[] { "DIO Combo", "Knife Volley", "Time Skip", "The World" }, skills.Select(s => s.skillDef.skillName));
        // The primary has no recharge, and the others take 4, 6 and 20 s.
        Assert.Equal(new[] { 0f, 4f, 6f, 20f }, skills.Select(s => s.skillDef.baseRechargeInterval));
        Assert.Equal(3, body.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins.Length);
    }

    [Fact]
    public void ComboChainsStrikesIntoTheEnemyAhead()
    {
        Game.Begin();
        var enemy = Host.Enemies[0];
        float before = enemy.healthComponent.health;
        // Three seconds of holding Mouse0 carries the combo to step 4, which both begins and makes
        // contact.
        string log = Game.Logged("down Mouse0", "wait 3", "up Mouse0");
        Assert.Contains("M1 begin step=4", log);
        Assert.Contains("M1 contact step=4", log);
        Assert.True(enemy.healthComponent.health < before);
        // A tap, let go before contact, still swings the whole punch.
        Game.Begin();
        // A single press still logs contact at step 1 and drops the enemy below its 2000 starting
        // health.
        Assert.Contains("M1 contact step=1", Game.Logged("press Mouse0", "wait 1.2"));
        Assert.True(Host.Enemies[0].healthComponent.health < 2000f);
    }
}
