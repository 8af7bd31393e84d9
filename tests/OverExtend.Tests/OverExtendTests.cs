/*
 * Over Extend at a full build: the button with its confirmation and the bonus cards that replace
 * the game's options; and the rules: the full build's conditions, the weighted pick, a build that
 * isn't full, the value formats, a reused card's footer, a menu without a reroll button.
 */
using Il2CppContent.Scripts.Data_Management.Perks;
using Il2CppContent.Scripts.Zenject.Services.Localization.Services;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Tems.Systems;
using Il2CppContent.UI.Buttons.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks;
using Il2CppContent.UI.Widgets.Chest.Scripts.IRewardable;
using Il2CppI2.Loc;
using Il2CppZenject;
using LanneTra.OverExtend;
using LanneTra.OverExtend.Services;
using Xunit;
using Mode = Il2CppContent.Scripts.Data_Management.Modifiers.Modifier.ModifierDisplayMode;

namespace OverExtend.Tests;

/// <summary>
/// Runs in the xUnit "Game" collection, so these tests never run in parallel with the other game
/// test classes, and each test gets the shared GameFixture through the primary constructor; the
/// fixture's state carries over between tests, so a test starts with NewRun where it needs a fresh
/// run.
/// </summary>
[Collection("Game")]
public sealed class OverExtendTests(GameFixture game)
{
    [Fact]
    public void FullBuildOffersTheButtonThenBonusCards()
    {
        // A fresh run from the fixture is a full build, so this level-up is the case where Over
        // Extend is offered.
        game.NewRun();
        game.World.LevelUp();
        // Until the button is confirmed, the menu still shows the game's own two options.
        Assert.Equal(["Soin", "Pansuns"], game.Cards().Select(c => c[1]));
        Assert.Equal(["Relance", "Over Extend"], GameFixture.Buttons());
        // The button takes two clicks: the first only relabels it as the confirmation, and the
        // second activates Over Extend.
        Assert.True(game.World.Click("Over Extend"));
        Assert.Equal(["Relance", "Confirmer ? (irréversible)"], GameFixture.Buttons());
        Assert.True(game.World.Click("Confirmer ? (irréversible)"));

        // Each card is read as its text entries; entry 1 is the name, and for bonus cards entry 0
        // is the category and entry 3 the footer.
        List<string[]> cards = game.Cards();
        // Order() makes the check independent of the order in which the three bonus cards are laid
        // out.
        Assert.Equal(["Inferno", "Lame", "Toupie"], cards.Take(3).Select(c => c[1]).Order());
        // A bonus card has exactly four entries, while the game's own cards have more, as the test
        // below with six entries shows.
        Assert.All(cards.Take(3), c => Assert.Equal(("Capacité", "Over Extend", 4), (c[0], c[3], c.Length)));
        Assert.Equal("Augmente les chances de critique de <color=#7EE04F>+1%</color>", cards.Single(c => c[1] == "Lame")[2]);
        // The game's first option is kept after the bonus cards, at index 3.
        Assert.Equal("Soin", cards[3][1]);
        Assert.DoesNotContain("Over Extend", GameFixture.Buttons());

        // The PerkModel behind the Lame card is checked while it is on offer and again after a
        // different card is chosen.
        PerkModel blade = game.Tech("Tech_Blade");
        // The description is read through the game's own LocalizationService from the Zenject
        // project container, so the test sees what the game itself would display.
        LocalizationService service = ProjectContext.Instance!.Container.TryResolve<LocalizationService>()!;
        Assert.Equal(RewardType.Ability, blade.ItemType);
        Assert.Contains("+1%", service.GetPerkDescription(null, blade));
        // Choosing card 4, the game's Soin, closes the menu; the Lame model must then get back its
        // PowerUp type and its plain description.
        game.World.Choose(4);
        Assert.Equal(RewardType.PowerUp, blade.ItemType);
        Assert.Equal("Améliore Lame.", service.GetPerkDescription(null, blade));
    }

    [Fact]
    public void BuildIsFullOnlyWhenAllFiveConditionsHold()
    {
        game.NewRun();
        IngameStatsModel stats = game.World.Stats!;
        // The out reason is ignored here, and only the true result is checked before the cases
        // break the build.
        Assert.True(OverExtendMod.BuildMaxed(stats, out _));
        var ring = stats.EquippedGears[0];
        var fireball = new PerkModel(UnityEngine.Resources.FindObjectsOfTypeAll<PerkSo>().Single(p => p.name == "Tech_Fireball"), 5);
        var baby = new TemModel(UnityEngine.Resources.FindObjectsOfTypeAll<Il2CppContent.Scripts.Data_Management.Tems.TemSo>().Single(t => t.name == "Tem_Baby"));
        (Action change, Action undo, string why)[] cases =
        [
            (() => stats.TechSlots++, () => stats.TechSlots--, "pleines False"),
            (() => stats.GearSlots++, () => stats.GearSlots--, "pleins False"),
            (() => ring.Level--, () => ring.Level++, "pas au max : Anneau 2/3"),
            (() => stats.EquippedTechs.Add(fireball), () => stats.EquippedTechs.Remove(fireball), "synergie à faire : Boule de feu + Gear_Ring"),
            (() => (baby, stats.Tem) = (stats.Tem!, baby), () => (baby, stats.Tem) = (stats.Tem!, baby), "Tem_Baby peut encore évoluer"),
        ];
        // Each case changes one condition, expects BuildMaxed to fail with its reason text, then
        // undoes the change so the next case starts from a full build. The Tem case swaps Tem_Baby
        // in, and running the same swap again puts the original Tem back.
        foreach ((Action change, Action undo, string why) in cases)
        {
            change();
            Assert.False(OverExtendMod.BuildMaxed(stats, out string said));
            Assert.Contains(why, said);
            undo();
        }
        // This line proves that every undo restored the full build.
        Assert.True(OverExtendMod.BuildMaxed(stats, out _));
    }

    [Fact]
    public void PickFollowsTheWeightsAndIsEvenWhenNoneIsPositive()
    {
        // Only 3 has a positive weight, and zero and negative weights are never drawn, so all 50
        // picks must return 3.
        int[] weights = [0, 3, -2];
        Assert.All(Enumerable.Range(0, 50), _ => Assert.Equal(3, OverExtendMod.Pick(weights, w => w)));
        // With every weight at 0 the pick is even; 200 draws leave each of 1 and 2 undrawn with a
        // chance of only 2^-200.
        var picked = Enumerable.Range(0, 200).Select(_ => OverExtendMod.Pick(new[] { 1, 2 }, _ => 0)).ToHashSet();
        Assert.Equal([1, 2], picked.Order());
    }

    [Fact]
    public void ABuildThatIsNotFullKeepsTheGameOptions()
    {
        game.NewRun();
        // Raising Toupie to level 4 of 5 leaves the build short of full.
        game.Tech("Tech_Spin").Level = 4;
        string log = GameFixture.Capture(game.World.LevelUp);
        // The game's card keeps all six of its own entries, with no Over Extend footer.
        Assert.Equal([["Amélioration", "Toupie", "Améliore Toupie.", "Synergie", "4 → 5", "Détails"]], game.Cards());
        Assert.Equal(["Relance"], GameFixture.Buttons());
        Assert.Contains("pas au max : Toupie 4/5", log);
    }

    [Fact]
    public void ValuesAreFormattedByModeAndLanguage()
    {
        // French formatting uses a decimal comma. A negative value keeps its minus sign with no
        // plus, and the multiplier 0.2 is shown as ×1,2.
        LocalizationManager.CurrentLanguage = "French";
        Assert.Equal("<color=#7EE04F>+2,5%</color>", Texts.Value(2.5f, Mode.Percentage));
        Assert.Equal("<color=#7EE04F>-0,05s</color>", Texts.Value(-0.05f, Mode.Seconds));
        Assert.Equal("<color=#7EE04F>×1,2</color>", Texts.Value(0.2f, Mode.Multiplier));
        Assert.Equal("<color=#7EE04F>+3</color>", Texts.Value(3f, Mode.Flat));
        LocalizationManager.CurrentLanguage = "English";
        Assert.Equal("<color=#7EE04F>+2.5%</color>", Texts.Value(2.5f, Mode.Percentage));
        // The language is set back to French because the other tests expect French text.
        LocalizationManager.CurrentLanguage = "French";
    }

    [Fact]
    public void AReusedCardGetsItsOwnFooterBack()
    {
        game.NewRun();
        // ActivateOverExtend gets a level-up showing the bonus cards.
        game.ActivateOverExtend();
        Assert.Equal("Over Extend", game.Cards()[0][3]);
        game.World.Choose(4);
        game.NewRun();
        game.World.LevelUp();
        Assert.Equal(["Ramassable", "Soin", "Rend toute la vie.", "Détails"], game.Cards()[0]);
        // Options child 0 is the card element that showed the bonus card before; the game reuses
        // it, and its "new" label must carry the game's term again.
        PerkElement card = game.World.LevelUpMenu.options.GetChild(0).GetComponent<PerkElement>();
        Assert.Equal("UI/New", card.levelProgressionWidget.transform.Find("NewContent/NewText")!.GetComponent<Localize>().Term);
    }

    [Fact]
    public void AMenuWithoutRerollButtonGetsNoButton()
    {
        game.NewRun();
        ValuableButton reroll = game.World.LevelUpMenu.rerollButton;
        // The shared menu loses its reroll button only for this test, and finally puts it back so
        // that later tests still have it.
        game.World.LevelUpMenu.rerollButton = null!;
        try
        {
            string log = GameFixture.Capture(game.World.LevelUp);
            // The level-up must finish with no logged error, and the game's options stay
            // unchanged.
            Assert.DoesNotContain("ERROR", log);
            Assert.Equal(["Soin", "Pansuns"], game.Cards().Select(c => c[1]));
            Assert.DoesNotContain("Over Extend", GameFixture.Buttons());
        }
        finally { game.World.LevelUpMenu.rerollButton = reroll; }
    }
}
