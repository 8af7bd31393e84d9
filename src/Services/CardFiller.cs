/*
 * Turns perk cards that stand for a chosen Over Extend bonus into bonus cards, and puts back the
 * original footer of cards that are reused as ordinary game cards. Fill is called for one card and
 * looks up the card's perk model pointer in OverExtendMod.Shown. On a match it runs six
 * independent fill steps. The footer step stores the card's original state in Undo, keyed by the
 * card pointer, before changing anything. A later Fill on that card with a non-bonus model takes
 * the entry out and restores it. The first bonus card filled is also dumped to the log once.
 */
using Il2CppContent.Scripts.Zenject.Services.TextPostprocessor.Scripts;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks;
using Il2CppI2.Loc;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using LanneTra.OverExtend.Models;
using UnityEngine;
using UnityEngine.UI;

namespace LanneTra.OverExtend.Services;

/// <summary>
/// Remplit les cartes de bonus Over Extend et rend aux autres cartes leur pied d'origine.
/// </summary>
internal static class CardFiller
{
    /// <summary>Chaque étape de remplissage : une qui plante ne doit pas annuler les autres, une carte à moitié vide se voit.</summary>
    private static readonly string[] Steps = ["icône", "type", "nom", "description", "badge", "bas"];

    /// <summary>L'état d'une carte avant transformation, restauré quand elle redevient une carte du jeu.</summary>
    private static readonly Dictionary<nint, CardFooterState> Undo = [];

    /// <summary>
    /// Set after the first filled card and never reset here, so the card's UI tree is dumped only
    /// once while the process runs.
    /// </summary>
    private static bool _described;

    /// <summary>Vrai quand la carte est une des cartes de bonus qu'on a décidées.</summary>
    internal static bool Fill(PerkElement card)
    {
        PerkModel? model;
        Bonus    bonus;
        try
        {
            model = card.PerkModel;
            // A card that is not a bonus card but still has an Undo entry was a bonus card before.
            // Removing the entry both restores it and makes sure the restore happens only once.
            if (model is null || !OverExtendMod.Shown.TryGetValue(model.Pointer, out bonus))
            {
                if (Undo.Remove(card.Pointer, out CardFooterState state)) Restore(state);
                return false;
            }
        }
        catch (System.Exception ex)
        {
            // A failure while reading the model counts as "not a bonus card", so the caller keeps
            // the game's own handling.
            OverExtendMod.Log.Error($"Carte : {ex}");
            return false;
        }

        // Collects the names of the steps that succeeded, for the log line. If only the badge step
        // throws, the log reads "icône, type, nom, description, bas".
        List<string> done = new(Steps.Length);
        for (int step = 0; step < Steps.Length; step++)
        {
            // Each step has its own try, so a failing step is logged as a warning and the
            // remaining steps still run.
            try { RunStep(step, card, model, bonus); done.Add(Steps[step]); }
            catch (System.Exception ex) { OverExtendMod.Log.Warning($"Carte {model.Name}, {Steps[step]} : {ex.Message}"); }
        }
        // With the format +0.##;-0.##, a value of 1.5 prints as "+1.5", -2 prints as "-2", and 0
        // takes the first section and prints as "+0".
        OverExtendMod.Log.Msg($"Carte Over Extend remplie : {model.Name}, {bonus.Template.affectedStat} {bonus.Value:+0.##;-0.##} ({string.Join(", ", done)}).");
        DescribeOnce(card);
        return true;
    }

    /// <summary>
    /// The step index follows the order of Steps. The default branch is the footer, index 5.
    /// </summary>
    private static void RunStep(int step, PerkElement card, PerkModel model, Bonus bonus)
    {
        switch (step)
        {
            case 0:
                if (card.perkImage != null) card.perkImage.sprite = model.Icon;
                break;
            case 1:
                card.SetTypeTerm();
                break;
            case 2:
                card.SetNameTerm();
                break;
            case 3:
                Description(card, model, bonus);
                break;
            case 4:
                // An alpha of 0 hides the badge visually but leaves its object active.
                CanvasGroup? badge = card.synergyInfoWidget?.canvasGroup;
                if (badge is not null) badge.alpha = 0f;
                break;
            default:
                Footer(card);
                break;
        }
    }

    /// <summary>Le texte du bonus, passé par le processeur de texte du jeu comme celui des perks.</summary>
    private static void Description(PerkElement card, PerkModel model, Bonus bonus)
    {
        // The term is set on the Localize component and is also resolved at once, so the visible
        // text is written directly below.
        string term = Texts.Term(bonus);
        card.descriptionLocalize?.SetTerm(term);

        string raw = LanneTra.Data.Services.Localization.Get(term);
        TextPostprocessorService? post = card.LocalizationService?._textPostProcessorService;
        // When the card has no text post-processor, the raw localized string is shown unprocessed.
        string                     text = post is null ? raw : post.ProcessPerkText(model, raw, false, false);
        if (card.perkDescriptionText != null) card.perkDescriptionText.text = text;
    }

    /// <summary>Le pied n'affiche aucun niveau, seulement le texte de pied des cartes de bonus.</summary>
    private static void Footer(PerkElement card)
    {
        // LevelContent and DetailsText are optional and are skipped when absent. The level bar,
        // NewContent and NewText are required.
        GameObject?    levelBar      = card.levelProgressionWidget?.gameObject;
        GameObject?    levelContent  = levelBar?.transform.Find("LevelContent")?.gameObject;
        GameObject?    newContent    = levelBar?.transform.Find("NewContent")?.gameObject;
        Localize?      newText       = newContent?.transform.Find("NewText")?.GetComponent<Localize>();
        GameObject?    details       = card.transform.Find("BottomContent/DetailsText")?.gameObject;

        // Throwing makes the footer step fail, so it is logged as a warning and left out of the
        // steps that succeeded.
        if (levelBar == null || newContent == null || newText == null) throw new System.InvalidOperationException("NewContent/NewText introuvable");

        // The original state is captured only the first time. Refilling a card that is already a
        // bonus card must not overwrite it with bonus values, or Restore would bring back the
        // bonus footer.
        if (!Undo.ContainsKey(card.Pointer))
        {
            // Records activeSelf for the four objects. A missing object is stored as (null, false)
            // and is skipped on restore.
            List<(GameObject? go, bool state)> states = new[] { levelBar, levelContent, newContent, details }
                .Select(go => (go, state: go != null && go.activeSelf))
                .ToList();
            Undo[card.Pointer] = new CardFooterState(newText, newText.Term, states);
        }

        // The level bar stays visible, but its level content is swapped for NewContent, which
        // carries the bonus footer text.
        levelBar.SetActive(true);
        levelContent?.SetActive(false);
        newContent.SetActive(true);
        details?.SetActive(false);

        string footer = Texts.Footer();
        newText.SetTerm(footer);
        TMP_Text? label = newText.GetComponent<TMP_Text>();
        if (label is not null) label.text = LanneTra.Data.Services.Localization.Get(footer);
    }

    /// <summary>La carte redevient une carte du jeu : son pied d'origine.</summary>
    private static void Restore(CardFooterState state)
    {
        // Puts back the saved term, then the recorded active state of every object that still
        // exists.
        state.Localize.SetTerm(state.Term);
        foreach ((GameObject? go, bool active) in state.States) if (go != null) go.SetActive(active);
    }

    private static void DescribeOnce(PerkElement card)
    {
        if (_described) return;
        _described = true;
        // Dumps six levels of the card hierarchy. A failure here only logs a warning and does not
        // affect the filled card.
        try { OverExtendMod.Log.Msg(global::LanneTra.UI.Services.UiInspector.Describe(card, depth: 6)); }
        catch (System.Exception ex) { OverExtendMod.Log.Warning("Description de la carte : " + ex.Message); }
    }
}
