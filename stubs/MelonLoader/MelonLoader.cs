/*
 * Stand-in for MelonLoader: the mod base class with its callbacks, the console logger, the
 * preferences read from UserData/MelonPreferences.cfg (TOML) and the loading of a mod assembly:
 * find its MelonInfo type, create it, apply its Harmony patches, initialize it. Not the real host.
 */
using System.Reflection;
using HarmonyLib;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author)
        => (SystemType, Name, Version, Author) = (type, name, version, author);

    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }
}

public abstract class MelonMod
{
    /// <summary>Every mod loaded so far, in load order.</summary>
    public static readonly List<MelonMod> Loaded = new();

    public MelonLogger.Instance LoggerInstance { get; private set; } = null!;
    public HarmonyLib.Harmony HarmonyInstance { get; private set; } = null!;

    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }

    /// <summary>Loads the mod an assembly names by its MelonInfo, as MelonLoader does at start.</summary>
    public static MelonMod Load(Assembly assembly)
    {
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
            ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo.");
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);
        mod.HarmonyInstance = new HarmonyLib.Harmony(info.Author + "." + info.Name);
        mod.HarmonyInstance.PatchAll(assembly);
        Loaded.Add(mod);
        mod.OnInitializeMelon();
        return mod;
    }
}

public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly string _name;
        public Instance(string name) => _name = name;

        public void Msg(string text) => Write(text, null);
        public void Warning(string text) => Write(text, "[WARNING] ");
        public void Error(string text) => Write(text, "[ERROR] ");

        private void Write(string text, string? level)
            => Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{_name}] {level}{text}");
    }
}

public static class MelonPreferences
{
    /// <summary>The file MelonLoader keeps its preferences in, under the game's folder.</summary>
    public static string FilePath => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

    public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        => new(identifier, displayName);

    /// <summary>The file's table for a category, or null when the file or the table is absent.</summary>
    internal static TomlTable? Table(string category)
    {
        if (!File.Exists(FilePath)) return null;
        TomlDocument document = TomlParser.ParseFile(FilePath);
        return document.ContainsKey(category) ? document.GetSubTable(category) : null;
    }
}

public sealed class MelonPreferences_Category
{
    public MelonPreferences_Category(string identifier, string displayName)
        => (Identifier, DisplayName) = (identifier, displayName);

    public string Identifier { get; }
    public string DisplayName { get; }

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null,
        string? description = null, bool is_hidden = false)
    {
        var entry = new MelonPreferences_Entry<T>(identifier, default_value, description, is_hidden);
        TomlTable? table = MelonPreferences.Table(Identifier);
        if (table != null && table.ContainsKey(identifier))
            entry.Value = (T)Convert.ChangeType(table.GetValue(identifier).StringValue, typeof(T),
                System.Globalization.CultureInfo.InvariantCulture);
        return entry;
    }
}

public sealed class MelonPreferences_Entry<T>
{
    internal MelonPreferences_Entry(string identifier, T value, string? description, bool isHidden)
        => (Identifier, Value, Description, IsHidden) = (identifier, value, description, isHidden);

    public string Identifier { get; }
    public T Value { get; set; }
    public string? Description { get; }
    public bool IsHidden { get; }
}
