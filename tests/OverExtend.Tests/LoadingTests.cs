/*
 * The mod loads as MelonLoader loads it: its MelonInfo class created, its Harmony patches on the
 * game's methods, its preferences created with their defaults.
 */
using HarmonyLib;
using LanneTra.OverExtend;
using MelonLoader;
using Xunit;

namespace OverExtend.Tests;

[Collection("Game")]
public sealed class LoadingTests(GameFixture game)
{
    [Fact]
    public void ModLoadsAsMelonLoaderLoadsIt()
    {
        Assert.NotNull(game.World);
        Assert.Single(MelonMod.Loaded.OfType<OverExtendMod>());
        IEnumerable<string> patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType!.Name + "." + m.Name);
        Assert.Contains("LevelUpMenu.GenerateDisplayList", patched);
        Assert.Contains("LevelUpMenuController.OnNewElementClicked", patched);
        Assert.Contains("LevelUpMenuController.PostHide", patched);
        Assert.Contains("PerkElement.RefreshElementInternal", patched);
        Assert.Contains("IngameStatsModel.GainXp", patched);
        Assert.Equal(0.5f, OverExtendMod.Strength.Value);
        Assert.Equal(1f, OverExtendMod.XpMultiplier.Value);
        Assert.False(OverExtendMod.RecapStub.Value);
        Assert.True(OverExtendMod.RecapStub.IsHidden);
    }
}
