/*
 * The tuning file: written when the game's data is ready, read again before every offer, hand
 * edits kept; and the rules it rests on: gains per level, default values, unreadable files.
 */
using Il2CppContent.Scripts.Data_Management.Modifiers;
using Il2CppContent.Scripts.Data_Management.Perks.Techniques;
using LanneTra.OverExtend;
using LanneTra.OverExtend.Models;
using LanneTra.OverExtend.Services;
using Xunit;
using StatType = Il2CppContent.Scripts.Data_Management.Stats.StatSo.StatType;

namespace OverExtend.Tests;

/// <summary>
/// Shares the "Game" collection and its fixture, including the fixture's folder that holds the
/// tuning file.
/// </summary>
[Collection("Game")]
public sealed class TuningTests(GameFixture game)
{
    [Fact]
    public void GameReadyWritesTheFileAndAnEditChangesTheNextOffer()
    {
        // The file already exists when the test starts. Load's out message is ignored and the
        // loaded file is assumed not null.
        TuningFile file = TuningFile.Load(TuningFile.PathIn(game.Folder), out _)!;
        Assert.True(File.Exists(Path.Combine(game.Folder, "techstats.txt")));
        Assert.DoesNotContain(file.Techs, t => t.Id == "Tech_Echo");
        TechTuning spin = file.Techs.Single(t => t.Id == "Tech_Spin");
        Assert.Equal(("Toupie", 1d), (spin.Name, spin.Weight));
        StatTuning area = spin.Stats.Single(s => s.Stat == "Area");
        // The default Value 2.5 is half the level gain of 5, which matches DefaultValue at
        // Strength 0.5 in the test below.
        Assert.Equal(("Zone", "Percentage", 5d, 2.5d, 1d), (area.Label, area.Unit, area.LevelGain, area.Value, area.Weight));
        Assert.Equal("Tech_Fireball", file.Techs.Single(t => t.Id == "Tech_Inferno").Base);

        game.NewRun();
        // Only Toupie keeps weight, and its CD stat is turned off, so the single bonus card must
        // be Toupie's Area at the edited value 7. The game's Soin then follows at index 1.
        game.Tune(f =>
        {
            foreach (TechTuning t in f.Techs) t.Weight = t.Id == "Tech_Spin" ? 1 : 0;
            f.Techs.Single(t => t.Id == "Tech_Spin").Stats.Single(s => s.Stat == "CD").Weight = 0;
            f.Techs.Single(t => t.Id == "Tech_Spin").Stats.Single(s => s.Stat == "Area").Value = 7;
        });
        game.ActivateOverExtend();
        Assert.Equal(["Capacité", "Toupie", "Augmente la zone de <color=#7EE04F>+7%</color>", "Over Extend"], game.Cards()[0]);
        Assert.Equal("Soin", game.Cards()[1][1]);
    }

    [Fact]
    public void ASecondStartKeepsHandEditsAndAddsOnlyWhatIsMissing()
    {
        game.NewRun();
        game.Tune(f =>
        {
            TechTuning spin = f.Techs.Single(t => t.Id == "Tech_Spin");
            spin.Stats.Single(s => s.Stat == "Area").Value = 7;
            spin.Stats.RemoveAll(s => s.Stat == "CD");
        });
        // Generating again keeps the hand-edited 7 and puts back the removed CD stat at its
        // default of -0.05, compared to 6 decimal places.
        Tuning.Generate();
        TechTuning again = TuningFile.Load(TuningFile.PathIn(game.Folder), out _)!.Techs.Single(t => t.Id == "Tech_Spin");
        Assert.Equal(7, again.Stats.Single(s => s.Stat == "Area").Value);
        Assert.Equal(-0.05, again.Stats.Single(s => s.Stat == "CD").Value, 6);

        DateTime written = File.GetLastWriteTimeUtc(TuningFile.PathIn(game.Folder));
        // With nothing missing, Generate logs no save and leaves the file's write time unchanged.
        Assert.DoesNotContain("Réglages enregistrés", GameFixture.Capture(Tuning.Generate));
        Assert.Equal(written, File.GetLastWriteTimeUtc(TuningFile.PathIn(game.Folder)));
    }

    [Fact]
    public void AnUnreadableFileKeepsThePreviousSettings()
    {
        game.NewRun();
        game.Tune(f =>
        {
            f.Techs.Single(t => t.Id == "Tech_Spin").Weight = 0;
            f.Techs.RemoveAll(t => t.Id == "Tech_Blade");
        });
        // Reload applies the edit, so Toupie's weight of 0 is in force before the file is broken.
        Tuning.Reload();
        Assert.Equal(0, Tuning.TechWeight(game.Tech("Tech_Spin")));
        game.Write("{ \"Techs\": [ oops");
        // The broken JSON is reported, Toupie's weight stays 0, and Generate leaves the unreadable
        // text untouched.
        string log = GameFixture.Capture(Tuning.Reload);
        Assert.Contains("illisible, réglages précédents gardés", log);
        Assert.Equal(0, Tuning.TechWeight(game.Tech("Tech_Spin")));
        Tuning.Generate();
        Assert.Equal("{ \"Techs\": [ oops", File.ReadAllText(TuningFile.PathIn(game.Folder)));
    }

    [Fact]
    public void GainsPerLevelMatchStatAndModeFromTheFirstTier()
    {
        // Builds a three-level tech by hand, one modifier list per level, each entry written as
        // stat, mode and value.
        PlayerTechSo so = new() { name = "Tech_Test", maxLevel = 3 };
        foreach (string[] tier in new[] { new[] { "DMG Add 10", "SPD Multiply 3" }, new[] { "DMG Add 12" }, new[] { "DMG Add 16", "SPD Add 7", "CD AddLimit -1" } })
        {
            var list = new ModifierList();
            foreach (string[] m in tier.Select(t => t.Split(' ')))
                list.modifierList.Add(new Modifier { affectedStat = Enum.Parse<StatType>(m[0]), modifierMode = Enum.Parse<Modifier.ModifierMode>(m[1]), modifierValue = float.Parse(m[2]) });
            so.globalStatsPerLevel.Add(list);
        }
        // The expected gains match (last tier − first tier) / 2 steps: DMG gives (16 − 10) / 2 =
        // 3, while SPD's Add 7 and CD's −1 have no Add entry in the first tier, giving 3.5 and
        // −0.5.
        var gains = OverExtendMod.Gains(so, 3).ToDictionary(g => g.template.affectedStat);
        Assert.Equal(3, gains[StatType.DMG].levelGain);
        Assert.Equal(3.5f, gains[StatType.SPD].levelGain);
        Assert.Equal(-0.5f, gains[StatType.CD].levelGain);
        Assert.Equal(Modifier.ModifierMode.SetLimit, gains[StatType.CD].template.modifierMode);
        Assert.Empty(OverExtendMod.Gains(so, 1));
        // The ScriptableObject created for the test is destroyed immediately.
        UnityEngine.Object.DestroyImmediate(so);
    }

    [Fact]
    public void DefaultValuesAreRoundedAndCountsWhole()
    {
        // At Strength 0.5, a gain of 5 gives 2.5, and 0.333 gives 0.17 after rounding to two
        // decimals. Count stats are whole numbers: 0.5 still gives 1 and −7 gives −4, while 0
        // stays 0.
        Assert.Equal(2.5f, OverExtendMod.DefaultValue(StatType.DMG, 5));
        Assert.Equal(0.17f, OverExtendMod.DefaultValue(StatType.DMG, 0.333f));
        Assert.Equal(1f, OverExtendMod.DefaultValue(StatType.NumberOfProjectiles, 0.5f));
        Assert.Equal(-4f, OverExtendMod.DefaultValue(StatType.PenetrationEntitiesCount, -7));
        Assert.Equal(0f, OverExtendMod.DefaultValue(StatType.NumberOfProjectiles, 0));
        OverExtendMod.Strength.Value = 1;
        try { Assert.Equal(5f, OverExtendMod.DefaultValue(StatType.DMG, 5)); }
        finally { OverExtendMod.Strength.Value = 0.5f; }
    }
}
