/*
 * Choosing a bonus card: the stat rises, the bars count the cards, the run's end takes it all
 * back; and the rules: one card a click, totals summed, only applied modifiers removed, a
 * technique without stats.
 */
using Il2CppContent.Scripts.Data_Management.Modifiers;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.Scripts.Zenject.Systems.TechStats.Systems;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Interfaces;
using Il2CppContent.UI.Widgets.IngameBuildDisplayer.Scripts.Elements;
using LanneTra.OverExtend;
using LanneTra.OverExtend.Models;
using Xunit;
using Mode = Il2CppContent.Scripts.Data_Management.Modifiers.Modifier.ModifierDisplayMode;
using StatType = Il2CppContent.Scripts.Data_Management.Stats.StatSo.StatType;

namespace OverExtend.Tests;

/// <summary>
/// These tests run on the shared Game fixture, so each one starts with game.NewRun. They read and
/// reset OverExtendMod's static Shown, Counts and Totals tables, which are keyed by a technique's
/// Pointer.
/// </summary>
[Collection("Game")]
public sealed class ChoosingTests(GameFixture game)
{
    /// <summary>
    /// The HUD bar and the pause bar each bind a slot to the same model. The name two levels up,
    /// the canvas above the PerkBar, picks the HUD slot, and Single throws if none or both match.
    /// </summary>
    private IngamePerkElement HudSlot(PerkModel tech)
        => UnityEngine.Object.FindObjectsOfType<IngamePerkElement>(false).Single(s => s.Model == tech && s.transform.parent!.parent!.name == "HUDMenu");

    [Fact]
    public void AChosenCardRaisesTheStatShowsTheBadgeAndTheRunsEndTakesItBack()
    {
        game.NewRun();
        PerkModel blade = game.Tech("Tech_Blade");
        ModifiedTechStats stats = blade.TechStatsController!.ModifiedStats;
        game.ActivateOverExtend();
        game.Choose("Lame");
        // This reads 9 after the card and 8 after EndRun, so the chosen card added 1 to the
        // blade's critical chance.
        Assert.Equal(9, stats.GetStatValue(StatType.CriticalProbability));
        // Frames advances unscaled time and calls every loaded mod's OnUpdate before the HUD slot
        // is read.
        GameFixture.Frames();
        IngamePerkElement slot = HudSlot(blade);
        Assert.True(slot.synergyContent.activeSelf);
        Assert.Equal(["1"], GameFixture.Texts(slot.synergyContent));

        game.World.LevelUp();
        game.World.Choose(4);
        // Taking card 4 on the second level-up leaves the blade's count at 1.
        Assert.Equal(1, OverExtendMod.Counts[blade.Pointer]);

        game.World.EndRun();
        Assert.Equal(8, stats.GetStatValue(StatType.CriticalProbability));
        Assert.Empty(OverExtendMod.Counts);
        Assert.False(slot.synergyContent.activeSelf);
        Assert.Empty(GameFixture.Texts(slot.synergyContent));
    }

    [Fact]
    public void TheListenerCalledTwiceForOneOfferAppliesOneCard()
    {
        game.NewRun();
        PerkModel spin = game.Tech("Tech_Spin");
        game.ActivateOverExtend();
        Bonus bonus = OverExtendMod.Shown[spin.Pointer];
        game.Choose("Toupie");
        // Putting back the offer that choosing used lets the next direct listener call see the
        // same bonus. Counts staying at 1 shows that this second call applies nothing.
        OverExtendMod.Shown[spin.Pointer] = bonus;
        game.World.LevelUpMenu.Listener.OnNewElementClicked(new ILevelUpDisplayable(spin.Pointer));
        Assert.Equal(1, OverExtendMod.Counts[spin.Pointer]);
    }

    [Fact]
    public void CardsOnOneStatAddUpAndTheRunsEndRemovesOnlyThem()
    {
        game.NewRun();
        PerkModel spin = game.Tech("Tech_Spin");
        ModifiedTechStats stats = spin.TechStatsController!.ModifiedStats;
        var template = new Modifier { affectedStat = StatType.Area, modifierDisplayMode = Mode.Percentage };
        var own = new Modifier(template, true) { modifierValue = 100 };
        stats.AddModifier(own, false);
        OverExtendMod.Apply(spin, new Bonus(template, 2, 1));
        OverExtendMod.Apply(spin, new Bonus(template, 3, 1));
        // The stat reads 125 with the test's own +100 modifier and both bonuses on it. After
        // EndRun it reads 120, so the two bonuses gave 5 between them and the test's own modifier
        // stays until it is removed below.
        Assert.Equal(125, stats.GetStatValue(StatType.Area));
        TechTotal total = OverExtendMod.Totals[spin.Pointer];
        Assert.Equal((2, 5f, Mode.Percentage), (total.Cards, total.Stats[StatType.Area].Value, total.Stats[StatType.Area].Mode));
        Assert.Equal(2, OverExtendMod.Counts[spin.Pointer]);
        game.World.EndRun();
        Assert.Equal(120, stats.GetStatValue(StatType.Area));
        stats.RemoveModifier(own);
    }

    [Fact]
    public void ATechniqueWithoutStatsLosesTheCardWithAWarning()
    {
        game.NewRun();
        PerkModel spin = game.Tech("Tech_Spin");
        TechStatsController controller = spin.TechStatsController!;
        // Without a controller, Apply finds no technique stats, and the finally block restores the
        // controller whatever the asserts do.
        spin.TechStatsController = null;
        try
        {
            // Capture redirects the console, so the mod logger's warning line can be searched.
            string log = GameFixture.Capture(() => OverExtendMod.Apply(spin, new Bonus(new Modifier(), 1, 1)));
            Assert.Contains("[WARNING] Toupie : pas de stats de technique, bonus perdu.", log);
            Assert.Empty(OverExtendMod.Counts);
            Assert.Empty(OverExtendMod.Totals);
        }
        finally { spin.TechStatsController = controller; }
    }
}
