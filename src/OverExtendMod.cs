/*
 * Decides whether a run qualifies for extra level-up cards, builds a weighted card pool for each
 * maxed technique, applies the chosen card, and undoes all of it when a run starts or ends. Run
 * flags, the offered card, counts, totals and applied modifiers live in static collections keyed
 * by native Il2Cpp pointers. They only mean something within one run, so Reset clears them
 * together. Upgradable reloads the tuning file and calls Candidates, which gets per-level gains
 * from Gains and matches them to tuning entries. RandomOption draws a technique and a card with
 * Pick and stores the card in Shown, and Apply adds a copy of a card as a modifier and records it
 * for removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppContent.Scripts.Data_Management.Modifiers;
using Il2CppContent.Scripts.Data_Management.Perks.Techniques;
using Il2CppContent.Scripts.Data_Management.Stats.StatSo;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Recipes.Providers;
using Il2CppContent.Scripts.Zenject.Systems.TechStats.Systems;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Interfaces;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;
using LanneTra;
using LanneTra.OverExtend.Models;
using LanneTra.OverExtend.Patches.Gameplay;
using LanneTra.OverExtend.Services;
using LanneTra.Services;
using UnityEngine;

[assembly: MelonInfo(typeof(LanneTra.OverExtend.OverExtendMod), "Over Extend", "1.0.0", "LanneTra")]

namespace LanneTra.OverExtend;

/// <summary>
/// Si l'extension Over Extend du jeu est active pour la partie, le mod propose ses cartes,
/// une stat gonflée d'une technique au max (overextend.json à côté de la DLL, éditable en direct).
/// Les cartes reçues sont comptées par technique et retirées en fin de run.
/// </summary>
public sealed class OverExtendMod : LanneTraMod
{
    internal static MelonLogger.Instance Log = null!;
    /// <summary>Force d'un gain par défaut, en part du gain moyen d'un niveau (0.5 = la moitié).</summary>
    internal static MelonPreferences_Entry<float> Strength = null!;
    /// <summary>Pointeurs natifs des stats de partie où Over Extend est actif.</summary>
    private static readonly HashSet<nint> Active = new();
    /// <summary>Technique en cours de choix → sa carte, pour la case choisie par le joueur.</summary>
    internal static readonly Dictionary<nint, Bonus> Shown = new();
    /// <summary>Les modificateurs appliqués par le mod, retirés en fin de run.</summary>
    private static readonly List<(ModifiedTechStats stats, Modifier mod)> Applied = new();

    /// <summary>Test : XP ramassée multipliée pendant la run.</summary>
    internal static MelonPreferences_Entry<float> XpMultiplier = null!;
    /// <summary>Test : récap rempli du pire cas à chaque level-up, même hors Over Extend.</summary>
    internal static MelonPreferences_Entry<bool> RecapStub = null!;
    /// <summary>Cartes reçues par technique depuis le début de la run → compteur dans la barre.</summary>
    internal static readonly Dictionary<nint, int> Counts = new();
    /// <summary>Total reçu par stat, pour le récapitulatif de la barre du bas.</summary>
    internal static readonly Dictionary<nint, TechTotal> Totals = new();
    /// <summary>Pointeurs natifs des stats de partie où la sélection aléatoire est activée.</summary>
    private static readonly HashSet<nint> Random = new();
    /// <summary>Techniques déjà annoncées dans le log (le gonflement ne doit pas spammer 100 fois).</summary>
    private static readonly HashSet<nint> Described = new();

    /// <summary>
    /// The three preference entries start as null and are assigned only here, so this must run
    /// before anything reads Strength, XpMultiplier or RecapStub.
    /// </summary>
    protected override void OnModInitialize()
    {
        Log = LoggerInstance;
        MelonPreferences_Category prefs = MelonPreferences.CreateCategory("LanneTra_OverExtend", "Over Extend");
        Strength = prefs.CreateEntry("Strength", 0.5f, "Force des améliorations",
            "Gain par défaut d'une carte Over Extend, en part du gain moyen d'un niveau de la technique (0,5 = la " +
            "moitié), pour les techniques et stats pas encore dans overextend.json. Projectiles et perforation : au moins 1.");
        XpMultiplier = DevPreferences.CreateDevEntry(prefs, "XpMultiplier", 1f,
            "Test : l'XP ramassée est multipliée par ce nombre, pour atteindre vite le build complet (1 = normal).");
        RecapStub = DevPreferences.CreateDevEntry(prefs, "RecapStub", false,
            "Test d'affichage : à chaque level-up, le récap (fenêtre du level-up, cadre du menu pause) est rempli " +
            "du pire cas, 7 techniques avec une stat de plus que la technique qui en a le plus, même hors Over Extend.");
    }

    protected override void OnGameReady()
    {
        Tuning.Generate();
    }

    /// <summary>
    /// Clearing at both start and end means leftovers from a run that ended abnormally never reach
    /// the next one.
    /// </summary>
    protected override void OnRunStarted(Il2CppContent.Scripts.Data_Management.Stages.StageSo stage) => Reset();

    protected override void OnRunEnded() => Reset();

    private static void Reset()
    {
        // Each applied modifier is removed from the stats it was added to. Failures are swallowed
        // so one stale native object cannot stop the rest of the cleanup.
        foreach ((ModifiedTechStats stats, Modifier mod) in Applied)
        {
            try { stats.RemoveModifier(mod); } catch { /* la run est déjà partie, plus rien à retirer */ }
        }
        Applied.Clear();
        Active.Clear();
        Random.Clear();
        Described.Clear();
        Shown.Clear();
        Counts.Clear();
        Totals.Clear();
        // The forced flag and both UI helpers are reset as well, then refreshed so the display
        // shows the emptied state at once.
        FullBuildPatch._forced = false;
        SlotCounters.Forget();
        RecapPanel.Forget();
        SlotCounters.Refresh();
        RecapPanel.Tick();
    }

    private float _nextHud;

    protected override void OnModUpdate()
    {
        RecapPanel.Tick();
        // With no card received this run there are no counters to draw, so only the recap is
        // ticked.
        if (Counts.Count == 0) return;
        // La liste des cartes est reconstruite à chaque level-up/désélection : on la resuit
        // souvent, et on la recharge (scan des enfants) plus rarement.
        if (Time.unscaledTime >= _nextHud)
        {
            _nextHud = Time.unscaledTime + 0.5f;
            SlotCounters.Refresh();
        }
        else SlotCounters.Follow();
    }

    /// <summary>
    /// A run is identified by the native pointer of its stats model, and a null model is never
    /// active.
    /// </summary>
    internal static bool IsActive(IngameStatsModel? stats)
        => stats != null && Active.Contains(stats.Pointer);

    internal static bool IsRandom(IngameStatsModel? stats)
        => stats != null && Random.Contains(stats.Pointer);

    /// <summary>Active la sélection aléatoire pour la partie.</summary>
    internal static void ActivateRandom(IngameStatsModel stats)
    {
        Random.Add(stats.Pointer);
        Log.Msg("Sélection aléatoire activée pour cette partie.");
    }

    /// <summary>Une technique à gonfler tirée au hasard (pondérée par sa chance), avec sa carte tirée parmi ses stats. null s'il n'y en a aucune.</summary>
    internal static ILevelUpDisplayable? RandomOption(IngameStatsModel stats)
    {
        // Upgradable already drops techniques with no candidates, so both Pick calls below get
        // non-empty lists.
        List<(PerkModel tech, List<Bonus> bonuses)> upgradable = Upgradable(stats);
        if (upgradable.Count > 0)
        {
            (PerkModel tech, List<Bonus> bonuses) = Pick(upgradable, static t => Tuning.TechWeight(t.tech));
            // Only one offered card is kept at a time. The previous offer is discarded and the
            // taken flag is cleared before the new card is stored.
            Shown.Clear();
            PerkClickedPatch.Taken = false;
            Shown[tech.Pointer] = Pick(bonuses, static b => b.Weight);
            // The option wraps the technique's own native pointer, which is the same key its card
            // was stored under in Shown.
            return new ILevelUpDisplayable(tech.Pointer);
        }

        return null;
    }

    /// <summary>Active Over Extend pour la partie.</summary>
    internal static void Activate(IngameStatsModel stats)
    {
        // Activation is keyed by the stats pointer and lasts until the next Reset.
        Active.Add(stats.Pointer);
        Log.Msg("Over Extend activé pour cette partie.");
    }

    /// <param name="why">Ce qui reste avant un build complet, techniques ET équipements, pour le log.</param>
    internal static bool BuildMaxed(IngameStatsModel? stats, out string why)
    {
        if (stats == null) { why = "pas de stats"; return false; }
        // Null slots are dropped first, so the counts in the reason text cover only real perks.
        List<PerkModel> techs = stats.EquippedTechs.ToManaged().Where(p => p != null).ToList();
        List<PerkModel> gears = stats.EquippedGears.ToManaged().Where(p => p != null).ToList();
        List<string> unmaxed = techs.Concat(gears)
                                    .Where(p => !p.IsMaxed)
                                    .Select(p => $"{p.Name} {p.Level}/{p.MaxLevel}").ToList();
        // Une technique de base dont une recette part d'un équipement porté peut encore devenir une synergie.
        RecipeProvider? recipes = Game.Resolve<PerkSystem>()?._recipeProvider;
        // Recipes are matched by the native pointer of the gear's scriptable object, not of the
        // gear model.
        HashSet<nint> gearSos = gears.Where(g => g.PerkSo != null).Select(g => g.PerkSo.Pointer).ToHashSet();
        List<string> synergyLeft = recipes == null ? new() : techs.Where(t => !t.IsSynergy)
                                                                  .SelectMany(t => recipes.GetPerkRecipes(t, false).ToManaged()
                                                                      .Where(r => r?.baseGear != null && gearSos.Contains(r.baseGear.Pointer))
                                                                      .Select(r => t.Name + " + " + r.baseGear!.name))
                                                                  .ToList();
        TemSo? tem = stats.Tem?.StaticModel?.ScriptableObject;
        // The Tem counts as finished when it does not evolve or has neither evolution set. A Tem
        // that cannot be read counts as unfinished, which blocks a full build.
        bool temDone = tem != null && (!tem.evolves || (tem.Evolution == null && tem.SecondaryEvolution == null));
        why = $"techniques {techs.Count} pleines {stats.MaxTechsReached}, équipements {gears.Count} pleins {stats.MaxGearsReached}"
            + (unmaxed.Count > 0 ? ", pas au max : " + string.Join(", ", unmaxed) : "")
            + (synergyLeft.Count > 0 ? ", synergie à faire : " + string.Join(", ", synergyLeft) : "")
            + (temDone ? "" : $", {tem?.name ?? "Tem inconnu"} peut encore évoluer");
        // All five conditions must hold. The reason text is filled either way so the caller can
        // log what is still missing.
        return stats.MaxTechsReached && stats.MaxGearsReached && unmaxed.Count == 0
               && synergyLeft.Count == 0 && temDone;
    }

    /// <summary>État du build pour le log de diagnostic : Tem, techniques (et ce qui les empêche d'être gonflées), équipements.</summary>
    internal static string BuildState(IngameStatsModel? stats)
    {
        if (stats == null) return "pas de stats";
        string techs = string.Join(" | ", stats.EquippedTechs.ToManaged().Where(p => p != null).Select(t =>
        {
            PlayerTechSo? so = t.PerkSo?.TryCast<PlayerTechSo>();
            // The checks run in order and only the first blocking reason is shown: not maxed,
            // ghost, zero chance, no stat with a gain, otherwise the number of candidate stats.
            // Calling Candidates here can also write that technique's once-per-run description to
            // the log.
            string what = !t.IsMaxed ? "pas au max"
                          : so?.isGhost == true ? "fantôme"
                          : Tuning.TechWeight(t) <= 0 ? "chance 0"
                          : Candidates(t, stats).Count is var c && c > 0 ? $"{c} stats" : "aucun gain";
            // The received count is added only when at least one card has been applied to this
            // technique.
            string seen = Counts.GetValueOrDefault(t.Pointer) is var n && n > 0 ? $", {n} reçues" : "";
            return $"{t.Name} [{so?.name}] {t.Level}/{t.MaxLevel}{(t.IsSynergy ? " synergie" : "")} → {what}{seen}";
        }));
        // Les équipements aussi, avec leur niveau : un build complet les demande au max.
        string gears = string.Join(" | ", stats.EquippedGears.ToManaged().Where(p => p != null).Select(g =>
            $"{g.Name} [{g.PerkSo?.name}] {g.Level}/{g.MaxLevel}{(g.IsMaxed ? "" : " pas au max")}"));
        return $"Tem {stats.Tem?.StaticModel?.ScriptableObject?.name ?? "?"} ; techniques ({stats.EquippedTechs.Count}, " +
               $"pleines {stats.MaxTechsReached}) : {techs} ; équipements ({stats.EquippedGears.Count}, pleins " +
               $"{stats.MaxGearsReached}) : {gears}";
    }

    /// <summary>Techniques qui ont au moins une stat gonflable (overextend.json + défaut).</summary>
    internal static List<(PerkModel tech, List<Bonus> bonuses)> Upgradable(IngameStatsModel? stats)
    {
        // Tuning is reloaded on every call, so edits to the tuning file can take effect at the
        // next offer.
        Tuning.Reload();
        // A null stats model gives an empty list. Ghost techniques and those with zero or negative
        // chance are excluded before any candidates are built.
        return stats?.EquippedTechs.ToManaged()
                   .Where(t => t != null && t.IsMaxed && t.PerkSo?.TryCast<PlayerTechSo>()?.isGhost != true && Tuning.TechWeight(t) > 0)
                   .Select(t => (tech: t, bonuses: Candidates(t, stats)))
                   .Where(c => c.bonuses.Count > 0).ToList() ?? new();
    }

    /// <summary>Tirage pondéré ; si aucun poids n'est positif, tirage uniforme.</summary>
    internal static T Pick<T>(IList<T> items, Func<T, double> weight)
    {
        // Negative weights count as zero. For example, with weights 1 and 3 the total is 4, and a
        // random value of 0.5 gives a roll of 2. Subtracting 1 leaves 1 and subtracting 3 leaves
        // -2, so the second item is chosen, and each item wins in proportion to its weight.
        double total = items.Sum(i => Math.Max(0, weight(i)));
        // When every weight is zero or negative, each item is equally likely.
        if (total <= 0) return items[UnityEngine.Random.Range(0, items.Count)];
        double roll = UnityEngine.Random.value * total;
        foreach (T item in items)
        {
            roll -= Math.Max(0, weight(item));
            if (roll < 0) return item;
        }
        return items[items.Count - 1]; // erreur d'arrondi
    }

    private static List<Bonus> Candidates(PerkModel tech, IngameStatsModel stats)
    {
        PlayerTechSo? so = tech.PerkSo?.TryCast<PlayerTechSo>();
        // Without a technique asset there are no tiers to read, so there are no cards.
        if (so == null) return new();
        // Une synergie sans assez de paliers propres prend les stats et leur gain
        // de sa technique de base. Les chances restent celles de la synergie.
        PlayerTechSo source = so;
        // The base technique is used only for a synergy whose own tiers give fewer than two
        // levels, because Gains needs two to compute a per-level difference.
        if (Levels(so, tech.MaxLevel) < 2 && tech.IsSynergy)
        {
            try
            {
                // If the base cannot be found or the lookup throws, the synergy's own data is
                // kept.
                source = stats.GetSynergyBase(tech)?.PerkSo?.TryCast<PlayerTechSo>() ?? so;
            }
            catch { source = so; }
        }

        // Levels are capped by the technique's max level when its own tiers are used, and by the
        // base's declared maximum when they are borrowed.
        List<(Modifier template, float levelGain)> gains = Gains(source, source == so
            ? tech.MaxLevel
            : source.maxLevel);
        TechTuning tuning = Tuning.For(so, gains);
        List<Bonus> list = new();
        foreach ((Modifier template, float _) in gains)
        {
            // Tuning entries are matched to gains by the stat enum's name as text. A gain with no
            // entry, a zero or negative chance, or a value within 0.0001 of zero gives no card.
            StatTuning? s = tuning.Stats.FirstOrDefault(s => s.Stat == template.affectedStat.ToString());
            if (s == null || s.Weight <= 0 || Math.Abs(s.Value) <= 0.0001) continue;
            list.Add(new Bonus(template, (float)s.Value, s.Weight));
        }
        // Une seule annonce par technique et par run.
        if (Described.Add(tech.Pointer))
            Log.Msg($"Technique {tech.Name} {tech.Level}/{tech.MaxLevel}{(tech.IsSynergy ? " (synergie)" : "")}"
                    + $"{(source != so ? $", paliers de {source.name}" : "")}, chance {tuning.Weight} : "
                    + string.Join(", ", list.Select(b => $"{b.Template.affectedStat} {b.Value:+0.###;-0.###} (chance {b.Weight}, actuel {Current(tech, b.Template.affectedStat)})")));
        return list;
    }

    /// <summary>Valeur actuelle d'une stat de la technique, pour le log ; "?" si elle est illisible.</summary>
    private static string Current(PerkModel tech, StatType stat)
    {
        // A missing controller or any failure reading the stat falls back to the placeholder
        // instead of breaking the log line. Invariant culture keeps the decimal separator a dot.
        try { return tech.TechStatsController?.ModifiedStats?.GetStatValue(stat).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "?"; }
        catch { return "?"; }
    }

    /// <summary>Ce que gagne en moyenne un niveau de cette technique, une entrée par stat : écart entre le premier et le dernier palier, divisé par le nombre de niveaux moins un.</summary>
    internal static List<(Modifier template, float levelGain)> Gains(PlayerTechSo so, int maxLevel)
    {
        List<(Modifier template, float levelGain)> result = new();
        Il2CppSystem.Collections.Generic.List<ModifierList>? gains = so.globalStatsPerLevel;
        // Only the first Levels tiers are read. With fewer than two there is no spread to divide,
        // so the result is empty.
        int levels = Levels(so, maxLevel);
        if (levels < 2 || gains == null) return result;
        List<Modifier> first = Modifiers(gains[0]);
        // For example, if the first tier gives a stat 10 and tier 5 gives it 30, the gain per
        // level is (30 - 10) / 4 = 5. A stat absent from the first tier is measured from 0, and
        // only the first modifier per stat in the last tier is kept.
        foreach (Modifier last in Modifiers(gains[levels - 1]))
        {
            if (result.Any(r => r.template.affectedStat == last.affectedStat)) continue;
            // The first-tier value must match both the stat and the modifier mode of the last-tier
            // modifier.
            float firstValue = first.FirstOrDefault(m => m.affectedStat == last.affectedStat && m.modifierMode == last.modifierMode)?.modifierValue ?? 0f;
            float levelGain = (last.modifierValue - firstValue) / (levels - 1);
            // Stats that barely change across levels are skipped.
            if (Math.Abs(levelGain) <= 0.0001f) continue;
            Modifier template = new(last, true); // copie native du dernier palier
            // The copy's AddLimit mode is turned into SetLimit. Other modes are kept as they are
            // in the last tier.
            if (template.modifierMode == Modifier.ModifierMode.AddLimit) template.modifierMode = Modifier.ModifierMode.SetLimit;
            result.Add((template, levelGain));
        }
        return result;
    }

    internal static float DefaultValue(StatType stat, float levelGain)
    {
        // The per-level gain is scaled by the Strength preference and rounded to two decimals, so
        // a gain of 5 with the default 0.5 gives 2.5.
        float value = MathF.Round(levelGain * Strength.Value, 2);
        // projectiles et perforation : nombres entiers, au moins 1
        if ((stat == StatType.NumberOfProjectiles
             || stat == StatType.PenetrationEntitiesCount) && value != 0)
            value = MathF.Sign(value) * MathF.Max(1, MathF.Round(MathF.Abs(value)));
        return value;
    }

    /// <summary>
    /// This is the number of usable tiers: the length of the per-level list capped at maxLevel, or
    /// 0 when the list is missing.
    /// </summary>
    internal static int Levels(PlayerTechSo so, int maxLevel) => Math.Min(so.globalStatsPerLevel?.Count ?? 0, maxLevel);

    /// <summary>
    /// Null lists and null entries yield no modifiers, so Gains never handles a null.
    /// </summary>
    private static List<Modifier> Modifiers(ModifierList? list)
        => list?.modifierList.Enumerate().Where(m => m != null).ToList() ?? new();

    internal static void Apply(PerkModel tech, Bonus bonus)
    {
        ModifiedTechStats? stats = tech.TechStatsController?.ModifiedStats;
        if (stats == null)
        {
            // Without stats there is nothing to add to, so the card is dropped and nothing is
            // counted.
            Log.Warning($"{tech.Name} : pas de stats de technique, bonus perdu.");
            return;
        }

        // Each card gets a fresh native copy so every application is a separate modifier that can
        // be removed on its own. The value comes from the card, not from the template.
        Modifier copy = new(bonus.Template, true) { modifierValue = bonus.Value };
        stats.AddModifier(copy, false);
        // The modifier is recorded here so Reset can remove it when the run ends.
        Applied.Add((stats, copy));

        Counts[tech.Pointer] = Counts.GetValueOrDefault(tech.Pointer) + 1;
        // The per-technique total is created on the first card and holds the ID, name and icon
        // used by the recap.
        if (!Totals.TryGetValue(tech.Pointer, out TechTotal? total))
            Totals[tech.Pointer] = total = new TechTotal {
                TechId = tech.PerkSo?.TryCast<PlayerTechSo>()?.ID,
                Fallback = tech.Name, Icon = tech.Icon };
        total.Cards++;
        StatType stat = bonus.Template.affectedStat;
        // Values for the same stat are summed, and the latest card's display mode replaces the
        // stored one. For example, cards of 2 and 3 on one stat store 5.
        total.Stats[stat] = (total.Stats.GetValueOrDefault(stat).Item1 + bonus.Value,
            bonus.Template.modifierDisplayMode);
        // Counters are refreshed at once, so the new count appears without waiting for the
        // half-second timer in OnModUpdate.
        SlotCounters.Refresh();
        Log.Msg($"{tech.Name} : {bonus.Template.affectedStat} {bonus.Value:+0.###;-0.###} ({bonus.Template.modifierMode}, {bonus.Template.modifierDisplayMode}).");
    }
}
