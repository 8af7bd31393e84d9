/*
 * Random selection: the button draws a card by the weights and applies it as a chosen one, once a
 * run; RandomOption keeps only the drawn card in Shown.
 */
using LanneTra.OverExtend;
using LanneTra.OverExtend.Models;
using Xunit;

namespace OverExtend.Tests;

/// <summary>
/// Shares the "Game" collection and its fixture with the other game test classes, so these tests
/// run one at a time against the same game.
/// </summary>
[Collection("Game")]
public sealed class RandomTests(GameFixture game)
{
    [Fact]
    public void RandomSelectionAppliesOneDrawnCardOnceARun()
    {
        game.NewRun();
        game.ActivateOverExtend();
        Assert.Contains("Sélection aléatoire", GameFixture.Buttons());
        // The random button also needs the confirmation click; once confirmed, the menu closes
        // with no card clicked.
        Assert.True(game.World.Click("Sélection aléatoire"));
        Assert.True(game.World.Click("Confirmer ? (irréversible)"));
        Assert.False(game.World.LevelUpMenu.IsVisible);
        // The chosen card shows up in Counts as the only tech counted once, and that tech must be
        // one of those Upgradable returns for the run's stats.
        nint tech = Assert.Single(OverExtendMod.Counts, c => c.Value == 1).Key;
        Assert.Contains(OverExtendMod.Upgradable(game.World.Stats), t => t.tech.Pointer == tech);

        // After one random selection in a run, the next level-up no longer offers the button; a
        // new run offers it again.
        game.World.LevelUp();
        Assert.DoesNotContain("Sélection aléatoire", GameFixture.Buttons());
        game.NewRun();
        game.ActivateOverExtend();
        Assert.Contains("Sélection aléatoire", GameFixture.Buttons());
    }

    [Fact]
    public void RandomOptionKeepsOnlyTheDrawnCardAndNothingWhenNoneIsLeft()
    {
        game.NewRun();
        game.ActivateOverExtend();
        // Shown holds the three bonus cards offered. Drawing one leaves only that card, keyed by
        // its pointer.
        Assert.Equal(3, OverExtendMod.Shown.Count);
        var option = OverExtendMod.RandomOption(game.World.Stats!)!;
        Assert.Equal(option.Pointer, Assert.Single(OverExtendMod.Shown).Key);

        // When every tech weight is 0 there is nothing left to draw, and RandomOption returns
        // null.
        game.Tune(f => { foreach (TechTuning t in f.Techs) t.Weight = 0; });
        Assert.Null(OverExtendMod.RandomOption(game.World.Stats!));
    }
}
