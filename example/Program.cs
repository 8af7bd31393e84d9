/*
 * The host's part: loads the mod as MelonLoader does, starts the stand-in game from a world file,
 * plays a run from commands typed one a line, runs frames between them, and after each prints
 * what the scene shows.
 */
using System.Globalization;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks;
using Il2CppContent.UI.Widgets.IngameBuildDisplayer.Scripts.Elements;
using Il2CppI2.Loc;
using Il2CppTMPro;
using MelonLoader;
using StandIn;
using UnityEngine;
using UnityEngine.UI;

MelonMod.Load(typeof(LanneTra.OverExtend.OverExtendMod).Assembly);
World world = World.Load(args.Length > 0 ? args[0] : "example/world.json");
world.StartRun(world.Stage);
Frames();
Print();

for (string? line; (line = Console.ReadLine()) != null;)
{
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1].Trim() : "";
    Console.WriteLine("> " + line.Trim());
    bool done = words[0] switch
    {
        "levelup" => Do(world.LevelUp),
        "click" => world.Click(rest),
        "choose" => int.TryParse(rest, out int n) && world.Choose(n),
        "pause" => int.TryParse(rest, out int p) && world.Pause(p),
        "resume" => Do(world.Resume),
        "xp" => float.TryParse(rest, CultureInfo.InvariantCulture, out float xp) && Do(() => world.GainXp(xp)),
        "language" => rest is "French" or "English" && Do(() => LocalizationManager.CurrentLanguage = rest),
        "end" => Do(world.EndRun),
        "start" => Do(() => world.StartRun(world.Stage)),
        "quit" => false,
        _ => false,
    };
    if (words[0] == "quit") break;
    if (!done) Console.WriteLine("Impossible : " + line.Trim());
    Frames();
    Print();
}

static bool Do(Action action) { action(); return true; }

// Une seconde de jeu, en dix images.
static void Frames()
{
    for (int i = 0; i < 10; i++)
    {
        Time.unscaledTime += 0.1f;
        foreach (MelonMod mod in MelonMod.Loaded) mod.OnUpdate();
    }
}

// Ce que montre la scène : chaque racine active, ses textes, ses cartes, ses boutons et ses emplacements.
static void Print()
{
    foreach (GameObject root in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null && g.activeSelf))
    {
        var lines = new List<string>();
        Walk(root.transform, lines);
        if (lines.Count > 0) Console.WriteLine($"[{root.name}]\n  " + string.Join("\n  ", lines));
    }
}

static void Walk(Transform t, List<string> lines)
{
    if (!t.gameObject.activeSelf || t.GetComponent<CanvasGroup>() is { alpha: 0 }) return;
    if (t.GetComponent<PerkElement>() != null) { lines.Add("carte : " + string.Join(" | ", Texts(t))); return; }
    if (t.GetComponent<Button>() != null) { lines.Add($"[{Texts(t).FirstOrDefault() ?? t.name}]"); return; }
    if (t.GetComponent<IngamePerkElement>() is { } slot)
    {
        bool box = slot.synergyContent.activeSelf;
        lines.Add("emplacement : " + string.Join(" ", Texts(t).Except(box ? Texts(slot.synergyContent.transform) : []))
            + (box ? $" (synergie {string.Join(" ", Texts(slot.synergyContent.transform))})".Replace(" )", ")") : ""));
        return;
    }
    if (t.GetComponent<TMP_Text>() is { text.Length: > 0 } label) lines.Add(label.text.Replace("\n", " / "));
    for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), lines);
}

static List<string> Texts(Transform t)
    => t.GetComponentsInChildren<TMP_Text>(false).Where(l => l.text.Length > 0 && l.GetComponentInParent<CanvasGroup>() is not { alpha: 0 })
        .Select(l => l.text.Replace("\n", " / ")).ToList();
