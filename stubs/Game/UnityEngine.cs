/*
 * Stand-in for the Unity engine, as far as the mod and the stand-in game call it: objects that
 * compare equal to null once destroyed, a GameObject tree with components, RectTransform maths,
 * copies by Instantiate, the scene searches, time and random numbers. No renderer.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    /// <summary>Every object alive, scene objects and assets alike.</summary>
    private static readonly List<Object> Live = new();
    private bool _destroyed;
    private string _name = "";

    public Object() { lock (Live) Live.Add(this); }

    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }

    public static bool operator ==(Object? a, Object? b)
        => a is null ? b is null || b._destroyed : b is null ? a._destroyed : ReferenceEquals(a, b);
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public static implicit operator bool(Object? o) => o != null;
    public override bool Equals(object? other) => other is Object o ? this == o : other is null && _destroyed;
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Destroy acts at once here. In Unity it is deferred to the end of the frame, so the object
    /// still compares unequal to null until then.
    /// </summary>
    public static void Destroy(Object? o) => DestroyImmediate(o);

    public static void DestroyImmediate(Object? o)
    {
        if (o == null) return;
        o!._destroyed = true;
        lock (Live) Live.Remove(o);
        o.OnDestroyed();
    }

    private protected virtual void OnDestroyed() { }

    /// <summary>A copy of the object's tree; references inside the tree point into the copy.</summary>
    public static T Instantiate<T>(T original, Transform? parent, bool worldPositionStays) where T : Object
    {
        // The copy keeps the source's name here, where Unity adds "(Clone)" to the name of the
        // copied root.
        GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
        var copies = new Dictionary<Object, Object>();
        GameObject copy = source.CopyTree(copies);
        foreach (Component component in copy.GetComponentsInChildren<Component>(true)) component.Remap(copies);
        copy.transform.SetParent(parent, worldPositionStays);
        return (T)copies[original];
    }

    /// <summary>
    /// Only components are matched here, so asking for GameObject gives an empty array. Unity's
    /// FindObjectsOfType would return the GameObjects themselves.
    /// </summary>
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        => All<T>().Where(o => o is Component c && (includeInactive || c.gameObject.activeInHierarchy)).ToArray();

    internal static T[] All<T>() where T : Object { lock (Live) return Live.OfType<T>().ToArray(); }

    /// <summary>A fresh object with this one's fields, and its own pointer.</summary>
    private protected Object CloneFields()
    {
        var clone = (Object)MemberwiseClone();
        clone.Renew();
        lock (Live) Live.Add(clone);
        return clone;
    }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
}

public class ScriptableObject : Object { }

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T? GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);

    public T? GetComponentInParent<T>() where T : class
    {
        for (Transform? t = transform; t != null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } found) return found;
        return null;
    }

    private protected override void OnDestroyed() => gameObject.Components.Remove(this);

    /// <summary>After a copy: fields that pointed into the original tree point into the copy.</summary>
    internal virtual void Remap(Dictionary<Object, Object> copies)
    {
        for (Type? type = GetType(); type != typeof(Object) && type != null; type = type.BaseType)
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (field.GetValue(this) is Object o && copies.TryGetValue(o, out Object? copy)) field.SetValue(this, copy);
    }

    internal Component Copy(GameObject owner)
    {
        var copy = (Component)CloneFields();
        copy.gameObject = owner;
        return copy;
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour { }

public sealed class GameObject : Object
{
    internal List<Component> Components = new();
    private bool _active = true;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        Attach(transform);
        foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            Attach((Component)Activator.CreateInstance(type)!);
    }

    public Transform transform { get; private set; }
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

    private Component Attach(Component component)
    {
        component.gameObject = this;
        Components.Add(component);
        return component;
    }

    public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault()!;
    public T[] GetComponents<T>() where T : class => Components.OfType<T>().ToArray();

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
    {
        var found = new List<T>();
        void Walk(GameObject go)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children.ToList()) Walk(child.gameObject);
        }
        if (includeInactive || activeInHierarchy) Walk(this);
        return found.ToArray();
    }

    public T? GetComponentInChildren<T>(bool includeInactive) where T : class
        => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    private protected override void OnDestroyed()
    {
        transform.SetParent(null, false);
        foreach (Transform child in transform.Children.ToList()) DestroyImmediate(child.gameObject);
        foreach (Component component in Components.ToList()) DestroyImmediate(component);
    }

    internal GameObject CopyTree(Dictionary<Object, Object> copies)
    {
        var copy = (GameObject)CloneFields();
        copies[this] = copy;
        copy.Components = new List<Component>();
        foreach (Component component in Components)
        {
            Component c = component.Copy(copy);
            copies[component] = c;
            copy.Components.Add(c);
            if (c is Transform t) { copy.transform = t; t.Children = new List<Transform>(); t.Parent = null; }
        }
        foreach (Transform child in transform.Children)
            child.gameObject.CopyTree(copies).transform.SetParent(copy.transform, false);
        return copy;
    }
}

public class Transform : Component
{
    internal List<Transform> Children = new();
    internal Transform? Parent;

    public Transform? parent { get => Parent; set => SetParent(value, true); }
    public int childCount => Children.Count;
    public Quaternion rotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    /// <summary>
    /// worldPositionStays is ignored, and transforms keep no positions. Unity would adjust the
    /// local position, rotation and scale to keep the world pose.
    /// </summary>
    public void SetParent(Transform? parent, bool worldPositionStays)
    {
        Parent?.Children.Remove(this);
        Parent = parent;
        parent?.Children.Add(this);
    }

    public Transform GetChild(int index) => Children[index];
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public void SetSiblingIndex(int index)
    {
        if (Parent == null) return;
        Parent.Children.Remove(this);
        Parent.Children.Insert(Math.Clamp(index, 0, Parent.Children.Count), this);
    }

    /// <summary>The child at a path of names separated by '/', or null.</summary>
    public Transform? Find(string path)
    {
        Transform? at = this;
        foreach (string part in path.Split('/'))
            if ((at = at.Children.FirstOrDefault(c => c.name == part)) == null) return null;
        return at;
    }

    internal override void Remap(Dictionary<Object, Object> copies) { }
}

public sealed class RectTransform : Transform
{
    /// <summary>The screen the roots stand on.</summary>
    public static readonly Rect Screen = new(0, 0, 1920, 1080);

    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new(100, 100);
    public Vector2 anchoredPosition { get; set; }

    public Rect rect
    {
        get
        {
            Rect outer = parent is RectTransform p ? p.rect : Screen;
            float width = outer.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
            float height = outer.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
            return new Rect(-pivot.x * width, -pivot.y * height, width, height);
        }
    }

    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            Vector2 shift = value - offsetMin;
            sizeDelta -= shift;
            anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            Vector2 shift = value - offsetMax;
            sizeDelta += shift;
            anchoredPosition += Vector2.Scale(shift, pivot);
        }
    }
}

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public bool overrideSorting { get; set; }
    public int sortingLayerID { get; set; }
    public int sortingOrder { get; set; }
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
}

public class Texture2D : Object
{
    public Texture2D(int width, int height) => (this.width, this.height) = (width, height);
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode { get; set; }
}

public static class ImageConversion
{
    /// <summary>Reads a PNG's size from its header; the pixels are not kept (no renderer).</summary>
    public static bool LoadImage(this Texture2D texture, byte[] data)
    {
        // Only PNG data is accepted here, and JPG bytes return false. Unity's LoadImage decodes
        // both formats and fills the texture's pixels.
        if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
        int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
        (texture.width, texture.height) = (Read(16), Read(20));
        return true;
    }
}

public sealed class Sprite : Object
{
    public Rect rect { get; private set; }
    public Texture2D? texture { get; private set; }

    /// <summary>
    /// Only the texture and rect are kept here. The pivot, pixels per unit, extrude, mesh type and
    /// border that Unity stores on the sprite are dropped.
    /// </summary>
    public static Sprite Create(Texture2D? texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
        SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        => new() { texture = texture, rect = rect };
}

public sealed class Material : Object { }

public static class Time
{
    /// <summary>Seconds since the start, moved on by the host at each frame.</summary>
    public static float unscaledTime { get; set; }
}

public static class Random
{
    private static readonly System.Random Source = new();
    /// <summary>
    /// NextDouble never reaches 1, whereas Unity's Random.value includes 1.0.
    /// </summary>
    public static float value => (float)Source.NextDouble();
    public static int Range(int min, int max) => Source.Next(min, max);
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
    /// <summary>
    /// LINQ's Min throws on an empty list here, where Unity's Mathf.Min returns 0 when given no
    /// values.
    /// </summary>
    public static float Min(params float[] values) => values.Min();
    /// <summary>
    /// Near zero this allows a difference up to 1e-6. Unity's tolerance there is only about eight
    /// times float epsilon, so tiny values that differ count as equal here but not in Unity.
    /// </summary>
    public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
    public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    /// <summary>
    /// The parts print unrounded here, while Unity formats each part to a fixed number of decimals.
    /// </summary>
    public override string ToString() => $"({x}, {y})";
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    public static Vector3 one => new(1, 1, 1);
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
    public static Vector4 zero => default;
}

public struct Quaternion
{
    public float w;
    public static Quaternion identity => new() { w = 1 };
}

public struct Rect
{
    public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
    public float x, y, width, height;
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    public static Color white => new(1, 1, 1);
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public sealed class RectOffset
{
    public RectOffset(int left, int right, int top, int bottom) => (this.left, this.right, this.top, this.bottom) = (left, right, top, bottom);
    public int left, right, top, bottom;
}

public enum HideFlags { None = 0, HideAndDontSave = 61 }
public enum TextureWrapMode { Repeat, Clamp }
public enum SpriteMeshType { FullRect, Tight }
public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
