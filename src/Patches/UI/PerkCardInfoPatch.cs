/*
 * After a pause-info card widget refreshes, records in PauseCard.Shown, keyed by the widget's
 * pointer, the pointer and name of the perk it shows. A null perk stores default, and any
 * exception is swallowed.
 */
using HarmonyLib;
using Il2CppContent.UI.Widgets.PerkInfo.TechInfo;
using LanneTra.OverExtend.Services;

namespace LanneTra.OverExtend.Patches.UI;

/// <summary>Repère quelle technique est affichée par les informations de la pause.</summary>
[HarmonyPatch(typeof(PerkCardWidget), nameof(PerkCardWidget.RefreshInfo))]
internal static class PerkCardInfoPatch
{
    static void Postfix(PerkCardWidget __instance, Il2CppContent.Scripts.Zenject.Systems.Perks.Systems.PerkModel perkModel)
    {
        try
        {
            PauseCard.Shown[__instance.Pointer] = perkModel is null
                ? default : (perkModel.Pointer, perkModel.Name);
        }
        catch { }
    }
}
