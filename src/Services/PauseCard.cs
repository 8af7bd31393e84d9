/*
 * Clones the pause menu's description card so longer text can be shown beside it, then grows the
 * copy to fit that text. Create copies the card one card-width plus a gap to the right, outside
 * the menu's layout. It gives the copy its own sorting canvas one step above the menu and adds two
 * colored slices behind it. It also records the copy's title and body labels and the base sizes
 * and positions of the card and body. Grow always enlarges from those recorded bases, so Create
 * must run first, and calling Grow again does not add up the growth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using Il2CppContent.UI.Menus.Pause.Scripts;
using Il2CppContent.UI.Widgets.PerkInfo.TechInfo;
using Il2CppTMPro;
using MelonLoader;
using LanneTra.OverExtend.Models;
using LanneTra.Services;
using LanneTra.UI.Services;
using UnityEngine;
using UnityEngine.UI;

namespace LanneTra.OverExtend.Services;

/// <summary>Extra description card shown beside the pause menu's own.</summary>
internal static class PauseCard
{
    /// <summary>
    /// Keyed by the pause card widget's pointer; each value is the pointer and name of the perk it shows.
    /// </summary>
    internal static readonly Dictionary<IntPtr, (IntPtr Perk, string Name)> Shown = [];
    static GameObject _card;
    static TMP_Text _title, _body;
    /// <summary>
    /// Base sizes and positions taken once in Create; Grow adds its growth to these, never to the
    /// current values.
    /// </summary>
    static Vector2 _cardSize, _cardPos, _bodySize, _bodyPos;
    static IntPtr _menu;
    static string _state;
    /// <summary>
    /// Horizontal gap, in canvas units, between the game's card and the copy.
    /// </summary>
    const float PanelGap = 71f;

    /// <summary>
    /// Follows the active pause menu: the copy shows the recap of the technique the game's card
    /// shows, and hides when there is no menu or that technique received no card.
    /// </summary>
    internal static void Update(PauseMenu? menu)
    {
        if (menu == null)
        {
            if (_card != null && _card.activeSelf) _card.SetActive(false);
            return;
        }
        if (menu.Pointer != _menu)
        {
            Create(menu);
            _state = null;
        }
        if (_card == null) return;
        var widget = menu.perkCardWidget;
        TechTotal? total = null;
        if (widget != null && Shown.TryGetValue(widget.Pointer, out var shown))
            OverExtendMod.Totals.TryGetValue(shown.Perk, out total);
        if (total == null)
        {
            if (_card.activeSelf) _card.SetActive(false);
            return;
        }
        if (!_card.activeSelf) _card.SetActive(true);
        var title = $"{RecapPanel.Name(total)} ×{total.Cards}";
        var body = string.Join("\n", RecapPanel.StatLines(total));
        if (title + "\n" + body == _state) return;
        _state = title + "\n" + body;
        if (_title != null) _title.text = title;
        if (_body != null) _body.text = body;
        Grow();
    }

    /// <summary>Clone the pause menu's description card beside it.</summary>
    static void Create(PauseMenu menu)
    {
        // Destroy only takes effect at the end of the frame, so the field is cleared at once so
        // that no later step sees the old copy.
        if (_card != null) UnityEngine.Object.Destroy(_card);
        _card = null;
        _menu = menu.Pointer;
        var template = menu.perkCardWidget;
        if (template == null) { OverExtendMod.Log.Warning("Menu pause sans cadre de description."); return; }
        OverExtendMod.Log.Msg("Cadre de description du menu pause :\n" +
            UiInspector.Describe(template, 4));
        // The names are read from the template before cloning so the matching children can be
        // found in the copy by name.
        var titleName = template.nameLocalize != null ? template.nameLocalize.gameObject.name : null;
        var bodyName = template.descriptionText != null ? template.descriptionText.gameObject.name : null;
        var infoName = template.perkInfoWidget != null ? template.perkInfoWidget.gameObject.name : null;
        var iconName = template.perkIcon != null ? template.perkIcon.gameObject.name : null;
        var card = MenuCloner.Clone(template, template.transform.parent, "LanneTra.OverExtend.PauseCard");
        // Returns null when the name is null or no child of that name carries a text component.
        TMP_Text Find(string name) => name == null ? null :
            card.transform.FindChildRecursive(name)?.GetComponent<TMP_Text>();
        // If cloning fails, _card stays null and Grow does nothing.
        if (card == null) return;
        // Removes the card widget scripts from the copy, so only this class drives its labels.
        foreach (var widget in card.GetComponentsInChildren<PerkCardWidget>(true))
        {
            UnityEngine.Object.Destroy(widget);
        }
        var layout = card.GetComponent<LayoutElement>() ?? card.AddComponent<LayoutElement>();
        layout.ignoreLayout = true; // Hors du layout vertical du menu.
        var source = template.GetComponent<RectTransform>();
        var rect = card.GetComponent<RectTransform>();
        rect.anchorMin = source.anchorMin;
        rect.anchorMax = source.anchorMax;
        rect.pivot = source.pivot;
        rect.sizeDelta = source.sizeDelta;
        // Shifts the copy right by the game card's width plus the gap; a 400-wide card puts the
        // copy 471 units to the right.
        rect.anchoredPosition = source.anchoredPosition + new Vector2(source.rect.width + PanelGap, 0);
        InFront(card, template);
        // Frame reaches 39 past each side, 14 above and 22 below; Inner reaches 12, 4 and 6, so a
        // band of Frame shows around Inner.
        Layer(card, "Frame", new Color32(67, 74, 104, 255), 39, 14, 22);
        Layer(card, "Inner", new Color32(44, 49, 75, 255), 12, 4, 6);
        _title = Find(titleName);
        _body = Find(bodyName);
        // Détail d'arme et icône : non localisés, masqués.
        foreach (var name in new[] { infoName, iconName }.Where(n => n != null))
        {
            var child = card.transform.FindChildRecursive(name);
            // Skips the card root so a name match can never hide the whole copy.
            if (child != null && child != card.transform) child.gameObject.SetActive(false);
        }
        // Les autres textes du modèle sont vidés.
        foreach (var text in card.GetComponentsInChildren<TMP_Text>(true))
            if (text != _title && text != _body) text.text = "";
        if (_title == null || _body == null)
            OverExtendMod.Log.Warning($"Cadre du menu pause : titre {(_title == null ? "introuvable" : "trouvé")}, " +
                $"description {(_body == null ? "introuvable" : "trouvée")}.");
        if (_body != null && template.descriptionText != null)
        {
            // With auto sizing off, the preferred height Grow measures matches the game's fixed
            // font size.
            _body.enableAutoSizing = false; // Taille copiée telle quelle sur le jeu.
            _body.fontSize = template.descriptionText.fontSize;
            _bodySize = _body.rectTransform.sizeDelta;
            _bodyPos = _body.rectTransform.anchoredPosition;
        }
        // Recorded after positioning, so these are the bases Grow enlarges from.
        _cardSize = rect.sizeDelta;
        _cardPos = rect.anchoredPosition;
        _card = card;
    }

    /// <summary>Grow the card by how much the extended text overflows it.</summary>
    static void Grow()
    {
        if (_card == null || _body == null) return;
        var cardRect = _card.GetComponent<RectTransform>();
        var bodyRect = _body.rectTransform;
        // Differing vertical anchors mean the body stretches with the card, so its height already
        // follows the card's.
        var stretched = !Mathf.Approximately(bodyRect.anchorMin.y, bodyRect.anchorMax.y);
        // Hauteur du texte sans l'agrandissement déjà appliqué.
        float available = bodyRect.rect.height - (stretched ?
            cardRect.sizeDelta.y - _cardSize.y : bodyRect.sizeDelta.y - _bodySize.y);
        // Zero height leaves the height unbounded, so this is the full height the text needs at
        // the body's current width.
        float wanted = _body.GetPreferredValues(_body.text, bodyRect.rect.width, 0f).y;
        // The card never shrinks below its base size; short text gives zero growth.
        float grow = Mathf.Max(0f, wanted - available);
        // Le haut reste en place ; la zone étirable suit avec son ancrage.
        cardRect.sizeDelta = _cardSize + new Vector2(0f, grow);
        // Moving down by growth times (1 − pivot) keeps the top edge fixed. With pivot 0.5 and 100
        // of growth, the card moves down 50.
        cardRect.anchoredPosition = _cardPos - new Vector2(0f, grow * (1f - cardRect.pivot.y));
        if (!stretched)
        {
            bodyRect.sizeDelta = _bodySize + new Vector2(0f, grow);
            // With pivot 0.5 and a top anchor of 1, the body moves down by half its growth, so its
            // top edge stays in place.
            bodyRect.anchoredPosition = _bodyPos + new Vector2(0f, grow * (bodyRect.pivot.y - bodyRect.anchorMin.y));
        }
    }

    /// <summary>Render the card above the game menu.</summary>
    static void InFront(GameObject card, Component source)
    {
        // The nearest canvas above the game's card supplies the sorting layer and order to beat.
        var canvas = source.GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            OverExtendMod.Log.Warning("Cadre du menu pause : pas de canvas parent, ordre d'affichage laissé au jeu.");
            return;
        }
        var own = card.GetComponent<Canvas>() ?? card.AddComponent<Canvas>();
        if (own == null) return;
        own.overrideSorting = true;
        own.sortingLayerID = canvas.sortingLayerID;
        // Same sorting layer, one order higher, so the copy draws over the menu.
        own.sortingOrder = canvas.sortingOrder + 1;
    }

    /// <summary>Add a slightly larger background slice behind the cloned panel.</summary>
    static void Layer(GameObject card, string name, Color color, float side, float top, float bottom)
    {
        var go = UiBuilder.CreateChild(card.transform, "LanneTra.OverExtend." + name);
        go.AddComponent<LayoutElement>().ignoreLayout = true; // Hors du layout du cadre.
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Negative minimum offsets and positive maximum offsets push the slice past every edge of
        // the copy.
        rect.offsetMin = new Vector2(-side, -bottom); // Dépasse du clone dans chaque direction.
        rect.offsetMax = new Vector2(side, top);
        var image = go.AddComponent<Image>();
        image.color = color;
        // The slice never catches clicks meant for the menu.
        image.raycastTarget = false;
        // Frame goes first and Inner second, so Inner draws over Frame and both draw under the
        // copy's content.
        go.transform.SetSiblingIndex(name == "Frame" ? 0 : 1); // Derrière le texte du clone.
    }
}
