/*
 * Harmony patches that make the game show bonus cards. The card refresh lets CardFiller fill the
 * card and skips the game's own fill when it does. The description lookup returns the bonus term's
 * text, run through the game's text post-processor, for every perk model in OverExtendMod.Shown.
 * The ItemType getter reports those same models as Ability instead of PowerUp. Shown is keyed by
 * native pointer, so all three patches agree on which models are bonus cards.
 */
using HarmonyLib;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks;
using LanneTra.Data.Services;
using LanneTra.OverExtend.Models;
using LanneTra.OverExtend.Services;

namespace LanneTra.OverExtend.Patches.UI;

[HarmonyPatch(typeof(PerkElement), nameof(PerkElement.RefreshElementInternal))]
internal static class CardRefreshPatch
{
    // Une carte remplie ici saute le remplissage du jeu.
    static bool Prefix(PerkElement __instance)
        => !CardFiller.Fill(__instance);
}

[HarmonyPatch(typeof(Il2CppContent.Scripts.Zenject.Services.Localization.Services.LocalizationService),
    nameof(Il2CppContent.Scripts.Zenject.Services.Localization.Services.LocalizationService.GetPerkDescription))]
internal static class DescriptionPatch
{
    /// <summary>
    /// Returning true runs the game's own GetPerkDescription; returning false hands back __result
    /// instead.
    /// </summary>
    static bool Prefix(Il2CppContent.Scripts.Zenject.Services.Localization.Services.LocalizationService __instance,
        ref Il2CppI2.Loc.Localize? localize, Il2CppContent.Scripts.Zenject.Systems.Perks.Systems.PerkModel? perkModel, ref string? __result)
    {
        try
        {
            // Only models recorded in Shown are rewritten; every other perk keeps the game's
            // description.
            if (perkModel is null || !OverExtendMod.Shown.TryGetValue(perkModel.Pointer, out var bonus)) return true;

            var term = Texts.Term(bonus);
            // Pointing the Localize component at the registered key makes it display the bonus
            // text too.
            localize?.SetTerm(term);
            var text = Localization.Get(term);

            // Retraitement par le post-processeur de texte du jeu.
            var post = __instance._textPostProcessorService;
            if (post is not null)
            {
                // If post-processing fails, the failure is logged and the unprocessed text is
                // kept.
                try { text = post.ProcessPerkText(perkModel, text, false, false); }
                catch (System.Exception ex) { OverExtendMod.Log.Warning("Post-traitement du texte : " + ex.Message); }
            }
            __result = text;
            return false;
        }
        catch (System.Exception ex)
        {
            // On any other failure the game's own description is used.
            OverExtendMod.Log.Error($"Description : {ex}");
            return true;
        }
    }
}

[HarmonyPatch(typeof(Il2CppContent.Scripts.Zenject.Systems.Perks.Systems.PerkModel),
    nameof(Il2CppContent.Scripts.Zenject.Systems.Perks.Systems.PerkModel.ItemType), MethodType.Getter)]
internal static class ItemTypePatch
{
    static void Postfix(Il2CppContent.Scripts.Zenject.Systems.Perks.Systems.PerkModel __instance,
        ref Il2CppContent.UI.Widgets.Chest.Scripts.IRewardable.RewardType __result)
    {
        // Only PowerUp is switched to Ability; every other reward type passes through unchanged.
        if (__result == Il2CppContent.UI.Widgets.Chest.Scripts.IRewardable.RewardType.PowerUp
            && LanneTra.OverExtend.OverExtendMod.Shown.ContainsKey(__instance.Pointer))
            __result = Il2CppContent.UI.Widgets.Chest.Scripts.IRewardable.RewardType.Ability;
    }
}
