/*
 * UI helpers the LanneTra mods share: a text dump of a hierarchy, the mod's overlay canvas and
 * its children, labels, backgrounds and buttons, textures embedded in the mod, and its colours.
 */
using System.Reflection;
using System.Text;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanneTra.UI.Services;

public static class UiInspector
{
    /// <summary>La hiérarchie sous l'objet du composant : noms, état actif, composants, textes.</summary>
    public static string Describe(Component component, int depth)
    {
        var text = new StringBuilder();
        void Walk(Transform t, int level)
        {
            string texts = t.GetComponent<TMP_Text>() is { } label ? $"« {label.text} »" : "";
            string types = string.Join(", ", t.GetComponents<Component>().Select(c => c.GetType().Name));
            text.AppendLine($"{new string(' ', 2 * level)}{t.name} [{(t.gameObject.activeSelf ? "actif" : "inactif")}] ({types}) {texts}".TrimEnd());
            if (level < depth) for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), level + 1);
        }
        Walk(component.transform, 0);
        return text.ToString().TrimEnd();
    }
}

public static class UiBuilder
{
    private static Canvas? _canvas;

    /// <summary>Le canvas du mod, par-dessus le jeu, créé une fois.</summary>
    public static Canvas Canvas
    {
        get
        {
            if (_canvas != null) return _canvas!;
            _canvas = new GameObject("LanneTra.Canvas", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 1000;
            RectTransform rect = (RectTransform)_canvas.transform;
            (rect.anchorMin, rect.anchorMax, rect.sizeDelta) = (Vector2.zero, Vector2.one, Vector2.zero);
            return _canvas;
        }
    }

    /// <summary>Un objet avec RectTransform sous parent.</summary>
    public static GameObject CreateChild(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    public static TextMeshProUGUI AddLabel(Transform parent, string name, string text, Color color, float size, TextAlignmentOptions alignment)
    {
        TextMeshProUGUI label = CreateChild(parent, name).AddComponent<TextMeshProUGUI>();
        (label.text, label.color, label.fontSize, label.alignment) = (text, color, size, alignment);
        return label;
    }

    public static Image AddBackground(GameObject go, Color color)
    {
        Image image = go.AddComponent<Image>();
        image.color = color;
        return image;
    }
}

public static class UiControls
{
    /// <summary>Un bouton : fond, contour « Stroke », libellé et élément de layout.</summary>
    public static Button Button(Transform parent, string text, Action onClick)
    {
        GameObject go = UiBuilder.CreateChild(parent, "Button");
        UiBuilder.AddBackground(go, GameStyle.PanelBackground);
        Button button = go.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        go.AddComponent<LayoutElement>();
        UiBuilder.AddBackground(UiBuilder.CreateChild(go.transform, "Stroke"), GameStyle.Accent).raycastTarget = false;
        UiBuilder.AddLabel(go.transform, "Label", text, GameStyle.Text, 28, TextAlignmentOptions.Center).raycastTarget = false;
        return button;
    }
}

public static class UiImages
{
    /// <summary>La texture de la ressource embarquée qui finit par file, null si elle manque.</summary>
    public static Texture2D? LoadTexture(Assembly assembly, string file)
    {
        string? resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(file, StringComparison.OrdinalIgnoreCase));
        using Stream? stream = resource == null ? null : assembly.GetManifestResourceStream(resource);
        if (stream == null) return null;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        var texture = new Texture2D(2, 2) { name = file };
        return texture.LoadImage(bytes.ToArray()) ? texture : null;
    }
}

/// <summary>Les couleurs des menus du jeu.</summary>
public static class GameStyle
{
    public static Color PanelBackground => new Color32(44, 49, 75, 235);
    public static Color Text => new Color32(230, 232, 240, 255);
    public static Color Accent => new Color32(255, 196, 64, 255);
}
