/*
 * Rewrites the game's level-up option list in place. First it resets the state left by the
 * previous level-up. Then it works out whether the build is maxed, which techniques can still
 * improve and whether the mode is active, and it always updates the menu buttons. Only when all
 * conditions hold does it clear the list and rebuild it. The rebuilt list has up to three bonus
 * perk cards, then the evolutions, then the heal pickup. The bonus chosen for each card is stored
 * in OverExtendMod.Shown under the perk model pointer, where CardFiller finds it.
 */
namespace LanneTra.OverExtend.Services;

using Data;
using Il2CppContent.Scripts.Data_Management.Pickups.PickupSo;
using Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Pickups.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Tems.Systems;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Interfaces;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using Il2CppInterop.Runtime;
using Models;
using LanneTra.Services;
using UnityEngine;
using OEList   = System.Collections.Generic.List<(Il2CppContent.Scripts.Zenject.Systems.Perks.Systems.PerkModel Model, System.Collections.Generic.List<Models.Bonus> Bonuses)>;

/// <summary>
/// Quand le build est complet et Over Extend actif, remplace les options du level-up :
/// jusqu'à trois cartes de bonus tirées parmi les techniques à monter, puis les évolutions et le soin.
/// </summary>
internal static class LevelUpCards
{
    /// <summary>
    /// The largest number of bonus cards offered per level-up.
    /// </summary>
    private const int Cards = 3;

    internal static void Replace(LevelUpMenu menu, Il2CppSystem.Collections.Generic.List<ILevelUpDisplayable> result)
    {
        try
        {
            // Cleared first so the bonuses of the previous level-up never carry over. On an early
            // return Shown stays empty, so CardFiller restores any reused cards.
            OverExtendMod.Shown.Clear();
            Patches.Gameplay.PerkClickedPatch.Taken = false;
            IngameStatsModel stats = menu.IngameStatsModel;
            List<ILevelUpDisplayable>  elements = result.ToManaged();
            var pickups  = elements.Where(p => p?.TryCast<PickupModel>() is not null).ToList();
            int perks    = elements.Count(d => d?.TryCast<PerkModel>() is not null);
            int evolved  = elements.Count(d => d?.TryCast<TemModel>() is not null);
            bool maxed   = OverExtendMod.BuildMaxed(stats, out string why);

            // Bonus cards are only considered when the game offered at least one pickup and the
            // build counts as maxed.
            bool      show = pickups.Count > 0 && maxed;
            OEList tracked = show ? OverExtendMod.Upgradable(stats) : [];

            bool active = OverExtendMod.IsActive(stats);
            OverExtendMod.Log.Msg(
                $"Level-up : {perks} perks, {pickups.Count} pansuns/soin, {evolved} évolutions — build complet {show} ({why}), " +
                $"techniques à monter {tracked.Count}, Over Extend {active}.");
            OverExtendMod.Log.Msg($"Build : {OverExtendMod.BuildState(stats)}");

            bool recapStub = OverExtendMod.RecapStub.Value;
            if (recapStub) StubTotals.Fill(stats);
            // Offers Over Extend when it is possible but not yet active. Offers random once it is
            // active but not random. Offers recap when there are totals to show and the mode or
            // the recap stub is on.
            MenuButtons.Show(menu, overExtend: show && tracked.Count > 0 && !active,
                                   random:     show && tracked.Count > 0 && active && !OverExtendMod.IsRandom(stats),
                                   recap:      (active || recapStub) && OverExtendMod.Totals.Count > 0);
            // In every other case the game's list is left untouched.
            if (!show || !active || tracked.Count == 0) return;

            // A missing heal is not an error. The warning lists each pickup's name and type to
            // help find the right one.
            ILevelUpDisplayable? heal = pickups.FirstOrDefault(IsHeal);
            if (heal is null) OverExtendMod.Log.Warning("Pas de soin parmi les ramassables : " +
                string.Join(", ", pickups.Select(p => $"{p.TryCast<PickupModel>()?.Name} ({p.TryCast<PickupModel>()?.StaticModel?.PickupType})")));

            List<ILevelUpDisplayable> evolutions = elements.Where(d => d?.TryCast<TemModel>() is not null).ToList();
            // Evolutions and the heal were copied out first. Everything else in the game's offer,
            // perks and other pickups alike, is dropped.
            result.Clear();
            OEList remaining = tracked.ToList();
            // With 5 techniques tracked there are 3 cards; with 2 tracked there are only 2 cards.
            for (int slot = 0; slot < Cards && remaining.Count > 0; slot++)
            {
                (PerkModel model, List<Bonus> bonuses) = OverExtendMod.Pick(remaining, t => Tuning.TechWeight(t.Model));
                // Removing the picked technique means no technique appears twice in one level-up.
                remaining.Remove((model, bonuses));
                OverExtendMod.Shown[model.Pointer] = OverExtendMod.Pick(bonuses, b => b.Weight);
                // Wraps the same native perk model pointer as a displayable, so the game shows the
                // perk as a card that CardFiller then fills.
                result.Add(new ILevelUpDisplayable(model.Pointer));
            }
            foreach (ILevelUpDisplayable e in evolutions) result.Add(e);
            if (heal is not null) result.Add(heal);
        }
        catch (System.Exception ex) { OverExtendMod.Log.Error($"Cartes Over Extend : {ex}"); }
    }

    private static bool IsHeal(ILevelUpDisplayable displayable)
    {
        PickupModel? pickup = displayable.TryCast<PickupModel>();
        if (pickup is null) return false;
        // True only for a Heal pickup type. A pickup without a static model is not a heal.
        return pickup.StaticModel?.PickupType == PickupEnum.Heal;
    }
}
