/*
 * When the level-up listener takes a clicked option that stands for a bonus card in
 * OverExtendMod.Shown, the card is applied through OverExtendMod.Apply, once per offer: Taken
 * stops a second call for the same offer. LevelUpCards and RandomOption clear it for a new offer.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Interfaces;
using LanneTra.OverExtend.Models;

namespace LanneTra.OverExtend.Patches.Gameplay;

/// <summary>La carte choisie par le joueur est appliquée.</summary>
[HarmonyPatch(typeof(LevelUpMenuController), nameof(LevelUpMenuController.OnNewElementClicked))]
internal static class PerkClickedPatch
{
    /// <summary>Vrai quand la carte de l'offre en cours est déjà appliquée.</summary>
    internal static bool Taken;

    // Avant le jeu : sa fermeture du menu vide Shown.
    static void Prefix(ILevelUpDisplayable element)
    {
        try
        {
            PerkModel? perk = element?.TryCast<PerkModel>();
            if (Taken || perk is null || !OverExtendMod.Shown.TryGetValue(perk.Pointer, out Bonus? bonus)) return;
            Taken = true;
            OverExtendMod.Apply(perk, bonus);
        }
        catch (System.Exception ex) { OverExtendMod.Log.Error($"Carte choisie : {ex}"); }
    }
}
