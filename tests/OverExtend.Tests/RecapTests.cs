/*
 * The recap: the level-up's button and window, the pause menu's recap card, the RecapStub test
 * preference; and the rules: stat lines, the window closing with the menu, the stub's sizes.
 */
using Il2CppI2.Loc;
using LanneTra.OverExtend;
using LanneTra.OverExtend.Models;
using LanneTra.OverExtend.Services;
using UnityEngine;
using Xunit;
using Mode = Il2CppContent.Scripts.Data_Management.Modifiers.Modifier.ModifierDisplayMode;
using StatType = Il2CppContent.Scripts.Data_Management.Stats.StatSo.StatType;

namespace OverExtend.Tests;

[Collection("Game")]
public sealed class RecapTests(GameFixture game)
{
    /// <summary>
    /// Finds the recap window by its object name under the UiBuilder canvas, or returns null when
    /// it does not exist.
    /// </summary>
    private static GameObject? Window() => LanneTra.UI.Services.UiBuilder.Canvas.transform.Find("LanneTra.OverExtend.Recap")?.gameObject;
    /// <summary>
    /// Searches inactive children too, so a hidden pause card is still found and its activeSelf can
    /// be checked.
    /// </summary>
    private GameObject? PauseCopy() => game.World.PauseMenu.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "LanneTra.OverExtend.PauseCard")?.gameObject;

    [Fact]
    public void TheRecapButtonWindowAndPauseCardShowTheCardsReceived()
    {
        game.NewRun();
        game.ActivateOverExtend();
        // The recap button appears only after at least one Over Extend card has been received.
        Assert.DoesNotContain("Récap Over Extend", GameFixture.Buttons());
        game.Choose("Lame");
        game.World.LevelUp();
        Assert.True(game.World.Click("Récap Over Extend"));
        // Frames lets Unity run frames so the UI changes take effect before the texts are read.
        GameFixture.Frames();
        // The window lists a title, the count of cards received, each tech, and its stat lines
        // with the formatted total.
        Assert.Equal(["Over Extend", "×1", "Lame", "Chances de critique <color=#7EE04F>+1%</color>", "Fermer"], GameFixture.Texts(Window()!));
        Assert.True(game.World.Click("Fermer"));
        GameFixture.Frames();
        Assert.False(Window()!.activeSelf);
        game.World.Choose(4);

        // In the pause menu, the recap card shows for Pause(3) and is hidden again by Pause(1) and
        // by resuming the game.
        game.World.Pause(3);
        GameFixture.Frames();
        Assert.Equal(["Lame ×1", "Chances de critique <color=#7EE04F>+1%</color>"], GameFixture.Texts(PauseCopy()!));
        game.World.Pause(1);
        GameFixture.Frames();
        Assert.False(PauseCopy()!.activeSelf);
        game.World.Pause(3);
        game.World.Resume();
        GameFixture.Frames();
        Assert.False(PauseCopy()!.activeSelf);
    }

    [Fact]
    public void StatLinesFollowTheLanguage()
    {
        var total = new TechTotal();
        // The totals hold a value and a display mode for each stat; the lines come out in the
        // order the stats were added, with labels in the current language.
        total.Stats[StatType.DMG] = (5, Mode.Percentage);
        total.Stats[StatType.CD] = (-0.1f, Mode.Seconds);
        LocalizationManager.CurrentLanguage = "French";
        Assert.Equal(["Dégâts <color=#7EE04F>+5%</color>", "Recharge <color=#7EE04F>-0,1s</color>"], RecapPanel.StatLines(total));
        LocalizationManager.CurrentLanguage = "English";
        Assert.Equal(["Damage <color=#7EE04F>+5%</color>", "Cooldown <color=#7EE04F>-0.1s</color>"], RecapPanel.StatLines(total));
        LocalizationManager.CurrentLanguage = "French";
    }

    [Fact]
    public void TheWindowClosesWhenTheLevelUpMenuHides()
    {
        game.NewRun();
        game.ActivateOverExtend();
        game.Choose("Toupie");
        game.World.LevelUp();
        game.World.Click("Récap Over Extend");
        GameFixture.Frames();
        Assert.True(Window()!.activeSelf);
        // Destroying the window does not break the recap: after some frames it is found again,
        // still holding Toupie.
        UnityEngine.Object.Destroy(Window());
        GameFixture.Frames();
        Assert.Contains("Toupie", GameFixture.Texts(Window()!));
        // Closing the level-up menu by choosing a card also hides the recap window.
        game.World.Choose(1);
        GameFixture.Frames();
        Assert.False(Window()!.activeSelf);
    }

    [Fact]
    public void RecapStubFillsTheWorstCaseEvenWithoutOverExtend()
    {
        game.NewRun();
        // The stub fills the recap with 4 to 6 techs of three stats each, with no Over Extend card
        // chosen. Each further level-up adds one tech, up to 6; finally turns the stub off again.
        OverExtendMod.RecapStub.Value = true;
        try
        {
            game.World.LevelUp();
            Assert.Contains("Récap Over Extend", GameFixture.Buttons());
            int first = OverExtendMod.Totals.Count;
            Assert.InRange(first, 4, 6);
            Assert.All(OverExtendMod.Totals.Values, t => Assert.Equal(3, t.Stats.Count));
            game.World.Choose(1);
            game.World.LevelUp();
            Assert.Equal(Math.Min(6, first + 1), OverExtendMod.Totals.Count);
        }
        finally { OverExtendMod.RecapStub.Value = false; }
    }
}
