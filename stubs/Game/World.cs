/*
 * Stand-in for the game's own start and run, played from a world file: it loads the assets and
 * their French and English terms, builds the HUD, level-up and pause menus, starts and ends runs
 * with the file's build, and takes the player's actions (level-up, clicks, choices, pause, XP).
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppContent.Scripts.Data_Management.Modifiers;
using Il2CppContent.Scripts.Data_Management.Perks;
using Il2CppContent.Scripts.Data_Management.Perks.Techniques;
using Il2CppContent.Scripts.Data_Management.Recipes;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Data_Management.Stats.StatSo;
using Il2CppContent.Scripts.Data_Management.Tems;
using Il2CppContent.Scripts.Zenject.Services.Localization.Services;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Tems.Systems;
using Il2CppContent.UI.Buttons.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks;
using Il2CppContent.UI.Menus.Pause.Scripts;
using Il2CppContent.UI.Widgets.IngameBuildDisplayer.Scripts.Elements;
using Il2CppContent.UI.Widgets.PerkInfo.TechInfo;
using Il2CppI2.Loc;
using Il2CppTMPro;
using Il2CppZenject;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandIn;

/// <summary>
/// Load reads a JSON world file, matching keys without regard to case. It turns the file's
/// techniques, gear, recipes and Tems into game assets keyed by asset name, registers their terms
/// in both languages, binds the perk and localization services, and builds the HUD, level-up and
/// pause canvases. StartRun then builds the run's stats model from the file's build. Refresh and
/// GainXp dereference that model, so they must come after StartRun, and Pause returns false before
/// it. Refresh writes the XP line and fills both perk bars the same way: techniques first, then
/// gear, and any leftover slot is bound to null.
/// </summary>
public sealed record Names(string French, string English);
public sealed record TechEntry(string Asset, int Id, Names Name, int MaxLevel, bool Synergy, bool Ghost, string[]? Static, string[][] Tiers);
public sealed record GearEntry(string Asset, int Id, Names Name, int MaxLevel);
public sealed record RecipeEntry(string Tech, string Gear, string Synergy);
public sealed record TemEntry(string Name, string? Evolution);
public sealed record BuildEntry(string Tem, int TechSlots, int GearSlots, Dictionary<string, int> Techs, Dictionary<string, int> Gears);
public sealed record WorldFile(string Language, string Stage, TechEntry[] Techs, GearEntry[] Gears, RecipeEntry[] Recipes, TemEntry[] Tems, BuildEntry Build);

public sealed class World
{
    /// <summary>The game's own words, French then English.</summary>
    private static readonly Dictionary<string, (string French, string English)> Words = new()
    {
        ["RewardType/PowerUp"] = ("Amélioration", "Power-up"), ["RewardType/Ability"] = ("Capacité", "Ability"),
        ["RewardType/Gear"] = ("Équipement", "Gear"), ["RewardType/Pickup"] = ("Ramassable", "Pickup"),
        ["RewardType/Evolution"] = ("Évolution", "Evolution"), ["Tems/Evolution"] = ("Votre Tem évolue.", "Your Tem evolves."),
        ["Pickups/Heal/Name"] = ("Soin", "Heal"), ["Pickups/Heal/Description"] = ("Rend toute la vie.", "Restores all health."),
        ["Pickups/Pansuns/Name"] = ("Pansuns", "Pansuns"), ["Pickups/Pansuns/Description"] = ("+25 pansuns.", "+25 pansuns."),
        ["UI/Reroll"] = ("Relance", "Reroll"), ["UI/New"] = ("Nouveau !", "New!"), ["UI/Details"] = ("Détails", "Details"),
        ["UI/Synergy"] = ("Synergie", "Synergy"), ["UI/LevelUp"] = ("Niveau supérieur !", "Level up!"), ["UI/Pause"] = ("Pause", "Pause"),
    };

    private readonly WorldFile _file;
    private readonly Dictionary<string, PerkSo> _perks = new();
    private readonly Dictionary<string, TemSo> _tems = new();
    private IngamePerkElement[] _hudSlots = null!, _pauseSlots = null!;
    private TMP_Text _hudText = null!;

    public StageSo Stage { get; } = new() { name = "Stage" };
    public IngameStatsModel? Stats { get; private set; }
    public LevelUpMenu LevelUpMenu { get; private set; } = null!;
    public PauseMenu PauseMenu { get; private set; } = null!;

    private World(WorldFile file) => _file = file;

    public static World Load(string path)
    {
        var file = JsonSerializer.Deserialize<WorldFile>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var world = new World(file);
        world.LoadData();
        return world;
    }

    /// <summary>Loads the assets, the terms and the scene; the game's data is ready after it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadData()
    {
        foreach ((string term, (string fr, string en)) in Words) Term(term, new Names(fr, en));
        foreach (TechEntry t in _file.Techs)
        {
            var so = Perk(new PlayerTechSo { isGhost = t.Ghost, isSynergy = t.Synergy }, t.Asset, t.Id, t.Name, t.MaxLevel);
            foreach (string m in t.Static ?? []) so.staticModifiers.modifierList.Add(Modifier(m));
            foreach (string[] tier in t.Tiers)
            {
                var list = new ModifierList();
                foreach (string m in tier) list.modifierList.Add(Modifier(m));
                so.globalStatsPerLevel.Add(list);
            }
        }
        foreach (GearEntry g in _file.Gears) Perk(new PerkSo(), g.Asset, g.Id, g.Name, g.MaxLevel);
        foreach (RecipeEntry r in _file.Recipes)
            _ = new RecipeSo { name = r.Synergy, baseTech = _perks[r.Tech], baseGear = _perks[r.Gear], synergyTech = _perks[r.Synergy] };
        foreach (TemEntry t in _file.Tems) { _tems[t.Name] = new TemSo { name = t.Name }; Term("Tems/" + t.Name, new Names(t.Name, t.Name)); }
        foreach (TemEntry t in _file.Tems.Where(t => t.Evolution != null))
            (_tems[t.Name].evolves, _tems[t.Name].Evolution) = (true, _tems[t.Evolution!]);

        var localization = new LocalizationService();
        ProjectContext.Instance = new ProjectContext();
        ProjectContext.Instance.Container.BindInstance(new PerkSystem());
        ProjectContext.Instance.Container.BindInstance(localization);
        LocalizationManager.CurrentLanguage = _file.Language;
        EventSystem.current = Node("EventSystem", null, typeof(EventSystem)).GetComponent<EventSystem>();
        BuildHud();
        BuildLevelUpMenu(localization);
        BuildPauseMenu();
    }

    private T Perk<T>(T so, string asset, int id, Names name, int maxLevel) where T : PerkSo
    {
        (so.name, so.ID, so.maxLevel) = (asset, id, maxLevel);
        so.sprite = Sprite.Create(null, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        Term(so.NameTerm, name);
        Term(so.DescriptionTerm, new Names("Améliore " + name.French + ".", "Upgrades " + name.English + "."));
        _perks[asset] = so;
        return so;
    }

    private static void Term(string term, Names names)
    {
        LocalizationManager.AddTranslation(term, "French", names.French);
        LocalizationManager.AddTranslation(term, "English", names.English);
    }

    /// <summary>"DMG Add Percentage 10": stat, mode, display mode, value.</summary>
    private static Modifier Modifier(string text)
    {
        string[] p = text.Split(' ');
        return new Modifier
        {
            affectedStat = Enum.Parse<StatType>(p[0]), modifierMode = Enum.Parse<Modifier.ModifierMode>(p[1]),
            modifierDisplayMode = Enum.Parse<Modifier.ModifierDisplayMode>(p[2]), modifierValue = float.Parse(p[3], CultureInfo.InvariantCulture),
        };
    }

    /// <summary>A new run with the file's build.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRun(StageSo stage)
    {
        BuildEntry build = _file.Build;
        Stats = new IngameStatsModel { TechSlots = build.TechSlots, GearSlots = build.GearSlots, Tem = new TemModel(_tems[build.Tem]) };
        foreach ((string asset, int level) in build.Techs) Stats.EquippedTechs.Add(new PerkModel(_perks[asset], level));
        foreach ((string asset, int level) in build.Gears) Stats.EquippedGears.Add(new PerkModel(_perks[asset], level));
        Stats.LeveledUp += LevelUp;
        LevelUpMenu.IngameStatsModel = Stats;
        LevelUpMenu.gameObject.SetActive(false);
        PauseMenu.gameObject.SetActive(false);
        Refresh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndRun()
    {
        LevelUpMenu.gameObject.SetActive(false);
        PauseMenu.gameObject.SetActive(false);
    }

    public void LevelUp() => LevelUpMenu.Listener.Show();
    public void GainXp(float amount) { Stats!.GainXp(amount); Refresh(); }

    /// <summary>Clicks the visible button with this label; false when there is none.</summary>
    public bool Click(string label)
    {
        Button? button = UnityEngine.Object.FindObjectsOfType<Button>(false)
            .FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>(false)?.text == label);
        button?.onClick.Invoke();
        return button != null;
    }

    /// <summary>Takes the level-up menu's n-th card, from 1; false when the menu shows none.</summary>
    public bool Choose(int n)
    {
        PerkElement[] cards = LevelUpMenu.IsVisible ? LevelUpMenu.options.GetComponentsInChildren<PerkElement>(false) : [];
        if (n < 1 || n > cards.Length) return false;
        LevelUpMenu.Listener.OnNewElementClicked(cards[n - 1].Displayable!);
        return true;
    }

    /// <summary>The pause menu, its card on the n-th equipped technique, from 1.</summary>
    public bool Pause(int n)
    {
        if (Stats == null || n < 1 || n > Stats.EquippedTechs.Count) return false;
        PauseMenu.gameObject.SetActive(true);
        Refresh();
        PauseMenu.perkCardWidget.RefreshInfo(Stats.EquippedTechs[n - 1]);
        return true;
    }

    public void Resume() => PauseMenu.gameObject.SetActive(false);

    private void Refresh()
    {
        _hudText.text = $"XP {Stats!.Xp.ToString(CultureInfo.InvariantCulture)}/{IngameStatsModel.XpPerLevel} · Pansuns {Stats.Pansuns}";
        foreach (IngamePerkElement[] bar in new[] { _hudSlots, _pauseSlots })
            for (int i = 0; i < bar.Length; i++)
            {
                int gear = i - Stats.EquippedTechs.Count;
                bar[i].Bind(gear < 0 ? Stats.EquippedTechs[i] : gear < Stats.EquippedGears.Count ? Stats.EquippedGears[gear] : null);
            }
    }

    private static GameObject Node(string name, Transform? parent, params Type[] components)
    {
        var go = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }

    private static TMP_Text Text(string name, Transform parent, string text = "", string? term = null)
    {
        var label = Node(name, parent, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        label.text = text;
        if (term != null) label.gameObject.AddComponent<Localize>().SetTerm(term);
        return label;
    }

    private void BuildHud()
    {
        GameObject hud = Node("HUDMenu", null, typeof(Canvas));
        _hudText = Text("Xp", hud.transform);
        _hudSlots = Bar(hud.transform);
    }

    private IngamePerkElement[] Bar(Transform parent)
    {
        Transform bar = Node("PerkBar", parent, typeof(HorizontalLayoutGroup)).transform;
        return Enumerable.Range(0, _file.Build.TechSlots + _file.Build.GearSlots).Select(i =>
        {
            var slot = Node("PerkSlot", bar, typeof(IngamePerkElement)).GetComponent<IngamePerkElement>();
            Node("Icon", slot.transform, typeof(Image));
            slot.nameText = Text("Name", slot.transform);
            slot.levelElement = (RectTransform)Node("Level", slot.transform).transform;
            Text("LevelText", slot.levelElement, "", null).fontSize = 24;
            slot.synergyContent = Node("SynergyContent", slot.transform);
            slot.synergyIcon = Node("SynergyIcon", slot.synergyContent.transform, typeof(Image)).GetComponent<Image>();
            return slot;
        }).ToArray();
    }

    private void BuildLevelUpMenu(LocalizationService localization)
    {
        GameObject root = Node("LevelUpMenu", null, typeof(Canvas), typeof(LevelUpMenu));
        LevelUpMenu = root.GetComponent<LevelUpMenu>();
        LevelUpMenu.Listener = new LevelUpMenuController { Menu = LevelUpMenu };
        LevelUpMenu.Listener.Chosen += Refresh;
        Text("Title", root.transform, "", "UI/LevelUp");
        LevelUpMenu.options = Node("Options", root.transform, typeof(HorizontalLayoutGroup)).transform;

        GameObject prefab = Node("Card", root.transform, typeof(Image), typeof(PerkElement));
        prefab.SetActive(false);
        PerkElement card = prefab.GetComponent<PerkElement>();
        card.LocalizationService = localization;
        card.perkImage = Node("Icon", prefab.transform, typeof(Image)).GetComponent<Image>();
        card.typeLocalize = Text("Type", prefab.transform).gameObject.AddComponent<Localize>();
        card.nameLocalize = Text("Name", prefab.transform).gameObject.AddComponent<Localize>();
        card.perkDescriptionText = Text("Description", prefab.transform);
        card.descriptionLocalize = card.perkDescriptionText.gameObject.AddComponent<Localize>();
        card.synergyInfoWidget = Node("Synergy", prefab.transform, typeof(SynergyInfoWidget), typeof(CanvasGroup)).GetComponent<SynergyInfoWidget>();
        card.synergyInfoWidget.canvasGroup = card.synergyInfoWidget.GetComponent<CanvasGroup>();
        Text("Text", card.synergyInfoWidget.transform, "", "UI/Synergy");
        card.levelProgressionWidget = (RectTransform)Node("LevelBar", prefab.transform).transform;
        card.levelText = Text("LevelText", Node("LevelContent", card.levelProgressionWidget).transform);
        GameObject fresh = Node("NewContent", card.levelProgressionWidget);
        Text("NewText", fresh.transform, "", "UI/New");
        fresh.SetActive(false);
        Text("DetailsText", Node("BottomContent", prefab.transform).transform, "", "UI/Details");
        LevelUpMenu.cardPrefab = card;

        Transform row = Node("Buttons", root.transform, typeof(HorizontalLayoutGroup)).transform;
        GameObject reroll = Node("RerollButton", row, typeof(Image), typeof(Button), typeof(ValuableButton));
        ((RectTransform)reroll.transform).sizeDelta = new Vector2(200, 80);
        reroll.GetComponent<Button>().onClick.AddListener(() => LevelUpMenu.DisplayOptionPerks(LevelUpMenu.RollSource.Reroll));
        Text("Label", reroll.transform, "", "UI/Reroll").fontSize = 40;
        Text("Price", reroll.transform, "x2").fontSize = 28;
        LevelUpMenu.rerollButton = reroll.GetComponent<ValuableButton>();
        root.SetActive(false);
    }

    private void BuildPauseMenu()
    {
        GameObject root = Node("PauseMenu", null, typeof(Canvas), typeof(PauseMenu));
        PauseMenu = root.GetComponent<PauseMenu>();
        Text("Title", root.transform, "", "UI/Pause");
        _pauseSlots = Bar(root.transform);
        GameObject card = Node("PerkCard", Node("Info", root.transform, typeof(VerticalLayoutGroup)).transform, typeof(Image), typeof(PerkCardWidget));
        ((RectTransform)card.transform).sizeDelta = new Vector2(400, 300);
        PerkCardWidget widget = card.GetComponent<PerkCardWidget>();
        widget.perkIcon = Node("Icon", card.transform, typeof(Image)).GetComponent<Image>();
        widget.nameLocalize = Text("Name", card.transform).gameObject.AddComponent<Localize>();
        widget.perkInfoWidget = Text("Level", card.transform).rectTransform;
        widget.descriptionText = Text("Description", card.transform);
        widget.descriptionText.fontSize = 24;
        widget.descriptionText.rectTransform.sizeDelta = new Vector2(360, 150);
        PauseMenu.perkCardWidget = widget;
        root.SetActive(false);
    }
}
