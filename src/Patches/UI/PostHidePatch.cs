/*
 * When the level-up menu finishes hiding, Shown is cleared, so the description and item-type
 * patches stop treating those models as bonus cards.
 */
using HarmonyLib;

namespace LanneTra.OverExtend.Patches.UI;

/// <summary>Fin du niveau : plus de carte affichée à remplir.</summary>
[HarmonyPatch(typeof(Il2CppContent.UI.Menus.LevelUp.Scripts.LevelUpMenuController),
    nameof(Il2CppContent.UI.Menus.LevelUp.Scripts.LevelUpMenuController.PostHide))]
internal static class PostHidePatch
{
    static void Postfix() => OverExtendMod.Shown.Clear();
}
