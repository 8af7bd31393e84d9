/*
 * Test preference XpMultiplier: the XP the player picks up is multiplied by it, to reach the full
 * build fast. _forced records that it did so this run, so the log says it once; Reset clears it.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems;

namespace LanneTra.OverExtend.Patches.Gameplay;

/// <summary>Test : XP ramassée multipliée.</summary>
[HarmonyPatch(typeof(IngameStatsModel), nameof(IngameStatsModel.GainXp))]
internal static class FullBuildPatch
{
    internal static bool _forced;

    static void Prefix(ref float amount)
    {
        float factor = OverExtendMod.XpMultiplier.Value;
        if (factor == 1f) return;
        amount *= factor;
        if (_forced) return;
        _forced = true;
        OverExtendMod.Log.Msg($"Test : XP ramassée multipliée par {factor} pendant cette partie.");
    }
}
