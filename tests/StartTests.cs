/*
 * Checks the move panel's rows, icons and blood-drain countdown, and that each alternate skin's
 * group and world roots are used in the run and on the select screen.
 */
using System.Linq;
using EyesOfHeavenDio;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void MovePanelCountsTheCooldownDownToReady()
    {
        Game.Begin();
        Game.Run("press B", "wait 0.5");
        string[] rows = { "V  MUDA barrage", "B  Blood drain", "C  Stand jump", "G  Ultimate: Road Roller", "X  EX knives", "F  Stand block" };
        Assert.All(rows, row => Assert.Contains(FrameRecord.Gui, l => l.Contains("\"" + row + "\"")));
        // Six GUI records begin with "Texture [23 ", one per panel row.
        Assert.Equal(6, FrameRecord.Gui.Count(l => l.StartsWith("Texture [23 ")));
        // Blood drain shows 12 s just after the press, 6 s after six more seconds, then READY.
        Assert.Contains("\"12s\"", Game.Cooldown("B  Blood drain"));
        Game.Run("wait 6");
        Assert.Contains("\"6s\"", Game.Cooldown("B  Blood drain"));
        Game.Run("wait 6");
        Assert.Contains("\"READY\"", Game.Cooldown("B  Blood drain"));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void SkinsShowTheirGroupAndTheirOwnWorldInRunAndSelect(int skin)
    {
        Game.Begin(skin);
        var visuals = Host.Player.modelLocator.modelTransform.GetComponent<DioSkinVisuals>();
        var driver = Host.Player.GetComponent<DioVisualDriver>();
        // Only the chosen skin's group is active; the default group 0 stays off.
        Assert.Equal(new[] { false, skin == 1, skin == 2 }, visuals.groups.Select(g => g.activeSelf));
        Assert.Same(visuals.dios[skin], driver.dioRoot);
        Assert.Same(visuals.worlds[skin], driver.worldRoot);
        // The driver's world root sits under the player's own body.
        Assert.Same(Host.Player, driver.worldRoot.GetComponentInParent<RoR2.CharacterBody>());
        Game.Run("select", "wait 1");
        var shown = Host.Display.GetComponent<DioSkinVisuals>();
        // On the select screen the display model shows the same group, with its world raised above
        // .2.
        Assert.True(shown.groups[skin].activeSelf && shown.worlds[skin].transform.localPosition.y > .2f);
    }
}
