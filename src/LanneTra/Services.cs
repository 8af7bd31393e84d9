/*
 * Services the LanneTra mods share: the game's DI container, test preferences, managed views of
 * Il2Cpp lists, a depth-first search of a transform's children and the copy of a menu element.
 */
using Il2CppZenject;
using MelonLoader;
using UnityEngine;

namespace LanneTra.Services;

/// <summary>Les services du jeu.</summary>
public static class Game
{
    /// <summary>Le service de ce type dans le conteneur du jeu, null s'il n'y en a pas.</summary>
    public static T? Resolve<T>() where T : class
        => ProjectContext.HasInstance ? ProjectContext.Instance!.Container.TryResolve<T>() : null;
}

/// <summary>Les réglages de test, cachés du menu des préférences.</summary>
public static class DevPreferences
{
    /// <summary>Une entrée de test de la catégorie, lue comme les autres.</summary>
    public static MelonPreferences_Entry<T> CreateDevEntry<T>(MelonPreferences_Category category, string id, T defaultValue, string description)
        => category.CreateEntry(id, defaultValue, id, description, is_hidden: true);
}

/// <summary>Les listes Il2Cpp vues comme des listes .NET.</summary>
public static class Il2CppLists
{
    public static List<T> ToManaged<T>(this Il2CppSystem.Collections.Generic.List<T>? list) => list.Enumerate().ToList();

    public static IEnumerable<T> Enumerate<T>(this Il2CppSystem.Collections.Generic.List<T>? list)
    {
        for (int i = 0; list != null && i < list.Count; i++) yield return list[i];
    }
}

public static class TransformExtensions
{
    /// <summary>Le premier enfant de ce nom, en profondeur d'abord, le transform lui-même compris.</summary>
    public static Transform? FindChildRecursive(this Transform transform, string name)
    {
        if (transform.name == name) return transform;
        for (int i = 0; i < transform.childCount; i++)
            if (transform.GetChild(i).FindChildRecursive(name) is { } found) return found;
        return null;
    }
}

/// <summary>Copie d'un élément de menu du jeu.</summary>
public static class MenuCloner
{
    /// <summary>Une copie de l'objet du modèle, sous parent, sous ce nom.</summary>
    public static GameObject Clone(Component template, Transform? parent, string name)
    {
        GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        copy.name = name;
        return copy;
    }
}
