/*
 * Checks gamepad chords: a chord starting the barrage, the panel switching between pad and key
 * labels, and the pure bitmask rules in GamepadChordRules and ExtraGamepad.Label. The masks follow
 * Label: 64 is L3, 128 is R3, 512 is RB, 1024 is LT, 2048 is RT and 4096 is A.
 */
using EyesOfHeavenDio;
using UnityEngine;
using Xunit;

public class PadTests
{
    [Fact]
    public void BarrageChordStartsTheBarrageAndNoCombo()
    {
        Game.Begin();
        // 2176 is 128 | 2048, R3+RT, the barrage's default chord.
        Game.Run("pad 2176", "wait 1");
        Assert.Equal("DioBarrage", Game.Weapon().state?.GetType().Name);
        Assert.Contains(FrameRecord.Gui, l => l.Contains("\"R3+RT  MUDA barrage\""));
        Game.Run("pad 0", "wait 0.3");
        Assert.Equal("Idle", Game.Weapon().state?.GetType().Name);
        Game.Run("wait 10");   // the panel names the keys again ten seconds after the pad was last used
        Assert.Contains(FrameRecord.Gui, l => l.Contains("\"V  MUDA barrage\""));
    }

    [Fact]
    public void ChordRulesAndLabels()
    {
        // Held accepts extra buttons beyond the chord (bit 1 here), but an empty chord is never
        // held.
        Assert.True(GamepadChordRules.Held(128 | 2048 | 1, 128 | 2048));
        Assert.False(GamepadChordRules.Held(0, 0));
        // Pressed counts only the frame the chord completes; with the chord already down before,
        // it's false.
        Assert.True(GamepadChordRules.Pressed(128 | 2048, 128, 128 | 2048));
        Assert.False(GamepadChordRules.Pressed(128 | 2048, 128 | 2048, 128 | 2048));
        // An extra button (R3) down along with L3+RB stops the press from counting, while the bare
        // chord counts.
        Assert.False(GamepadChordRules.Pressed(64 | 128 | 256, 0, 64 | 256));
        Assert.True(GamepadChordRules.Pressed(64 | 128, 0, 64 | 128));
        // R3 already down before, with RT alone as the chord, doesn't count as a press.
        Assert.False(GamepadChordRules.Pressed(128 | 2048, 128, 2048));
        Assert.Equal("R3+RT", ExtraGamepad.Label(128 | 2048));
        Assert.Equal("L3+RB", ExtraGamepad.Label(64 | 512));
        Assert.Equal("R3+LT", ExtraGamepad.Label(128 | 1024));
        Assert.Equal("L3+A", ExtraGamepad.Label(64 | 4096));
        Assert.Equal("Off", ExtraGamepad.Label(0));
        // Bits with no name come back as a hex string.
        Assert.Equal("0x8000", ExtraGamepad.Label(0x8000));
    }
}
