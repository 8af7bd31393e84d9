/*
 * Keeps a full-screen window of cards, one per entry of OverExtendMod.Totals, showing its icon,
 * times picked and summed stat lines. Tick is the per-frame driver. It rescans the game's menus
 * while any is missing and hands the active pause menu to PauseCard. It forces the window closed
 * when there are no totals or no level-up menu is visible. Otherwise it builds the window on first
 * use, refills the grid only when Signature's text changes, and refits after a refill or a reopen.
 * Fill rebuilds the cards through Card, Text and Place. Fit then sets every stat block to one font
 * size and scales the window down to the screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using Il2CppContent.UI.Menus.Pause.Scripts;
using Il2CppTMPro;
using LanneTra.UI.Services;
using LanneTra.Data.Services;
using LanneTra.OverExtend.Models;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LanneTra.OverExtend.Services;

/// <summary>Cards telling what each chosen bonus did.</summary>
internal static class RecapPanel
{
    static GameObject _root;
    static RectTransform _window;
    static GridLayoutGroup _grid;
    /// <summary>
    /// Signature of the last rendered content; null forces a refill on the next open tick.
    /// </summary>
    static string _shown;
    /// <summary>
    /// Unscaled time before which Scan does not search again.
    /// </summary>
    static float _nextScan;
    /// <summary>
    /// Set by Toggle; cleared by the backdrop, the close button and Tick's own checks.
    /// </summary>
    static bool _open;
    // Toutes les lignes de stats d'une grille : rendues à la même taille pour que les cartes soient identiques.
    static readonly List<TextMeshProUGUI> StatLabels = [];
    static readonly List<LevelUpMenu> LevelUps = [];
    static readonly List<PauseMenu> Pauses = [];
    /// <summary>
    /// Grid cell size for each card: 290 wide, 446 high.
    /// </summary>
    static readonly Vector2 CardSize = new(290, 446);
    /// <summary>
    /// Sprites loaded from embedded images, keyed by file name.
    /// </summary>
    static readonly Dictionary<string, Sprite> Sprites = [];
    #region Panel
    internal static void Toggle() => _open = !_open;

    /// <summary>Rebuild when totals change even while the window is open.</summary>
    internal static void Tick()
    {
        try
        {
            Scan();
            // Le cadre suit le menu pause actif.
            var pause = OverExtendMod.Totals.Count > 0
                ? Pauses.FirstOrDefault(m => m != null && m.gameObject.activeInHierarchy) : null;
            PauseCard.Update(pause);
            // The window can stay open only while a level-up menu is visible and there is
            // something to list.
            if (OverExtendMod.Totals.Count == 0 || !LevelUps.Any(m => m != null && m.IsVisible)) _open = false; // Fermée ici.
            if (!_open)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            if (_root == null) Create();
            var signature = Signature();
            // Any change in names, counts or stat lines changes the signature and triggers a
            // rebuild.
            var fresh = signature != _shown;
            if (fresh)
            {
                _shown = signature;
                Fill();
            }
            if (_root == null) return;
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
                _root.transform.SetAsLastSibling(); // Rendue au-dessus des menus.
                // A window that was inactive has no measured layout yet, so it is refitted.
                fresh = true;               // Pas encore mesurée.
            }
            if (fresh) Fit();
        }
        catch (Exception e)
        {
            OverExtendMod.Log.Warning("Récap : " + e.Message);
            // Dropping the references makes the next open tick build a new window and refill it;
            // the old object stays in the scene.
            _root = null;
            _shown = null;
        }
    }
    #endregion   

    #region Actor
    /// <summary>Look up the game's menus again while any is missing.</summary>
    static void Scan()
    {
        // Does nothing when there are no totals or the retry time has not come.
        if (OverExtendMod.Totals.Count == 0 || Time.unscaledTime < _nextScan) return;
        
        // On continue de chercher tant qu'il manque l'un ou l'autre.
        if (LevelUps.Count > 0 && Pauses.Count > 0 &&
            !LevelUps.Exists(m => m == null) && !Pauses.Exists(m => m == null)) return;
        
        // Searches at most every 5 seconds of unscaled time; a search at 12.0 means the next one
        // waits until 17.0.
        _nextScan = Time.unscaledTime + 5;
        // The true argument includes inactive menus, which are hidden until the game shows them.
        LevelUps.Clear(); LevelUps.AddRange(UnityEngine.Object.FindObjectsOfType<LevelUpMenu>(true));
        Pauses.Clear(); Pauses.AddRange(UnityEngine.Object.FindObjectsOfType<PauseMenu>(true));
    }

    /// <summary>Clear references after a close.</summary>
    internal static void Forget()
    {
        // Resetting the retry time lets the next Scan search at once.
        LevelUps.Clear(); Pauses.Clear(); _nextScan = 0;
    }

    /// <summary>Display label for a chosen technology.</summary>
    internal static string Name(TechTotal total)
    {
        string name;
        // A failed lookup, or a total with no tech id, falls back to the stored text.
        try { name = total.TechId.HasValue ? Localization.PlayerTechName(total.TechId.Value) : total.Fallback; }
        catch { name = total.Fallback; }
        // A blank localized name also falls back.
        return string.IsNullOrWhiteSpace(name) ? total.Fallback : name;
    }

    /// <summary>Render stat rows as localized lines.</summary>
    internal static IEnumerable<string> StatLines(TechTotal total) =>
        total.Stats.Select(s => Texts.StatName(s.Key) + " " + Texts.Value(s.Value.Value, s.Value.Mode));
    #endregion

    #region Build
    /// <summary>Summarize totals for cheap change detection.</summary>
    static string Signature() =>
        string.Join("|", OverExtendMod.Totals.Values.Select(t => $"{Name(t)} {t.Cards} {string.Join(",", StatLines(t))}"));

    /// <summary>Rebuild one row per selection.</summary>
    static void Fill()
    {
        if (_grid == null) return;
        var parent = _grid.transform;
        // Walks backward with an immediate destroy, so childCount shrinks as it goes and the old
        // cards are gone before new ones are added.
        for (var i = parent.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(parent.GetChild(i).gameObject);
        // Cleared so Fit sizes only the labels of the new cards.
        StatLabels.Clear();
        var count = OverExtendMod.Totals.Count;
        
        // Jusqu'à six améliorations sur une ligne, au-delà quatre colonnes : les cartes restent lisibles.
        _grid.constraintCount = Math.Max(1, count <= 6 ? count : 4);
        foreach (var total in OverExtendMod.Totals.Values) Card(parent, total);
    }

    /// <summary>One card for a selected technology.</summary>
    static void Card(Transform parent, TechTotal total)
    {
        var go = UiBuilder.CreateChild(parent, "Card");
        var background = go.AddComponent<Image>();
        background.raycastTarget = false;
        var sprite = Embedded("card.png", Vector4.zero);
        if (sprite != null) background.sprite = sprite; else background.color = GameStyle.PanelBackground;
        if (total.Icon != null)
        {
            // Zone ajustée au ratio de la bannière elle-même (icon_mask.png), avec masque :
            // l'icône la couvre sans déborder.
            var holder = UiBuilder.CreateChild(Place(UiBuilder.CreateChild(go.transform, "IconBox"),
                0.045f, 0.865f, 0.37f, 0.985f).transform, "IconMask");
            var mask = Embedded("icon_mask.png", Vector4.zero);
            var fit = holder.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // Fits the holder inside the area at the mask image's ratio, or 256:138 when that
            // image does not load.
            fit.aspectRatio = mask != null ? mask.rect.width / mask.rect.height : 256f / 138f;
            // Masque à la forme de la bannière.
            if (mask != null)
            {
                var frame = holder.AddComponent<Image>();
                frame.sprite = mask;
                frame.raycastTarget = false;
                // A Mask with a hidden graphic clips to the mask sprite's shape; without the
                // sprite, RectMask2D clips to the rectangle.
                holder.AddComponent<Mask>().showMaskGraphic = false;
            }
            else holder.AddComponent<RectMask2D>();
            var iconGo = UiBuilder.CreateChild(holder.transform, "Icon");
            Stretch(iconGo.GetComponent<RectTransform>());
            var icon = iconGo.AddComponent<Image>();
            icon.sprite = total.Icon;
            icon.raycastTarget = false;
            // L'icône couvre toute la bannière : pas de bande vide sur les côtés.
            var iconFit = iconGo.AddComponent<AspectRatioFitter>();
            // Envelope mode covers the whole holder at the icon's ratio, and the mask clips the
            // overflow.
            iconFit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            // The Max keeps a zero-height sprite from dividing by zero.
            iconFit.aspectRatio = total.Icon.rect.width / Mathf.Max(1, total.Icon.rect.height);
        }
        // Le compteur à droite de l'icône ; le nom est placé sous la bannière.
        var count = Text(go, "Count", $"×{total.Cards}", Color.white, 30, TextAlignmentOptions.Center,
            0.45f, 0.865f, 0.97f, 0.975f);
        count.fontStyle = FontStyles.Bold;
        var name = Text(go, "Name", Name(total), new Color32(214, 220, 230, 255), 26, TextAlignmentOptions.Center,
            0.05f, 0.73f, 0.95f, 0.855f);
        // Les noms longs sont réduits plutôt que de déborder.
        name.enableAutoSizing = true;
        name.fontSizeMin = 16;
        name.fontSizeMax = 26;
        var stats = Text(go, "Stats", string.Join("\n", StatLines(total)), GameStyle.Text, 22,
            TextAlignmentOptions.TopLeft, 0.09f, 0.05f, 0.92f, 0.69f);
        // Une ligne par stat, et la taille est réduite au plus serré du groupe dans Fit.
        stats.enableWordWrapping = false;
        stats.enableAutoSizing = true;
        stats.fontSizeMin = 14;
        stats.fontSizeMax = 22;
        stats.lineSpacing = 30;
        StatLabels.Add(stats);
    }

    /// <summary>One positioned label in a card.</summary>
    static TextMeshProUGUI Text(GameObject card, string name, string text, Color color, float size,
        TextAlignmentOptions alignment, float xMin, float yMin, float xMax, float yMax)
    {
        var label = UiBuilder.AddLabel(card.transform, name, text, color, size, alignment);
        label.richText = true;
        label.enableWordWrapping = true;
        // Text beyond its box is drawn anyway rather than cut off.
        label.overflowMode = TextOverflowModes.Overflow;
        label.raycastTarget = false;
        Place(label.gameObject, xMin, yMin, xMax, yMax);
        return label;
    }

    /// <summary>
    /// Place an element by fractions of its parent, outside any layout.
    /// </summary>
    static GameObject Place(GameObject go, float xMin, float yMin, float xMax, float yMax)
    {
        (go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>()).ignoreLayout = true;
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(xMin, yMin);
        rect.anchorMax = new Vector2(xMax, yMax);
        // Zero offsets make the rectangle match the anchor fractions exactly.
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return go;
    }

    /// <summary>
    /// Cards may exceed the screen. Scale the whole panel down, but only when it
    /// needs it (never up) and keep a small margin.
    /// </summary>
    static void Fit()
    {
        if (_window == null || _root == null) return;
        // Measures at scale 1 so the rect sizes below are unscaled.
        _window.localScale = Vector3.one; // Mesure à l'échelle 1.
        // Forces the grid and size fitter to lay out now instead of at the end of the frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_window);
        // Une taille pour tous, celle du plus serré : une carte n'est jamais plus petite que les autres.
        var common = float.MaxValue;
        foreach (var label in StatLabels)
        {
            label.enableAutoSizing = true;
            // Runs auto sizing now; with sizes of 22, 18 and 20, every stat block becomes 18.
            label.ForceMeshUpdate();
            common = Mathf.Min(common, label.fontSize);
        }
        foreach (var label in StatLabels)
        {
            // Auto sizing is turned off so each label keeps the shared size instead of picking its
            // own again.
            label.enableAutoSizing = false;
            label.fontSize = common;
        }
        var screen = _root.GetComponent<RectTransform>().rect;
        // Leaves a 6% vertical and 4% horizontal margin and never goes above 1. A 1300-high window
        // on a 1080-high root scales to about 0.78.
        var scale = Mathf.Min(1f, screen.height * 0.94f / Mathf.Max(1, _window.rect.height),
            screen.width * 0.96f / Mathf.Max(1, _window.rect.width));
        _window.localScale = new Vector3(scale, scale, 1f);
    }
    #endregion

    #region Helpers
    /// <summary>Build the backdrop, window, grid and close button.</summary>
    static void Create()
    {
        // Une fenêtre neuve n'a pas encore de cartes : elle est remplie au même tour.
        _shown = null;
        // Ancré au plein écran.
        _root = UiBuilder.CreateChild(UiBuilder.Canvas.transform, "LanneTra.OverExtend.Recap");
        // The root fills the whole canvas.
        Stretch(_root.GetComponent<RectTransform>());
        var backdrop = UiBuilder.CreateChild(_root.transform, "Backdrop");
        Stretch(backdrop.GetComponent<RectTransform>());
        // Voile sombre : le menu dessous reste tout juste lisible, la fenêtre se détache clairement.
        UiBuilder.AddBackground(backdrop, new Color(0, 0, 0, 0.8f));
        // A click on the dark area outside the window closes it.
        backdrop.AddComponent<Button>().onClick.AddListener(new Action(() => _open = false));

        // Fenêtre ancrée : reste centrée dans n'importe quel parent.
        _window = UiBuilder.CreateChild(_root.transform, "Window").GetComponent<RectTransform>();
        // Pivot and both anchors at the center keep the window centered as it resizes.
        _window.pivot = _window.anchorMin = _window.anchorMax = new Vector2(0.5f, 0.5f);
        // Fond opaque en repli, remplacé par le cadre embarqué s'il est disponible.
        var background = GameStyle.PanelBackground;
        var backing = UiBuilder.AddBackground(_window.gameObject, new Color(background.r, background.g, background.b, 1f));
        // Border of 48 on every side for 9-slicing.
        var frame = Embedded("popup.png", new Vector4(48, 48, 48, 48));
        if (frame != null)
        {
            backing.sprite = frame;
            backing.type = Image.Type.Sliced; // Coins nets quel que soit le nombre de cartes.
            // White leaves the sprite's own colors untinted.
            backing.color = Color.white;
        }
        // La fenêtre grandit de ses cartes ; son cadre la suit sans échelle qui le réduirait.
        var layout = _window.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(64, 64, 52, 52);
        layout.spacing = 24;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;
        var fit = _window.gameObject.AddComponent<ContentSizeFitter>();
        // Preferred size on both axes makes the window grow with its title, grid and button.
        fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var title = UiBuilder.AddLabel(_window, "Title", Texts.Button, GameStyle.Accent, 44, TextAlignmentOptions.Center);
        title.fontStyle = FontStyles.Bold;
        Width(title, preferred: 600);
        // Nombre de colonnes fixé dans Fill.
        _grid = UiBuilder.CreateChild(_window, "Cards").AddComponent<GridLayoutGroup>();
        _grid.cellSize = CardSize;
        _grid.spacing = new Vector2(22, 22);
        // The column count itself is set in Fill, by the number of totals.
        _grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        _grid.childAlignment = TextAnchor.UpperCenter;
        _grid.startAxis = GridLayoutGroup.Axis.Horizontal;

        // Même bouton que partout ailleurs dans LanneTra ; hauteur proche de celle du jeu.
        var close = UiControls.Button(_window, Texts.Close, () => _open = false);
        var closeLayout = Width(close, preferred: 340);
        // The same value for minimum and preferred height holds the button at 64.
        closeLayout.minHeight = closeLayout.preferredHeight = 64;
        var captionLabel = close.GetComponentInChildren<TextMeshProUGUI>(true);
        if (captionLabel != null) captionLabel.fontSize = 30;

    }

    /// <summary>Set width constraints on a layout element.</summary>
    static LayoutElement Width(Component c, float flexible = 0, float preferred = -1)
    {
        var layout = c.GetComponent<LayoutElement>() ?? c.gameObject.AddComponent<LayoutElement>();
        layout.flexibleWidth = flexible; layout.preferredWidth = preferred;
        return layout;
    }

    /// <summary>Embedded 9-slice sprite, loaded once.</summary>
    static Sprite Embedded(string file, Vector4 border)
    {
        // A cached sprite that has been destroyed compares equal to null and is loaded again.
        if (Sprites.TryGetValue(file, out var cached) && cached != null) return cached;
        var texture = UiImages.LoadTexture(typeof(RecapPanel).Assembly, file);  
        if (texture == null) return null;
        texture.wrapMode = TextureWrapMode.Clamp; // Sinon la bordure se reboucle sur le bord opposé.
        // Pivot at the center, 100 pixels per unit and a full-rect mesh, with the given border for
        // slicing.
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
        // HideAndDontSave keeps the sprite out of the hierarchy and out of scene unloading, so the
        // cache stays valid.
        sprite.hideFlags = HideFlags.HideAndDontSave; return Sprites[file] = sprite;
    }

    /// <summary>
    /// Makes the rectangle fill its parent exactly.
    /// </summary>
    static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }

    #endregion

}
