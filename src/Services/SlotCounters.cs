/*
 * Shows a number badge over the synergy box of each perk slot, in the HUD and pause bars, giving
 * how many cards that slot's technique has gained. Refresh walks every active slot under the
 * cached containers and reads the gain from OverExtendMod.Counts by the perk's pointer. It then
 * creates or reuses a label kept in Entries by slot pointer, and restores and drops the entries of
 * slots not seen in this pass. Containers are found as the parents of all perk slots, at most once
 * every five unscaled seconds, and Forget clears that wait. Follow runs at the end of each Refresh
 * and forces the box on, the game's icon off and the label visible on every tracked slot.
 */
using System.Globalization;
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.UI.Widgets.IngameBuildDisplayer.Scripts.Elements;
using Il2CppTMPro;
using LanneTra.OverExtend.Models;
using LanneTra.UI.Services;
using UnityEngine;

namespace LanneTra.OverExtend.Services;

/// <summary>
/// The badge counters: each perk slot whose technique has gained cards shows how many,
/// as a digit placed over the slot's synergy box.
/// </summary>
internal static class SlotCounters
{
    /// <summary>
    /// Object name given to every badge, both the copied and the built kind.
    /// </summary>
    private const string CountName = "LanneTra.OverExtend.Count";

    /// <summary>How often, at most, the slot containers are looked up again, in seconds.</summary>
    private const float SearchEvery = 5f;

    /// <summary>The last shown state, so a change is logged rather than a tick.</summary>
    private static string? _last;

    /// <summary>The earliest unscaled time at which the containers may be looked up again.</summary>
    private static float _nextSearch;

    /// <summary>
    /// The bars to watch: the parents of the perk slots, in the HUD and on the pause screen.
    /// Found lazily, and looked up again when one of them stops being there.
    /// </summary>
    private static readonly List<Transform> Containers = [];

    /// <summary>The badges shown, by the slot that carries them.</summary>
    private static readonly Dictionary<nint, SlotEntry> Entries = [];

    /// <summary>
    /// Puts on each slot how many cards its technique has gained, and takes the badge off
    /// the slots that no longer hold such a technique.
    /// </summary>
    internal static void Refresh()
    {
        // A failure anywhere in the pass is logged as a warning and ends the pass early, so the
        // cleanup and Follow are skipped for that pass.
        try
        {
            // Slot pointers that got a badge in this pass; after the loop, any entry not in this
            // set is removed.
            HashSet<nint> seen = [];
            // Descriptions such as "Name=3 (HUD)", joined and compared with the previous pass.
            List<string> shown = [];

            // With no counts at all, no slot is seen, so the cleanup below removes every badge.
            if (OverExtendMod.Counts.Count > 0)
            {
                foreach (IngamePerkElement slot in Slots())
                {
                    // Empty slots and slots without a synergy box get no badge, so any badge they
                    // had is removed below.
                    if (slot == null || slot.Empty || slot.synergyContent == null)
                    {
                        continue;
                    }

                    PerkModel perk = slot.Model;
                    if (perk == null)
                    {
                        continue;
                    }

                    // A perk with no entry in Counts reads 0 and is skipped, just like one whose
                    // count is 0.
                    int gained = OverExtendMod.Counts.GetValueOrDefault(perk.Pointer);
                    if (gained == 0)
                    {
                        continue;
                    }

                    // The entry is rebuilt when it is missing or its label has been destroyed; the
                    // box's active state is captured before the badge is made, for Restore to use.
                    if (!Entries.TryGetValue(slot.Pointer, out SlotEntry? entry) || entry.Label == null)
                    {
                        entry = new SlotEntry { Slot = slot, ContentActive = slot.synergyContent.activeSelf, Label = CreateLabel(slot) };
                        Entries[slot.Pointer] = entry;
                    }

                    // The text is rewritten on every pass, so a changed count shows without
                    // rebuilding the label.
                    entry.Label.text = gained.ToString(CultureInfo.InvariantCulture);
                    seen.Add(slot.Pointer);
                    shown.Add($"{perk.Name}={gained} ({(InHud(slot.transform) ? "HUD" : "pause")})");
                }
            }

            // A slot that no longer shows a technique with gains loses its badge.
            foreach (nint gone in Entries.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                // The key list was copied before the loop, so removing from Entries here does not
                // disturb the enumeration.
                Restore(Entries[gone]);
                _ = Entries.Remove(gone);
            }

            string now = string.Join(", ", shown);
            // Logs only when the joined text changes, for example when a count goes from 2 to 3 or
            // a slot moves between bars; an unchanged pass logs nothing.
            if (now != _last)
            {
                _last = now;
                OverExtendMod.Log.Msg($"Compteurs : {now}.");
            }

            // Runs after the cleanup, so only slots that still carry a badge are forced to show
            // it.
            Follow();
        }
        catch (Exception e)
        {
            OverExtendMod.Log.Warning($"Compteurs : {e.Message}");
        }
    }

    /// <summary>Every active perk slot there is, in the HUD and on the pause screen.</summary>
    private static List<IngamePerkElement> Slots()
    {
        // A container that has been destroyed means the list is stale, so it is rebuilt.
        if (Containers.Count == 0 || Containers.Exists(c => c == null))
        {
            // Inside the wait this does nothing, so the old list is used and its destroyed
            // containers are skipped below.
            FindContainers();
        }

        List<IngamePerkElement> slots = [];
        foreach (Transform container in Containers)
        {
            if (container != null)
            {
                // false leaves out inactive slots, so a hidden bar adds no slots.
                slots.AddRange(container.GetComponentsInChildren<IngamePerkElement>(false));
            }
        }

        return slots;
    }

    /// <summary>
    /// Looks the bars up again from every perk slot in the scenes, at most once every
    /// <see cref="SearchEvery"/> seconds.
    /// </summary>
    private static void FindContainers()
    {
        if (Time.unscaledTime < _nextSearch)
        {
            return;
        }

        // The wait is set before the scan, so even a scan that finds nothing holds off the next
        // one for five seconds.
        _nextSearch = Time.unscaledTime + SearchEvery;
        Containers.Clear();

        // true includes inactive objects, so the parent of a hidden bar is still recorded; many
        // slots share one parent, so duplicates are skipped.
        foreach (IngamePerkElement slot in UnityEngine.Object.FindObjectsOfType<IngamePerkElement>(true))
        {
            Transform? container = slot != null ? slot.transform.parent : null;
            if (container != null && !Containers.Contains(container))
            {
                Containers.Add(container);
            }
        }
    }

    /// <summary>
    /// Forgets the bars, so the next look finds what the game now has.
    /// </summary>
    internal static void Forget()
    {
        Containers.Clear();
        // With zero, the next Slots call can scan at once.
        _nextSearch = 0;
    }

    /// <summary>
    /// Keeps each badge showing: the synergy box on, the game's synergy icon hidden, and the
    /// digit active.
    /// </summary>
    internal static void Follow()
    {
        try
        {
            foreach (SlotEntry entry in Entries.Values)
            {
                IngamePerkElement? slot = entry.Slot;
                // Destroyed slots or labels are skipped here; the next Refresh rebuilds or drops
                // their entries.
                if (slot == null || entry.Label == null || slot.synergyContent == null)
                {
                    continue;
                }

                // Each change is made only when it is needed, so a pass over unchanged slots sets
                // nothing.
                if (!slot.synergyContent.activeSelf)
                {
                    slot.synergyContent.SetActive(true);
                }

                if (slot.synergyIcon != null && slot.synergyIcon.enabled)
                {
                    slot.synergyIcon.enabled = false;
                }

                if (!entry.Label.gameObject.activeSelf)
                {
                    entry.Label.gameObject.SetActive(true);
                }
            }
        }
        catch (Exception e)
        {
            OverExtendMod.Log.Warning($"Compteurs (affichage) : {e.Message}");
        }
    }

    /// <summary>Builds the digit over a slot's synergy area, in the game's own font and size.</summary>
    private static TMP_Text CreateLabel(IngamePerkElement slot)
    {
        // The badge is parented to the synergy box, so it shows and hides with the box.
        Transform parent = slot.synergyContent.transform;
        // The LevelText child of the slot's level element, if there is one, serves as the
        // template.
        TMP_Text? template = slot.levelElement != null
            ? slot.levelElement.transform.Find("LevelText")?.GetComponent<TMP_Text>()
            : null;

        TMP_Text label;
        if (template != null)
        {
            // The digit the slot already carries: its font, material and size are the game's,
            // and the new one is copied from it rather than guessed at.
            label = UnityEngine.Object.Instantiate(template.gameObject, parent, false).GetComponent<TMP_Text>();
        }
        else
        {
            // Without a template, a white, centred, 20-point label is built instead.
            label = UiBuilder.AddLabel(parent, CountName, "", Color.white, 20f, TextAlignmentOptions.Center);
        }

        label.gameObject.name = CountName;

        RectTransform rect = label.rectTransform;
        // The anchors cover the middle 60% of the box's width and 50% of its height, with zero
        // offsets, so the label follows the box's size.
        rect.anchorMin = new Vector2(0.2f, 0.25f);
        rect.anchorMax = new Vector2(0.8f, 0.75f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;

        // Scale is reset to one and rotation is matched to the slot's world rotation, overriding
        // whatever the copy carried.
        rect.localScale = Vector3.one;
        rect.rotation = slot.transform.rotation;

        label.alignment = TextAlignmentOptions.Center;
        label.enableWordWrapping = false;

        // The digit is sized to fit the box on one line.
        label.enableAutoSizing = true;
        // Auto-sizing between 4 and 200 points lets the digit grow to fill the anchored rect.
        label.fontSizeMin = 4;
        label.fontSizeMax = 200;
        // With raycasting off, the label does not catch pointer events over the slot.
        label.raycastTarget = false;

        if (slot.synergyIcon != null)
        {
            // The badge takes the colour of the synergy icon it covers.
            label.color = slot.synergyIcon.color;
        }

        // As the last sibling, the label is drawn above the box's other children.
        label.transform.SetAsLastSibling();
        return label;
    }

    /// <summary>Puts a slot back the way the game left it.</summary>
    private static void Restore(SlotEntry entry)
    {
        try
        {
            if (entry.Label != null)
            {
                // The label is destroyed first, even when the slot itself is already gone.
                UnityEngine.Object.Destroy(entry.Label.gameObject);
            }

            IngamePerkElement? slot = entry.Slot;
            if (slot == null)
            {
                return;
            }

            if (slot.synergyIcon != null)
            {
                slot.synergyIcon.enabled = true;
            }

            // The game's own switch sets what the box shows; the box's original state is
            // put back only when that cannot be asked for.
            try
            {
                slot.SetSynergyView();
            }
            catch
            {
                slot.synergyContent?.SetActive(entry.ContentActive);
            }
        }
        catch
        {
            // A slot that has already been torn down has nothing left to put back.
        }
    }

    /// <summary>Whether a transform is in the HUD rather than the pause screen.</summary>
    private static bool InHud(Transform? t)
    {
        // Walks up the parents to the root; only an ancestor named exactly HUDMenu returns true,
        // and everything else, the pause screen included, returns false.
        while (t != null)
        {
            if (t.name == "HUDMenu")
            {
                return true;
            }

            t = t.parent;
        }

        return false;
    }
}
