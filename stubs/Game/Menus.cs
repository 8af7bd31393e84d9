/*
 * Stand-in for the game's menus: the level-up menu that builds its options and shows them on
 * pooled cards, its listener, the reroll button, the HUD and pause bars of perk slots, and the
 * pause menu's description card.
 */
using System.Runtime.CompilerServices;
using Il2CppContent.Scripts.Data_Management.Perks.Techniques;
using Il2CppContent.Scripts.Data_Management.Pickups.PickupSo;
using Il2CppContent.Scripts.Zenject.Services.Localization.Services;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Pickups.Systems;
using Il2CppContent.Scripts.Zenject.Systems.PlayerStats.Systems;
using Il2CppContent.Scripts.Zenject.Systems.Tems.Systems;
using Il2CppContent.UI.Buttons.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Interfaces;
using Il2CppI2.Loc;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppList = Il2CppSystem.Collections.Generic;

namespace Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Interfaces
{
    /// <summary>An option of the level-up menu: a perk, a pickup or a Tem evolution.</summary>
    public class ILevelUpDisplayable : Il2CppObjectBase
    {
        protected ILevelUpDisplayable() { }
        public ILevelUpDisplayable(IntPtr pointer) : base(pointer) { }
    }
}

namespace Il2CppContent.UI.Buttons.Scripts
{
    public sealed class ValuableButton : MonoBehaviour { }
}

namespace Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks
{
    public sealed class SynergyInfoWidget : MonoBehaviour
    {
        public CanvasGroup canvasGroup = null!;
    }

    /// <summary>A level-up card, reused from one level-up to the next.</summary>
    public sealed class PerkElement : MonoBehaviour
    {
        public ILevelUpDisplayable? Displayable;
        public Image perkImage = null!;
        public Localize typeLocalize = null!, nameLocalize = null!, descriptionLocalize = null!;
        public TMP_Text perkDescriptionText = null!, levelText = null!;
        public SynergyInfoWidget synergyInfoWidget = null!;
        public RectTransform levelProgressionWidget = null!;
        public LocalizationService LocalizationService = null!;

        public PerkModel? PerkModel => Displayable?.TryCast<PerkModel>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshElementInternal()
        {
            if (PerkModel is { } perk)
            {
                perkImage.sprite = perk.Icon;
                SetTypeTerm();
                SetNameTerm();
                perkDescriptionText.text = LocalizationService.GetPerkDescription(descriptionLocalize, perk);
                synergyInfoWidget.canvasGroup.alpha = perk.PerkSo is PlayerTechSo ? 1f : 0f;
                levelText.text = $"{perk.Level} → {perk.Level + 1}";
                return;
            }
            PickupModel? pickup = Displayable?.TryCast<PickupModel>();
            string tem = $"Tems/{Displayable?.TryCast<TemModel>()?.StaticModel.ScriptableObject.name}";
            perkImage.sprite = null;
            typeLocalize.SetTerm(pickup != null ? "RewardType/Pickup" : "RewardType/Evolution");
            nameLocalize.SetTerm(pickup?.StaticModel.NameTerm ?? tem);
            descriptionLocalize.SetTerm(pickup?.StaticModel.DescriptionTerm ?? "Tems/Evolution");
            synergyInfoWidget.canvasGroup.alpha = 0f;
            levelText.text = "";
        }

        public void SetTypeTerm() => typeLocalize.SetTerm("RewardType/" + PerkModel!.ItemType);
        public void SetNameTerm() => nameLocalize.SetTerm(PerkModel!.PerkSo.NameTerm);
    }
}

namespace Il2CppContent.UI.Menus.LevelUp.Scripts
{
    public sealed class LevelUpMenu : MonoBehaviour
    {
        public enum RollSource { LevelUp, Reroll, OverExtend }

        public ValuableButton rerollButton = null!;
        public Transform options = null!;
        public PerkElement cardPrefab = null!;
        public LevelUpMenuController Listener = null!;
        public IngameStatsModel? IngameStatsModel { get; set; }
        public bool IsVisible => gameObject.activeInHierarchy;

        /// <summary>The cards shown: perks to level, else the pickups, then the Tem's evolutions.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppList.List<ILevelUpDisplayable> GenerateDisplayList()
        {
            var list = new Il2CppList.List<ILevelUpDisplayable>();
            IngameStatsModel stats = IngameStatsModel!;
            var perks = new List<PerkModel>();
            for (int i = 0; i < stats.EquippedTechs.Count; i++) perks.Add(stats.EquippedTechs[i]);
            for (int i = 0; i < stats.EquippedGears.Count; i++) perks.Add(stats.EquippedGears[i]);
            perks.RemoveAll(p => p.IsMaxed);
            while (perks.Count > 3) perks.RemoveAt(UnityEngine.Random.Range(0, perks.Count));
            foreach (PerkModel perk in perks) list.Add(perk);
            if (perks.Count == 0)
            {
                list.Add(new PickupModel(PickupEnum.Heal));
                list.Add(new PickupModel(PickupEnum.Pansuns));
            }
            var tem = stats.Tem?.StaticModel.ScriptableObject;
            if (tem != null && tem.evolves)
                foreach (var evolution in new[] { tem.Evolution, tem.SecondaryEvolution })
                    if (evolution != null) list.Add(new TemModel(evolution));
            return list;
        }

        public void DisplayOptionPerks(RollSource source)
        {
            Il2CppList.List<ILevelUpDisplayable> list = GenerateDisplayList();
            for (int i = 0; i < Math.Max(list.Count, options.childCount); i++)
            {
                if (i >= list.Count) { options.GetChild(i).gameObject.SetActive(false); continue; }
                PerkElement card = i < options.childCount
                    ? options.GetChild(i).GetComponent<PerkElement>()
                    : Instantiate(cardPrefab, options, false);
                card.gameObject.SetActive(true);
                card.Displayable = list[i];
                card.RefreshElementInternal();
            }
        }
    }

    /// <summary>The level-up menu's listener: takes the clicked option and closes the menu.</summary>
    public sealed class LevelUpMenuController
    {
        public LevelUpMenu Menu = null!;

        /// <summary>Raised once an option was taken and the menu hidden.</summary>
        public event Action? Chosen;

        public void Show()
        {
            Menu.gameObject.SetActive(true);
            Menu.DisplayOptionPerks(LevelUpMenu.RollSource.LevelUp);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnNewElementClicked(ILevelUpDisplayable element)
        {
            IngameStatsModel stats = Menu.IngameStatsModel!;
            if (element.TryCast<PerkModel>() is { IsMaxed: false } perk) perk.Level++;
            if (element.TryCast<PickupModel>() is { } pickup && pickup.StaticModel.PickupType == PickupEnum.Pansuns) stats.Pansuns += 25;
            if (element.TryCast<TemModel>() is { } tem) stats.Tem = tem;
            Menu.gameObject.SetActive(false);
            PostHide();
            Chosen?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PostHide() { }
    }
}

namespace Il2CppContent.UI.Widgets.IngameBuildDisplayer.Scripts.Elements
{
    /// <summary>A perk's slot in the HUD or pause bar: its name, level and synergy box.</summary>
    public sealed class IngamePerkElement : MonoBehaviour
    {
        public PerkModel? Model;
        public GameObject synergyContent = null!;
        public Image synergyIcon = null!;
        public RectTransform levelElement = null!;
        public TMP_Text nameText = null!;
        public bool Empty => Model == null;

        public void Bind(PerkModel? model)
        {
            Model = model;
            gameObject.SetActive(model != null);
            nameText.text = model?.Name ?? "";
            levelElement.transform.Find("LevelText")!.GetComponent<TMP_Text>().text = model == null ? "" : $"{model.Level}/{model.MaxLevel}";
            SetSynergyView();
        }

        public void SetSynergyView() => synergyContent.SetActive(Model?.IsSynergy == true);
    }
}

namespace Il2CppContent.UI.Widgets.PerkInfo.TechInfo
{
    /// <summary>The pause menu's card describing one technique.</summary>
    public sealed class PerkCardWidget : MonoBehaviour
    {
        public Localize nameLocalize = null!;
        public TMP_Text descriptionText = null!;
        public RectTransform perkInfoWidget = null!;
        public Image perkIcon = null!;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshInfo(PerkModel perkModel)
        {
            nameLocalize.SetTerm(perkModel.PerkSo.NameTerm);
            perkIcon.sprite = perkModel.Icon;
            perkInfoWidget.GetComponent<TMP_Text>().text = $"{perkModel.Level}/{perkModel.MaxLevel}";
            var stats = perkModel.TechStatsController?.ModifiedStats;
            descriptionText.text = stats == null ? "" : string.Join("\n", stats.Modifiers().Select(m => m.affectedStat).Distinct()
                .Select(s => $"{s} {stats.GetStatValue(s).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}"));
        }
    }
}

namespace Il2CppContent.UI.Menus.Pause.Scripts
{
    public sealed class PauseMenu : MonoBehaviour
    {
        public Il2CppContent.UI.Widgets.PerkInfo.TechInfo.PerkCardWidget perkCardWidget = null!;
    }
}
