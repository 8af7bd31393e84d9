/*
 * Stand-in for Unity's UI, events and event system, TextMeshPro and I2 localization: components
 * that hold the values set on them, buttons that call their listeners, texts that estimate their
 * size from length, lines and font size, and localized labels that follow the current language.
 */
using UnityEngine;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new();
        public void AddListener(Action listener) => _listeners.Add(listener);
        public void Invoke() { foreach (Action listener in _listeners.ToList()) listener(); }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Behaviour
    {
        public static EventSystem? current { get; set; }
        public GameObject? currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject? selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Material? material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite? sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor, disabledColor; }
    public struct SpriteState { public Sprite? highlightedSprite, pressedSprite, disabledSprite; }

    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; }
        public SpriteState spriteState { get; set; }
    }

    public class Button : Selectable
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public sealed class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
    }

    public class HorizontalOrVerticalLayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new(0, 0, 0, 0);
        public float spacing { get; set; }
        public TextAnchor childAlignment { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
    }

    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public sealed class GridLayoutGroup : Behaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public enum Axis { Horizontal, Vertical }
        public Vector2 cellSize { get; set; }
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; }
        public TextAnchor childAlignment { get; set; }
        public Axis startAxis { get; set; }
    }

    public sealed class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public sealed class AspectRatioFitter : Behaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public sealed class Mask : Behaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public sealed class RectMask2D : Behaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>No layout engine here: sizes stay as they were set.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public float lineSpacing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
        public TMP_FontAsset? font { get; set; }
        public Material? fontSharedMaterial { get; set; }

        /// <summary>Estimate: a character is half the font size wide, a line 1.2 times its height.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width, fontSize);

        private Vector2 Measure(string text, float width, float size)
        {
            string[] lines = System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n');
            float widest = lines.Max(l => l.Length) * size * 0.5f;
            int count = lines.Sum(l => enableWordWrapping && width > 0 ? Math.Max(1, (int)Math.Ceiling(l.Length * size * 0.5f / width)) : 1);
            return new Vector2(enableWordWrapping && width > 0 ? Math.Min(widest, width) : widest, count * size * 1.2f);
        }

        /// <summary>With auto sizing, the largest size from fontSizeMax down whose text fits the box.</summary>
        public void ForceMeshUpdate()
        {
            // Without auto sizing this does nothing here, whereas TextMeshPro would still
            // regenerate the text mesh.
            if (!enableAutoSizing) return;
            Rect box = rectTransform.rect;
            float size = fontSizeMax;
            for (; size > fontSizeMin; size--)
            {
                Vector2 need = Measure(text, box.width, size);
                if (need.y <= box.height && need.x <= box.width) break;
            }
            fontSize = Math.Max(size, fontSizeMin);
        }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}

namespace Il2CppI2.Loc
{
    /// <summary>The terms of every language, and the language shown.</summary>
    public static class LocalizationManager
    {
        private static readonly Dictionary<(string Term, string Language), string> Texts = new();
        private static string _language = "English";

        public static string CurrentLanguage
        {
            get => _language;
            set
            {
                _language = value;
                foreach (Localize localize in Resources.FindObjectsOfTypeAll<Localize>()) localize.OnLocalize();
            }
        }

        public static void AddTranslation(string term, string language, string text) => Texts[(term, language)] = text;

        /// <summary>The term's text in the current language, or null when it has none.</summary>
        public static string? GetTranslation(string term) => Texts.GetValueOrDefault((term, _language));
    }

    /// <summary>Shows its term's text, in the current language, on the text beside it.</summary>
    public sealed class Localize : MonoBehaviour
    {
        public string Term { get; private set; } = "";

        public void SetTerm(string term)
        {
            Term = term;
            OnLocalize();
        }

        public void OnLocalize()
        {
            // Only a TMP_Text on the same object receives the translation here. I2's Localize can
            // also drive other targets, such as legacy UI Text or images.
            if (GetComponent<Il2CppTMPro.TMP_Text>() is { } label && LocalizationManager.GetTranslation(Term) is { } text)
                label.text = text;
        }
    }
}
