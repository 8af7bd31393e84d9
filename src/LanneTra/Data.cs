/*
 * The game's data as the LanneTra mods read it: terms put into the game's localization and read
 * back in the current language, the current language, and every technique and recipe loaded.
 */
using Il2CppContent.Scripts.Data_Management.Perks.Techniques;
using Il2CppContent.Scripts.Data_Management.Recipes;
using Il2CppI2.Loc;
using UnityEngine;

namespace LanneTra.Data.Services;

/// <summary>Les termes du mod dans la localisation du jeu.</summary>
public static class Localization
{
    /// <summary>Le texte de repli de chaque terme inscrit.</summary>
    private static readonly Dictionary<string, string> Fallbacks = new();

    /// <summary>Inscrit le terme dans chaque langue donnée, pour qu'un Localize ou Get le trouve.</summary>
    public static void RegisterTerm(string key, IReadOnlyDictionary<string, string> byLanguage, string fallback)
    {
        foreach ((string language, string text) in byLanguage) LocalizationManager.AddTranslation(key, language, text);
        Fallbacks[key] = fallback;
    }

    /// <summary>Le texte dans la langue du jeu, sinon le repli, sinon le terme lui-même.</summary>
    public static string Get(string term)
        => LocalizationManager.GetTranslation(term) is { Length: > 0 } text ? text : Fallbacks.GetValueOrDefault(term) ?? term;

    /// <summary>Le nom d'une technique, tiré des termes du jeu.</summary>
    public static string PlayerTechName(int id) => Get($"Perks/{id}/Name");
}

public static class LocalizedTexts
{
    public static bool IsFrench => LocalizationManager.CurrentLanguage == "French";
}

/// <summary>Les données chargées par le jeu.</summary>
public static class GameDb
{
    public static PlayerTechSo[] AllPlayerTechs => Resources.FindObjectsOfTypeAll<PlayerTechSo>();
    public static RecipeSo[] AllRecipes => Resources.FindObjectsOfTypeAll<RecipeSo>();
}
