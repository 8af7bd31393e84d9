/*
 * Manages the Over Extend, random-pick and recap buttons. They are created once as siblings of the
 * reroll button and are found again by name on later level-ups. Show runs on every level-up and
 * sets each button's visibility from its flag. It also disarms each button and resets its label.
 * Buttons that need confirmation use the Armed set: the first click switches the label to a
 * confirmation text, and the second click hides the button and runs the action. When a button is
 * created, Dress copies the reroll button's look onto it.
 */
namespace LanneTra.OverExtend.Services;

using Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems;
using Il2CppContent.UI.Buttons.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Interfaces;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using LanneTra.UI.Services;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Les boutons Over Extend, tirage aléatoire et récapitulatif, posés à côté du bouton de relance et habillés comme lui.
/// </summary>
internal static class MenuButtons
{
    /// <summary>
    /// These names are also how existing buttons are found under the reroll button's parent, so
    /// they must stay distinct among its children.
    /// </summary>
    private const string OverExtendName = "LanneTra.OverExtend.Button";
    private const string RandomName     = "LanneTra.OverExtend.Random";
    private const string RecapName      = "LanneTra.OverExtend.RecapButton";

    /// <summary>Le bouton de relance n'est décrit dans le journal qu'une fois.</summary>
    private static bool _described;

    /// <summary>Les boutons armés : un premier clic demande confirmation, le second agit.</summary>
    private static readonly HashSet<string> Armed = [];

    /// <summary>Affiche les boutons demandés et cache les autres.</summary>
    internal static void Show(LevelUpMenu menu, bool overExtend, bool random, bool recap)
    {
        Show(menu, OverExtendName, Texts.Button, overExtend, () =>
        {
            // If the menu has no stats model, the click does nothing.
            if (menu.IngameStatsModel is not { } stats) return;
            OverExtendMod.Activate(stats);
            menu.DisplayOptionPerks(LevelUpMenu.RollSource.OverExtend);
        });
        Show(menu, RandomName, Texts.Random, random, () =>
        {
            if (menu.IngameStatsModel is not { } stats) return;
            OverExtendMod.ActivateRandom(stats);
            // The chosen option is passed to the menu's listener as if the player had clicked it.
            // A null pick does nothing.
            ILevelUpDisplayable? pick = OverExtendMod.RandomOption(stats);
            if (pick is not null) menu.Listener?.OnNewElementClicked(pick);
        });
        // The recap toggles on a single click, with no confirmation.
        Show(menu, RecapName, Texts.Recap, recap, RecapPanel.Toggle, confirm: false);
    }

    /// <summary>Crée le bouton au besoin, le désarme, puis règle son libellé et sa visibilité.</summary>
    private static void Show(LevelUpMenu menu, string name, string text, bool visible, System.Action onConfirm, bool confirm = true)
    {
        ValuableButton? reroll = menu.rerollButton;
        // Without a reroll button there is no parent to attach to, so no button is created or
        // changed.
        if (reroll == null) return;
        Transform? host = reroll.transform.parent;
        if (host is null) return;

        Transform? button = host.Find(name);
        // A button that does not exist yet is only created when it should be visible.
        if (button is null && !visible) return;

        GameObject go = button?.gameObject ?? Create(name, text, reroll.GetComponent<RectTransform>(), host, onConfirm, confirm);
        // Disarming here, followed by SetLabel, restores the normal label if the button was left
        // waiting for confirmation.
        Armed.Remove(name);
        SetLabel(go, text);
        go.SetActive(visible);
    }

    /// <summary>Au moins 230 × 60 et à la taille de la relance, posé en dernier dans son parent ;
    /// avec confirmation, le premier clic arme et le second exécute.</summary>
    private static GameObject Create(string name, string text, RectTransform reroll, Transform parent,
                                     System.Action onConfirm, bool confirm)
    {
        // The variable is assigned before the lambda is created, so the closure can refer to the
        // button it belongs to. Any click comes after the assignment completes.
        GameObject go = null!;
        go = UiControls.Button(parent, text, () =>
        {
            // Clears the selected UI object at the start of every click.
            EventSystem.current?.SetSelectedGameObject(null);
            if (!confirm) { onConfirm(); return; }
            // HashSet.Add returns true only on the first click, which arms the button and shows
            // the confirmation label. The second click finds the name already present and goes on.
            if (Armed.Add(name)) { SetLabel(go, Texts.Confirm); return; }
            Armed.Remove(name);
            // The button is hidden before the action runs, so it cannot be clicked again. The next
            // Show sets its visibility.
            go.SetActive(false);
            onConfirm();
        }).gameObject;
        go.name = name;

        // A reroll button of 200 × 80 gives a button of 230 × 80; one of 300 × 50 gives 300 × 60.
        Vector2 size = new(MathF.Max(reroll.rect.width, 230f), MathF.Max(reroll.rect.height, 60f));
        LayoutElement layout = go.GetComponent<LayoutElement>();
        layout.flexibleWidth = 0f;
        layout.minWidth = layout.preferredWidth = size.x;
        layout.minHeight = layout.preferredHeight = size.y;
        go.GetComponent<RectTransform>().sizeDelta = size;
        // Placed after its siblings, including the reroll button, in the parent's order.
        go.transform.SetAsLastSibling();
        Dress(go, reroll);
        return go;
    }

    /// <summary>Reprend le fond, les couleurs de transition et la police du bouton de relance ;
    /// la police vient de son texte le plus long.</summary>
    private static void Dress(GameObject go, RectTransform reroll)
    {
        try
        {
            // The reroll button's hierarchy is logged four levels deep, once.
            if (!_described) { _described = true; OverExtendMod.Log.Msg("Bouton Relance :\n" + UiInspector.Describe(reroll, depth: 4)); }

            Image source = reroll.GetComponent<Image>();
            if (source is not null)
            {
                Image fill = go.GetComponent<Image>();
                if (fill is not null)
                {
                    fill.sprite = source.sprite;
                    fill.type = source.type;
                    fill.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
                    fill.color = source.color;
                    fill.material = source.material;
                    Transform stroke = go.transform.Find("Stroke");
                    // The button's own Stroke child is removed, so only the copied background
                    // shows.
                    if (stroke is not null) Object.Destroy(stroke.gameObject);
                }
            }

            Button? twin = reroll.GetComponent<Button>();
            if (twin is not null)
            {
                if (go.GetComponent<Button>() is { } button)
                {
                    button.transition = twin.transition;
                    button.colors = twin.colors;
                    button.spriteState = twin.spriteState;
                }
            }

            // The reroll child with the longest text is taken as the font model. Among "x2" and
            // "Reroll", it would pick "Reroll".
            TextMeshProUGUI? letter = reroll.GetComponentsInChildren<TextMeshProUGUI>(true)
                .OrderByDescending(t => t.text?.Length ?? 0).FirstOrDefault();
            if (letter is not null)
            {
                TextMeshProUGUI? label = go.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label is not null)
                {
                    label.font = letter.font;
                    label.fontSharedMaterial = letter.fontSharedMaterial;
                    label.fontSize = letter.fontSize;
                    label.fontStyle = letter.fontStyle;
                    label.color = letter.color;
                    label.enableAutoSizing = true;
                    label.fontSizeMax = letter.fontSize;
                    // Auto-sizing lets long labels shrink to 60% of the reroll font size. A size
                    // of 40 gives a range from 24 to 40.
                    label.fontSizeMin = letter.fontSize * 0.6f;
                }
            }
        }
        catch (System.Exception ex) { OverExtendMod.Log.Warning("Habillage du bouton : " + ex.Message); }
    }

    private static void SetLabel(GameObject go, string text)
    {
        // Inactive children are searched too, so the label is found even while the button is
        // hidden.
        TextMeshProUGUI? label = go.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label is not null) label.text = text;
    }
}
