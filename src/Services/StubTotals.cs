/*
 * Fills OverExtendMod.Totals with made-up per-technique totals for the totals display. Fill lists
 * the active technique, then the equipped ones, then adds techniques from the game's list until it
 * reaches a count that rotates from four to eight. Each listed technique gets a card count, its
 * real max-level gains with invented values, and stats from Pool until every technique has the
 * same number of stats. Mode and Value choose the display mode and value of those padding stats.
 */
using Il2CppContent.Scripts.Data_Management.Modifiers;
using Il2CppContent.Scripts.Data_Management.Perks;
using Il2CppContent.Scripts.Data_Management.Perks.Techniques;
using Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using LanneTra.Data.Services;
using LanneTra.OverExtend.Models;
using LanneTra.Services;
using UnityEngine;
using StatType = Il2CppContent.Scripts.Data_Management.Stats.StatSo.StatType;

namespace LanneTra.OverExtend.Services;

/// <summary>
/// Test totals: fills every technique's sheet with made-up stat gains, so the totals
/// display can be looked at without playing up to it.
/// </summary>
internal static class StubTotals
{
    /// <summary>How many stats each card gets; worked out on first use.</summary>
    private static int _stats = -1;

    /// <summary>Rotates how many techniques are shown, from four to eight.</summary>
    private static int _round;

    /// <summary>The stats a card is padded out with.</summary>
    private static readonly StatType[] Pool =
    [
        StatType.Hull, StatType.BankMax, StatType.Salvage, StatType.SalvageRate,
        StatType.Countermeasures, StatType.CountermeasuresEffect, StatType.CountermeasuresEffectRate,
        StatType.CountermeasuresRechargeRate, StatType.CountermeasuresMax, StatType.PowerMax,
        StatType.CoilRange, StatType.CruiseLaserRange, StatType.CruiseSpeedMax, StatType.Xp,
        StatType.Thrust, StatType.SprintSpeed, StatType.SprintRate, StatType.LaserRange,
        StatType.SalvageRange,
    ];

    /// <summary>Fills every total and lets the game show them.</summary>
    internal static void Fill(IngameStatsModel stats)
    {
        // Worked out once and kept: if the technique with the most gains has 5 at max level, every
        // card gets 6 stats; with no techniques, the result is 1.
        if (_stats < 0)
        {
            // One more than the technique with the most gains at max level.
            _stats = GameDb.AllPlayerTechs.Where(so => so != null && !so.isGhost).Select(so => OverExtendMod.Gains(so, so.maxLevel).Count).DefaultIfEmpty(0).Max() + 1;
        }

        // _round counts 0, 1, 2 and so on across calls, so shown cycles through 4, 5, 6, 7, 8,
        // then 4 again.
        int shown = 4 + _round++ % 5;

        // Each entry keeps the model's pointer as its Totals key; when PerkSo is not a
        // PlayerTechSo, so is null and only the name and icon are used.
        List<(nint pointer, PlayerTechSo? so, string name, Sprite? icon)> listed = stats.EquippedTechs.ToManaged().Where(t => t != null).Select(t => (t.Pointer, t.PerkSo?.TryCast<PlayerTechSo>(), t.Name, t.Icon)).ToList();

        PerkModel? live = stats.ActiveTech;
        if (live != null)
        {
            // The active technique goes first in the list.
            listed.Insert(0, (live.Pointer, live.PerkSo?.TryCast<PlayerTechSo>(), live.Name, live.Icon));
        }

        foreach (PlayerTechSo so in GameDb.AllPlayerTechs)
        {
            if (listed.Count >= shown)
            {
                break;
            }

            // Ghost and synergy techniques are skipped, as is any asset already listed; entries
            // added here use the asset's own pointer as their key.
            if (so is { isGhost: false, isSynergy: false } && !listed.Any(t => t.so != null && t.so.Pointer == so.Pointer))
            {
                listed.Add((so.Pointer, so, so.name, so.sprite));
            }
        }

        // Old totals are cleared, so only the techniques picked in this call remain.
        OverExtendMod.Totals.Clear();
        int card = 0;
        // Take caps the list at shown, since the active and equipped techniques alone may already
        // exceed it.
        foreach ((nint pointer, PlayerTechSo? so, string name, Sprite? icon) in listed.Take(shown))
        {
            // Cards rises by 4 per technique in list order: 3, 7, 11, 15 and so on.
            TechTotal total = new()
            {
                TechId = so?.ID,
                Fallback = name,
                Icon = icon,
                Cards = 3 + (4 * card++),
            };

            if (so != null)
            {
                foreach ((Modifier modifier, float _) in OverExtendMod.Gains(so, so.maxLevel))
                {
                    // The modifier's own display mode is kept; only the value is made up.
                    total.Stats[modifier.affectedStat] = (Value(modifier.affectedStat, modifier.modifierDisplayMode), modifier.modifierDisplayMode);
                }
            }

            // Padded out with stats the technique doesn't gain, up to the card's count.
            foreach (StatType stat in Pool)
            {
                // Stops at _stats: with _stats at 6, a technique with 2 real gains takes 4 stats
                // from Pool, skipping any it already has.
                if (total.Stats.Count >= _stats)
                {
                    break;
                }

                if (!total.Stats.ContainsKey(stat))
                {
                    Modifier.ModifierDisplayMode mode = Mode(stat);
                    total.Stats[stat] = (Value(stat, mode), mode);
                }
            }

            // A later entry with the same pointer overwrites an earlier one.
            OverExtendMod.Totals[pointer] = total;
        }

        OverExtendMod.Log.Msg($"Récap de test : {OverExtendMod.Totals.Count} techniques, {_stats} stats chacune.");
    }

    /// <summary>
    /// Padding stats get a fixed multiplicative or flat mode, and all others get percentage; Value
    /// then gives 2 or -0.75 for the listed stats, or by mode 12.5 for flat and 1.25 otherwise, so
    /// Salvage reads 12.5.
    /// </summary>
    private static Modifier.ModifierDisplayMode Mode(StatType stat) => stat switch
    {
        StatType.BankMax or StatType.Countermeasures or StatType.CountermeasuresEffect or StatType.CountermeasuresMax or StatType.CruiseSpeedMax => Modifier.ModifierDisplayMode.Multiplicative,
        StatType.Salvage or StatType.SalvageRange or StatType.SprintRate => Modifier.ModifierDisplayMode.Flat,
        _ => Modifier.ModifierDisplayMode.Percentage,
    };

    /// <summary>A made-up gain for a test card, by stat and display mode.</summary>
    private static float Value(StatType stat, Modifier.ModifierDisplayMode mode) => stat switch
    {
        StatType.PowerMax or StatType.SalvageRate => 2f,
        StatType.BankMax or StatType.CountermeasuresEffect or StatType.CountermeasuresMax => -0.75f,
        _ => mode == Modifier.ModifierDisplayMode.Flat ? 12.5f : 1.25f,
    };
}
