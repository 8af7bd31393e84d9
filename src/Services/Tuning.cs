/*
 * Keeps the per-technique tuning in memory as a TuningFile mirrored from a file in the current
 * directory. Reload re-reads the file only when its last write time differs from the recorded
 * stamp, and keeps the previous settings if parsing fails, writing nothing over that file until
 * it reads again. Generate, and For for a single technique, compute level gains from game data
 * and pass them to Complete. Complete only adds missing techniques and stats, never overwriting
 * entered values. Save sorts, writes and records the new stamp so the mod's own write does not
 * trigger a reload.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppContent.Scripts.Data_Management.Stats;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using LanneTra.Data.Services;
using LanneTra.OverExtend.Models;
using LanneTra.Services;

namespace LanneTra.OverExtend.Services;

/// <summary>
/// Fichier des réglages, dans le dossier courant : pour chaque technique, ses
/// stats avec le gain de niveau du jeu et la valeur retenue. Rechargé quand il
/// change ; complété depuis la base du jeu par « Générer ».
/// </summary>
internal static class Tuning
{
    /// <summary>
    /// Starts empty, so until a file loads every lookup misses and TechWeight returns 1.
    /// </summary>
    static TuningFile _file = new();
    /// <summary>
    /// Holds default when the file was absent at the last check.
    /// </summary>
    static System.DateTime _stamp;
    static bool _loaded;
    /// <summary>
    /// Set while the file on disk does not parse, so Save leaves the user's text alone.
    /// </summary>
    static bool _unreadable;

    /// <summary>
    /// Resolved from the current directory at each use, not fixed at startup.
    /// </summary>
    static string FilePath => TuningFile.PathIn(System.Environment.CurrentDirectory);

    internal static void Reload()
    {
        try
        {
            // A missing file yields the default stamp, which the check below treats as "nothing to
            // read".
            var stamp = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : default;
            // The first call always goes through; later calls stop here unless the file's write
            // time moved or the file appeared or disappeared.
            if (_loaded && stamp == _stamp) return;
            _loaded = true;
            _stamp = stamp;
            _unreadable = false;
            // No file: nothing is read and the settings already in memory stay in use.
            if (stamp == default) return;
            // The stamp is already recorded, so an unreadable file is not retried until it is
            // written again.
            var file = TuningFile.Load(FilePath, out var error);
            if (file is not null)
            {
                _file = file;
                OverExtendMod.Log.Msg($"Réglages lus : {file.Techs.Count} techniques ({FilePath}).");
            }
            else
            {
                _unreadable = true;
                OverExtendMod.Log.Warning($"{FilePath} illisible, réglages précédents gardés : {error}");
            }
        }
        catch (System.Exception ex)
        {
            // Any I/O exception is only logged; _loaded and _stamp may already have been updated.
            OverExtendMod.Log.Warning("Réglages : " + ex.Message);
        }
    }

    /// <summary>Bouton « Générer » : met le fichier à jour en conservant les
    /// réglages déjà saisis, et inscrit les techniques ajoutées depuis le jeu
    /// (ou corrige une ligne partielle).</summary>
    internal static void Generate()
    {
        try
        {
            // Reloading first makes Complete merge into the latest hand edits, so the later Save
            // does not write over them; an unreadable file is not written at all.
            Reload();
            // Maps each synergy tech's pointer to the base tech of its first recipe. Grouping
            // avoids duplicate keys when several recipes produce the same synergy tech, and
            // TryCast can leave the value null.
            var supers = GameDb.AllRecipes
                .Where(r => r?.synergyTech is not null && r.baseTech is not null)
                .GroupBy(r => r.synergyTech.Pointer)
                .ToDictionary(g => g.Key,
                              g => g.First().baseTech.TryCast<Il2CppContent.Scripts.Data_Management.Perks.Techniques.PlayerTechSo>());
            var added = 0;
            foreach (var tech in GameDb.AllPlayerTechs)
            {
                if (tech is null || tech.isGhost) continue;
                var so = tech;
                // Une super-technique reprend au niveau max de sa base un
                // bonus qu'elle n'a pas encore — sa propre ligne sinon incomplète.
                if (OverExtendMod.Levels(tech, tech.maxLevel) < 2 && tech.isSynergy
                    && supers.GetValueOrDefault(tech.Pointer) is { } basis)
                    so = basis;
                // Gains are taken at the max level of whichever technique supplies them.
                var gains = OverExtendMod.Gains(so, so.maxLevel);
                // Techniques with no gains never get an entry in the file.
                if (gains.Count == 0) continue;
                // The entry is always keyed by the technique itself, even when the gains came from
                // its base, and the base's name is recorded alongside.
                if (Complete(tech, gains, supers.GetValueOrDefault(tech.Pointer)?.name)) added++;
            }
            // Writes only when something was added, so a file that is already complete is left
            // untouched.
            if (added > 0) Save($"{added} techniques ajoutées ou complétées");
            // The diagnostic dump is rewritten on every Generate, whether or not the tuning
            // changed.
            DumpStats();
            OverExtendMod.Log.Msg($"Réglages : {_file.Techs.Count} techniques dans {FilePath}.");
        }
        catch (System.Exception ex)
        {
            OverExtendMod.Log.Warning("Réglages (génération) : " + ex.Message);
        }
    }

    /// <summary>Diagnostic : les modifieurs du jeu (statiques et par niveau) de
    /// chaque technique, dans techstats.txt — pour voir d'où vient une stat.</summary>
    static void DumpStats()
    {
        // For each technique writes a header line, its static modifiers, then one line per level
        // labelled L1, L2 and so on.
        var output = new System.Text.StringBuilder();
        foreach (var tech in GameDb.AllPlayerTechs)
        {
            if (tech is null || tech.isGhost) continue;
            output.AppendLine(CultureInfo.InvariantCulture, $"# {tech.name} max {tech.maxLevel} synergy {tech.isSynergy}");
            output.AppendLine("static: " + string.Join(" | ", Lines(tech.staticModifiers)));
            var perLevel = tech.globalStatsPerLevel;
            for (var i = 0; perLevel is not null && i < perLevel.Count; i++)
                output.AppendLine($"L{i + 1}: " + string.Join(" | ", Lines(perLevel[i])));
        }
        // Written next to the tuning file; "." is used when no directory can be taken from the
        // path.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(FilePath) ?? ".", "techstats.txt"), output.ToString());
    }

    /// <summary>
    /// Invariant culture keeps dots as the decimal separator in the dump.
    /// </summary>
    internal static string Line(Il2CppContent.Scripts.Data_Management.Modifiers.Modifier m)
        => $"{m.affectedStat} {m.modifierMode} {m.modifierDisplayMode} {m.modifierValue.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// A null list gives no lines, and null entries are skipped.
    /// </summary>
    internal static IEnumerable<string> Lines(Il2CppContent.Scripts.Data_Management.Modifiers.ModifierList? list)
        => list?.modifierList.Enumerate().Where(m => m is not null).Select(Line) ?? Enumerable.Empty<string>();

    internal static TechTuning For(Il2CppContent.Scripts.Data_Management.Perks.Techniques.PlayerTechSo so,
        System.Collections.Generic.List<(Il2CppContent.Scripts.Data_Management.Modifiers.Modifier Mod, float Gain)> gains)
    {
        // Complete always leaves an entry whose Id is so.name, so the First lookup below always
        // finds one.
        if (Complete(so, gains)) Save(so.name + " ajoutée ou complétée");
        return _file.Techs.First(t => t.Id == so.name);
    }

    /// <summary>Multiplicateur de poids saisi pour la technique, 1 par défaut
    /// (et si le fichier n'est pas lu).</summary>
    internal static double TechWeight(Il2CppContent.Scripts.Zenject.Systems.Perks.Systems.PerkModel tech)
    {
        var so = tech.PerkSo;
        // Matched by asset name; a missing PerkSo or a technique with no entry gives weight 1.
        return so is null ? 1 : _file.Techs.FirstOrDefault(t => t.Id == so.name)?.Weight ?? 1;
    }

    /// <summary>Ajoute la technique et les stats manquants ; pour une
    /// super-technique, renseigne aussi le nom de sa base.</summary>
    static bool Complete(Il2CppContent.Scripts.Data_Management.Perks.Techniques.PlayerTechSo so,
        System.Collections.Generic.List<(Il2CppContent.Scripts.Data_Management.Modifiers.Modifier Mod, float Gain)> gains, string? baseId = null)
    {
        var changed = false;
        // Entries are matched by asset name, not by display name.
        var tech = _file.Techs.FirstOrDefault(t => t.Id == so.name);
        if (tech is null)
        {
            string name;
            // The display name comes from localization; an exception or a blank result falls back
            // to the asset name.
            try { name = Localization.PlayerTechName(so.ID); }
            catch { name = so.name; }
            tech = new TechTuning { Id = so.name, Name = string.IsNullOrWhiteSpace(name) ? so.name : name, Synergy = so.isSynergy };
            _file.Techs.Add(tech);
            changed = true;
        }
        // Base is only written for synergy techs when a base name is passed. For passes none, so
        // it never changes Base.
        if (so.isSynergy && baseId is not null && tech.Base != baseId)
        {
            tech.Base = baseId;
            changed = true;
        }
        foreach (var (mod, gain) in gains)
        {
            var stat = mod.affectedStat;
            // A stat already present, matched by enum name, is skipped, so a value entered by hand
            // is never replaced. If gains lists the same stat twice, only the first is used.
            if (tech.Stats.Any(s => s.Stat == stat.ToString())) continue;
            tech.Stats.Add(new StatTuning
            {
                Stat = stat.ToString(),
                Label = Texts.PlainLabel(stat),
                Unit = mod.modifierDisplayMode.ToString(),
                LevelGain = System.Math.Round(gain, 3),
                Value = System.Math.Round(OverExtendMod.DefaultValue(stat, gain), 3),
            });
            changed = true;
        }
        return changed;
    }

    static void Save(string why)
    {
        try
        {
            // Un fichier illisible garde le texte saisi : les ajouts restent en mémoire.
            if (_unreadable)
            {
                OverExtendMod.Log.Warning($"Réglages non enregistrés ({why}) : {FilePath} illisible.");
                return;
            }
            // Sorting by display name, ignoring case, also reorders the list in memory after every
            // save.
            _file.Techs.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase));
            _file.Save(FilePath);
            // Recording the stamp after writing makes the next Reload see no change, so the mod's
            // own write is not read back.
            _stamp = File.GetLastWriteTimeUtc(FilePath);
            OverExtendMod.Log.Msg("Réglages enregistrés (" + why + ").");
        }
        catch (System.Exception ex)
        {
            // A failed write is only logged: the additions stay in memory and the stamp keeps its
            // old value.
            OverExtendMod.Log.Warning("Réglages (écriture) : " + ex.Message);
        }
    }
}
