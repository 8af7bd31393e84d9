/*
 * Builds the card wording and stat names in French and English. Term turns a bonus into a
 * localization key and registers both wordings under it. Those wordings use Label's phrase for the
 * stat and Value's formatted number. PlainLabel derives a bare stat name from the same Label
 * phrases, so cards, tuning file and stat names share one vocabulary. The language is read from
 * LocalizedTexts.IsFrench on every access, so nothing here caches text across a language switch.
 */
using System.Collections.Generic;
using System.Globalization;
using Il2CppContent.Scripts.Data_Management.Stats;
using LanneTra.OverExtend.Models;
using StatSo = Il2CppContent.Scripts.Data_Management.Stats.StatSo;
using L = LanneTra.Data.Services.Localization;

namespace LanneTra.OverExtend.Services;

internal static class Texts
{
    /// <summary>
    /// Evaluated on each use, so every string built after a language change follows the new
    /// language.
    /// </summary>
    static bool French => LanneTra.Data.Services.LocalizedTexts.IsFrench;

    internal static string Button => "Over Extend";
    internal static string Random => French ? "Sélection aléatoire" : "Random selection";
    internal static string Recap => French ? "Récap Over Extend" : "Over Extend recap";
    internal static string Close => French ? "Fermer" : "Close";
    internal static string Confirm => French ? "Confirmer ? (irréversible)" : "Confirm? (irreversible)";

    /// <summary>Chaque ligne se construit à partir du stat touché et de la valeur
    /// de la carte : les formules suivent toutes seules un changement de stat.</summary>
    internal static string Term(Bonus bonus)
    {
        var stat = bonus.Template.affectedStat;
        // The key joins the stat with the value printed to at most three decimals in invariant
        // culture, e.g. DMG with 0.15 gives "LanneTra/OverExtend/DMG_0.15". Two cards on the same
        // stat with different values therefore get distinct terms, while equal stat and value
        // share one key.
        var key = $"LanneTra/OverExtend/{stat}_{bonus.Value.ToString("0.###", CultureInfo.InvariantCulture)}";
        var (fr, en) = Label(stat);
        // Only a strictly positive value takes the raise wording; zero and negatives take the
        // reduce wording.
        var raise = bonus.Value > 0;
        // The English sentence is built once and used both as the English entry and as the third
        // argument passed to RegisterTerm.
        var english = $"{(raise ? "Increases" : "Reduces")} {en} by {Value(bonus, french: false)}";
        // Both language entries are registered on every call, so the term always matches the bonus
        // being shown.
        L.RegisterTerm(key, new Dictionary<string, string>
        {
            ["French"] = $"{(raise ? "Augmente" : "Réduit")} {fr} de {Value(bonus, french: true)}",
            ["English"] = english,
        }, english);
        return key;
    }

    /// <summary>
    /// Registers a fixed term whose text is the Button label in both languages, then returns that
    /// term's key.
    /// </summary>
    internal static string Footer()
    {
        L.RegisterTerm("LanneTra/OverExtend/Footer", new Dictionary<string, string>
        {
            ["French"] = Button,
            ["English"] = Button,
        }, Button);
        return "LanneTra/OverExtend/Footer";
    }

    static string Value(Bonus bonus, bool french)
        => Value(bonus.Value, bonus.Template.modifierDisplayMode, french);

    /// <summary>
    /// Overload for callers outside this class: the number is formatted in the game's current
    /// language.
    /// </summary>
    internal static string Value(float v, Il2CppContent.Scripts.Data_Management.Modifiers.Modifier.ModifierDisplayMode mode)
        => Value(v, mode, French);

    static string Value(float v, Il2CppContent.Scripts.Data_Management.Modifiers.Modifier.ModifierDisplayMode mode, bool french)
    {
        // Formats in invariant culture so the pattern's decimal separator is always a dot, then
        // swaps it for a comma in French: 0.25 with "+0.##;-0.##" gives "+0.25", or "+0,25" in
        // French.
        string Format(float x, string pattern)
        {
            var s = x.ToString(pattern, CultureInfo.InvariantCulture);
            return french ? s.Replace('.', ',') : s;
        }
        // The two-section pattern always shows a sign. Percentage and Seconds add a unit suffix,
        // e.g. 15 gives "+15%". Multiplier shows 1 + v without a sign, so v = 0.2 gives "×1.2" and
        // v = -0.5 gives "×0.5". Any other mode gives the bare signed number.
        var text = mode switch
        {
            Il2CppContent.Scripts.Data_Management.Modifiers.Modifier.ModifierDisplayMode.Percentage => Format(v, "+0.##;-0.##") + "%",
            Il2CppContent.Scripts.Data_Management.Modifiers.Modifier.ModifierDisplayMode.Seconds => Format(v, "+0.##;-0.##") + "s",
            Il2CppContent.Scripts.Data_Management.Modifiers.Modifier.ModifierDisplayMode.Multiplier => "×" + Format(1f + v, "0.##"),
            _ => Format(v, "+0.##;-0.##"),
        };
        // The result is wrapped in a fixed rich-text color tag, so it is meant for TextMeshPro
        // display, not for plain logs or files.
        return $"<color=#7EE04F>{text}</color>";
    }

    /// <summary>Nom du stat (« les dégâts », « la portée »…) tiré des mêmes
    /// libellés que les cartes : aucune reformulation ici.</summary>
    internal static string PlainLabel(StatSo.StatType stat) => PlainLabel(stat, french: true);

    /// <summary>Le nom du stat, dans la langue du jeu.</summary>
    internal static string StatName(StatSo.StatType stat) => PlainLabel(stat, French);

    /// <summary>
    /// Removes every [Stat:…] or [Status:…] marker, then one leading article, then upper-cases the
    /// first letter. For example, "les [Stat:DMG]dégâts" becomes "les dégâts", then "dégâts", then
    /// "Dégâts", and "the number of [Stat:Projectile]Projectiles" becomes "Projectiles". French "le
    /// nombre de" is not in the list, so it stays ("Nombre de projectiles"). An empty result falls
    /// back to the enum name.
    /// </summary>
    static string PlainLabel(StatSo.StatType stat, bool french)
    {
        var (fr, en) = Label(stat);
        var text = System.Text.RegularExpressions.Regex.Replace(french ? fr : en, @"\[(Stat|Status):[^\]]*\]", "");
        // « les dégâts » → « dégâts », « la portée » → « portée »
        text = System.Text.RegularExpressions.Regex.Replace(text, @"^(les |le |la |l'|the number of |the )", "");
        return text.Length > 0 ? char.ToUpperInvariant(text[0]) + text[1..] : stat.ToString();
    }

    /// <summary>
    /// Several enum values share one phrase, e.g. DMG and BaseDamage, or Area and AreaMultiplier.
    /// Any stat not listed falls back to its enum name in both languages. Range is the only listed
    /// phrase without a marker.
    /// </summary>
    static (string French, string English) Label(StatSo.StatType stat) => stat switch
    {
        StatSo.StatType.DMG or StatSo.StatType.BaseDamage =>
            ("les [Stat:DMG]dégâts", "[Stat:DMG]Damage"),
        StatSo.StatType.SecondaryDamage =>
            ("les [Stat:SecondaryDamage]dégâts secondaires", "[Stat:SecondaryDamage]Secondary damage"),
        StatSo.StatType.Projectiles =>
            ("le nombre de [Stat:Projectile]projectiles", "the number of [Stat:Projectile]Projectiles"),
        StatSo.StatType.CD or StatSo.StatType.Cooldown =>
            ("la [Stat:CD]recharge", "the [Stat:CD]Cooldown"),
        StatSo.StatType.DUR or StatSo.StatType.Duration =>
            ("la [Stat:DUR]durée", "the [Stat:DUR]Duration"),
        StatSo.StatType.SecondaryDuration =>
            ("la [Stat:DUR]durée secondaire", "the secondary [Stat:DUR]Duration"),
        StatSo.StatType.StatusDuration =>
            ("la [Stat:DUR]durée des états", "the [Stat:DUR]Status duration"),
        StatSo.StatType.CriticalProbability =>
            ("les [Stat:CriticalProbability]chances de critique", "[Stat:CriticalProbability]Critical Probability"),
        StatSo.StatType.CriticalDamage =>
            ("les [Stat:CriticalDamage]dégâts critiques", "[Stat:CriticalDamage]Critical Damage"),
        StatSo.StatType.SPD =>
            ("la [Stat:SPD]vitesse", "[Stat:SPD]Speed"),
        StatSo.StatType.Area or StatSo.StatType.AreaMultiplier =>
            ("la [Stat:Area]zone", "the [Stat:Area]Area"),
        StatSo.StatType.Pierce =>
            ("la [Stat:Pierce]perforation", "[Stat:Pierce]Pierce"),
        StatSo.StatType.Range =>
            ("la portée", "the Range"),
        StatSo.StatType.Knockback or StatSo.StatType.SecondaryKnockback =>
            ("le [Stat:KB]recul", "[Stat:KB]Knockback"),
        StatSo.StatType.Rate or StatSo.StatType.SecondaryRate =>
            ("le [Stat:Rate]délai entre deux tirs", "the [Stat:Rate]Fire rate delay"),
        StatSo.StatType.AttackRatePercentage or StatSo.StatType.SecondaryRatePercentage =>
            ("la [Stat:Rate]vitesse d'attaque", "the [Stat:Rate]Attack speed"),
        StatSo.StatType.HitCooldown =>
            ("le [Stat:HitCooldown]délai entre deux coups", "the [Stat:HitCooldown]Hit cooldown"),
        StatSo.StatType.FlatHealth or StatSo.StatType.ARecovery =>
            ("les [Stat:Recovery]soins", "[Stat:Recovery]Healing"),
        StatSo.StatType.DEF =>
            ("l'[Stat:DEF]armure", "[Stat:DEF]Armor"),
        StatSo.StatType.SuddenRecovery =>
            ("les [Stat:Recovery]soins immédiats", "[Stat:Recovery]Instant healing"),
        StatSo.StatType.SuddenDeathProbability =>
            ("les chances de [Status:Doomed]Condamné", "the [Status:Doomed]Doomed chance"),
        _ => (stat.ToString(), stat.ToString()),
    };
}
