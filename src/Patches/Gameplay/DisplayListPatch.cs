/*
 * After the game builds the level-up display list, the menu and the list the game built are handed
 * to LevelUpCards.Replace.
 */
using HarmonyLib;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using LanneTra.OverExtend.Services;

namespace LanneTra.OverExtend.Patches.Gameplay;

[HarmonyPatch(typeof(LevelUpMenu), nameof(LevelUpMenu.GenerateDisplayList))]
internal static class DisplayListPatch
{
    static void Postfix(LevelUpMenu __instance, Il2CppSystem.Collections.Generic.List<Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Interfaces.ILevelUpDisplayable> __result)
        => LevelUpCards.Replace(__instance, __result);
}
