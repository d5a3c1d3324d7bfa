using System.IO;
using System.Linq;
using BepInEx;
using EyesOfHeavenDio;
using RoR2;
using Xunit;

public class JobTests
{
    [Fact]
    public void LoadWritesEverySettingToTheConfigFile()
    {
        Game.Begin();
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, DioPlugin.Id + ".cfg"));
        foreach (string key in new[] { "SmoothPoseTransitions", "VoiceVolume", "SfxVolume", "OtherPlayerVolume", "Enabled", "ControllerIndex", "Barrage", "StandBlock", "TriggerChordRevision", "EnglishSubtitles", "MoveSpeedMultiplier", "TimeSkipRange", "BarrageKey", "StandBlockKey", "MainTimeStopSfxFreezeSeconds", "MainTimeResumeTickSeconds", "SoundVolume" })
            Assert.Contains(key + " = ", cfg);
        Assert.Equal(1, DioPlugin.GamepadMoves.Length == 6 ? 1 : 0);
    }

    [Fact]
    public void ContentGivesDioHisStatsSkillsSkinsAndStates()
    {
        Game.Begin();
        CharacterBody body = Host.Player;
        Assert.Equal(140f, body.healthComponent.fullHealth);
        var skills = new[] { body.skillLocator.primary, body.skillLocator.secondary, body.skillLocator.utility, body.skillLocator.special };
        Assert.Equal(new[] { "DIO Combo", "Knife Volley", "Time Skip", "The World" }, skills.Select(s => s.skillDef.skillName));
        Assert.Equal(new[] { 0f, 4f, 6f, 20f }, skills.Select(s => s.skillDef.baseRechargeInterval));
        Assert.Equal(3, body.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins.Length);
    }

    [Fact]
    public void ComboStrikesTheEnemyAhead()
    {
        Game.Begin();
        var enemy = Host.Enemies[0];
        float before = enemy.healthComponent.health;
        Game.Run("down Mouse0", "wait 3", "up Mouse0");
        Assert.True(enemy.healthComponent.health < before);
    }
}
