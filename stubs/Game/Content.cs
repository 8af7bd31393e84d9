/*
 * Stand-in for the game's data and systems: stats and modifiers, technique, gear, recipe, Tem and
 * stage assets, the run's models (perks, pickups, Tem, player stats with XP), technique stats that
 * add up their modifiers, recipes, localization and text post-processing, and the DI container.
 */
using System.Runtime.CompilerServices;
using Il2CppContent.Scripts.Data_Management.Modifiers;
using Il2CppContent.Scripts.Data_Management.Perks;
using Il2CppContent.Scripts.Data_Management.Perks.Techniques;
using Il2CppContent.Scripts.Data_Management.Pickups.PickupSo;
using Il2CppContent.Scripts.Data_Management.Recipes;
using Il2CppContent.Scripts.Data_Management.Stats.StatSo;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Zenject.Services.TextPostprocessor.Scripts;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Recipes.Providers;
using Il2CppContent.Scripts.Zenject.Systems.TechStats.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Tems.Systems;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Interfaces;
using Il2CppContent.UI.Widgets.Chest.Scripts.IRewardable;
using Il2CppI2.Loc;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppList = Il2CppSystem.Collections.Generic;

namespace Il2CppContent.Scripts.Data_Management.Stats.StatSo
{
    public enum StatType
    {
        DMG, BaseDamage, SecondaryDamage, Projectiles, NumberOfProjectiles, PenetrationEntitiesCount, CD, Cooldown,
        DUR, Duration, SecondaryDuration, StatusDuration, CriticalProbability, CriticalDamage, SPD, Area,
        AreaMultiplier, Pierce, Range, Knockback, SecondaryKnockback, Rate, SecondaryRate, AttackRatePercentage,
        SecondaryRatePercentage, HitCooldown, FlatHealth, ARecovery, DEF, SuddenRecovery, SuddenDeathProbability,
        Hull, BankMax, Salvage, SalvageRate, Countermeasures, CountermeasuresEffect, CountermeasuresEffectRate,
        CountermeasuresRechargeRate, CountermeasuresMax, PowerMax, CoilRange, CruiseLaserRange, CruiseSpeedMax, Xp,
        Thrust, SprintSpeed, SprintRate, LaserRange, SalvageRange,
    }
}

namespace Il2CppContent.Scripts.Data_Management.Modifiers
{
    public sealed class Modifier : Il2CppObjectBase
    {
        public enum ModifierMode { Add, Multiply, AddLimit, SetLimit }
        public enum ModifierDisplayMode { Flat, Percentage, Seconds, Multiplier, Multiplicative }

        public Modifier() { }

        /// <summary>A native copy of another modifier.</summary>
        public Modifier(Modifier source, bool copy)
            => (affectedStat, modifierMode, modifierDisplayMode, modifierValue) =
                (source.affectedStat, source.modifierMode, source.modifierDisplayMode, source.modifierValue);

        public StatType affectedStat;
        public ModifierMode modifierMode;
        public ModifierDisplayMode modifierDisplayMode;
        public float modifierValue;
    }

    public sealed class ModifierList : Il2CppObjectBase
    {
        public Il2CppList.List<Modifier> modifierList = new();
    }
}

namespace Il2CppContent.Scripts.Data_Management.Perks
{
    /// <summary>A technique's or a gear's asset.</summary>
    public class PerkSo : UnityEngine.ScriptableObject
    {
        public int ID;
        public int maxLevel;
        public UnityEngine.Sprite? sprite;
        public string NameTerm => $"Perks/{ID}/Name";
        public string DescriptionTerm => $"Perks/{ID}/Description";
    }
}

namespace Il2CppContent.Scripts.Data_Management.Perks.Techniques
{
    public sealed class PlayerTechSo : PerkSo
    {
        public bool isGhost;
        public bool isSynergy;
        public ModifierList staticModifiers = new();
        public Il2CppList.List<ModifierList> globalStatsPerLevel = new();
    }
}

namespace Il2CppContent.Scripts.Data_Management.Recipes
{
    /// <summary>A base technique and a gear make a synergy technique.</summary>
    public sealed class RecipeSo : UnityEngine.ScriptableObject
    {
        public PerkSo baseTech = null!;
        public PerkSo? baseGear;
        public PerkSo synergyTech = null!;
    }
}

namespace Il2CppContent.Scripts.Data_Management.Tems
{
    public sealed class TemSo : UnityEngine.ScriptableObject
    {
        public bool evolves;
        public TemSo? Evolution;
        public TemSo? SecondaryEvolution;
    }
}

namespace Il2CppContent.Scripts.Data_Management.Stages
{
    public sealed class StageSo : UnityEngine.ScriptableObject { }
}

namespace Il2CppContent.Scripts.Data_Management.Pickups.PickupSo
{
    public enum PickupEnum { Heal, Pansuns }
}

namespace Il2CppContent.UI.Widgets.Chest.Scripts.IRewardable
{
    public enum RewardType { PowerUp, Ability, Gear, Pickup, Evolution }
}

namespace Il2CppContent.Scripts.Zenject.Systems.Perks.Systems
{
    /// <summary>A technique or gear in a run, at its level.</summary>
    public sealed class PerkModel : ILevelUpDisplayable
    {
        public PerkModel(PerkSo so, int level)
        {
            (PerkSo, Level) = (so, level);
            if (so is PlayerTechSo) TechStatsController = new TechStatsController(this);
        }

        public PerkSo PerkSo { get; }
        public int Level { get; set; }
        public int MaxLevel => PerkSo.maxLevel;
        public bool IsMaxed => Level >= MaxLevel;
        public bool IsSynergy => PerkSo is PlayerTechSo { isSynergy: true };
        public string Name => LocalizationManager.GetTranslation(PerkSo.NameTerm) ?? PerkSo.name;
        public UnityEngine.Sprite? Icon => PerkSo.sprite;
        public TechStatsController? TechStatsController { get; set; }

        public RewardType ItemType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => PerkSo is PlayerTechSo ? RewardType.PowerUp : RewardType.Gear;
        }
    }

    public sealed class PerkSystem
    {
        public RecipeProvider _recipeProvider = new();
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems.Recipes.Providers
{
    public sealed class RecipeProvider
    {
        /// <summary>The recipes that start from this technique.</summary>
        public Il2CppList.List<RecipeSo> GetPerkRecipes(PerkModel perk, bool unlockedOnly)
        {
            var recipes = new Il2CppList.List<RecipeSo>();
            foreach (RecipeSo recipe in UnityEngine.Resources.FindObjectsOfTypeAll<RecipeSo>())
                if (recipe.baseTech == perk.PerkSo) recipes.Add(recipe);
            return recipes;
        }
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems.TechStats.Systems
{
    public sealed class TechStatsController
    {
        public TechStatsController(PerkModel tech) => ModifiedStats = new ModifiedTechStats(tech);
        public ModifiedTechStats ModifiedStats { get; }
    }

    /// <summary>A technique's stats: its static modifiers, those of its current tier, and the added ones.</summary>
    public sealed class ModifiedTechStats
    {
        private readonly PerkModel _tech;
        private readonly List<Modifier> _added = new();

        public ModifiedTechStats(PerkModel tech) => _tech = tech;

        public void AddModifier(Modifier modifier, bool refresh) => _added.Add(modifier);
        public void RemoveModifier(Modifier modifier) => _added.Remove(modifier);
        public float GetStatValue(StatType stat) => Modifiers().Where(m => m.affectedStat == stat).Sum(m => m.modifierValue);

        public IEnumerable<Modifier> Modifiers()
        {
            var so = (PlayerTechSo)_tech.PerkSo;
            var all = new List<Modifier>();
            void Add(ModifierList list) { for (int i = 0; i < list.modifierList.Count; i++) all.Add(list.modifierList[i]); }
            Add(so.staticModifiers);
            int tier = Math.Min(_tech.Level, so.globalStatsPerLevel.Count) - 1;
            if (tier >= 0) Add(so.globalStatsPerLevel[tier]);
            return all.Concat(_added);
        }
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems.Pickups.Systems
{
    public sealed class PickupStaticModel
    {
        public PickupEnum PickupType;
        public string NameTerm => $"Pickups/{PickupType}/Name";
        public string DescriptionTerm => $"Pickups/{PickupType}/Description";
    }

    public sealed class PickupModel : ILevelUpDisplayable
    {
        public PickupModel(PickupEnum type) => StaticModel = new PickupStaticModel { PickupType = type };
        public PickupStaticModel StaticModel { get; }
        public string Name => LocalizationManager.GetTranslation(StaticModel.NameTerm) ?? StaticModel.PickupType.ToString();
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems.Tems.Systems
{
    public sealed class TemStaticModel
    {
        public TemSo ScriptableObject = null!;
    }

    public sealed class TemModel : ILevelUpDisplayable
    {
        public TemModel(TemSo so) => StaticModel = new TemStaticModel { ScriptableObject = so };
        public TemStaticModel StaticModel { get; }
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems
{
    /// <summary>The player's build and progress in a run.</summary>
    public sealed class IngameStatsModel : Il2CppObjectBase
    {
        public const float XpPerLevel = 100;

        public Il2CppList.List<PerkModel> EquippedTechs { get; } = new();
        public Il2CppList.List<PerkModel> EquippedGears { get; } = new();
        public int TechSlots, GearSlots;
        public bool MaxTechsReached => EquippedTechs.Count >= TechSlots;
        public bool MaxGearsReached => EquippedGears.Count >= GearSlots;
        public TemModel? Tem { get; set; }
        /// <summary>The Tem's own technique, apart from the equipped ones; none in the stand-in's runs.</summary>
        public PerkModel? ActiveTech { get; set; }
        public float Xp { get; private set; }
        public int Pansuns { get; set; }

        /// <summary>Raised for each level the XP reaches.</summary>
        public event Action? LeveledUp;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GainXp(float amount)
        {
            for (Xp += amount; Xp >= XpPerLevel; Xp -= XpPerLevel) LeveledUp?.Invoke();
        }

        /// <summary>The base technique a synergy was made from, at its max level.</summary>
        public PerkModel? GetSynergyBase(PerkModel synergy)
        {
            RecipeSo? recipe = UnityEngine.Resources.FindObjectsOfTypeAll<RecipeSo>().FirstOrDefault(r => r.synergyTech == synergy.PerkSo);
            return recipe == null ? null : new PerkModel(recipe.baseTech, recipe.baseTech.maxLevel);
        }
    }
}

namespace Il2CppContent.Scripts.Zenject.Services.TextPostprocessor.Scripts
{
    public sealed class TextPostprocessorService
    {
        /// <summary>Takes the stat and status markers out of a perk's text.</summary>
        public string ProcessPerkText(PerkModel? perk, string text, bool preview, bool compact)
            => System.Text.RegularExpressions.Regex.Replace(text, @"\[(Stat|Status):[^\]]*\]", "");
    }
}

namespace Il2CppContent.Scripts.Zenject.Services.Localization.Services
{
    public sealed class LocalizationService
    {
        public TextPostprocessorService _textPostProcessorService = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetPerkDescription(Localize? localize, PerkModel? perkModel)
        {
            if (perkModel is null) return "";
            localize?.SetTerm(perkModel.PerkSo.DescriptionTerm);
            string text = LocalizationManager.GetTranslation(perkModel.PerkSo.DescriptionTerm) ?? "";
            return _textPostProcessorService.ProcessPerkText(perkModel, text, false, false);
        }
    }
}

namespace Il2CppZenject
{
    public sealed class DiContainer
    {
        private readonly Dictionary<Type, object> _instances = new();
        public void BindInstance<T>(T instance) where T : class => _instances[typeof(T)] = instance;
        public T? TryResolve<T>() where T : class => _instances.GetValueOrDefault(typeof(T)) as T;
    }

    public sealed class ProjectContext
    {
        public static ProjectContext? Instance { get; set; }
        public static bool HasInstance => Instance != null;
        public DiContainer Container { get; } = new();
    }
}
