/*
 * The game as the tests play it: the mod loaded once through the stand-in MelonLoader, the
 * stand-in game started from example/world.json in a folder of its own, and the player's moves.
 */
using Il2CppContent.Scripts.Zenject.Systems.Perks.Systems;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks;
using Il2CppI2.Loc;
using Il2CppTMPro;
using LanneTra.OverExtend;
using LanneTra.OverExtend.Models;
using MelonLoader;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OverExtend.Tests;

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

public sealed class GameFixture : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("overextend").FullName;
    public readonly World World;
    public readonly string Tuning;
    public readonly string Log;
    private int _writes;

    public GameFixture()
    {
        Environment.CurrentDirectory = Folder;
        World? world = null;
        Log = Capture(() =>
        {
            MelonMod.Load(typeof(OverExtendMod).Assembly);
            world = World.Load(Path.Combine(AppContext.BaseDirectory, "world.json"));
        });
        World = world!;
        Tuning = File.ReadAllText(TuningFile.PathIn(Folder));
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(Folder, true);
    }

    /// <summary>A new run, the tuning file as the game wrote it, in French.</summary>
    public void NewRun()
    {
        Write(Tuning);
        LocalizationManager.CurrentLanguage = "French";
        World.StartRun(World.Stage);
        Frames();
    }

    public static void Frames()
    {
        for (int i = 0; i < 10; i++)
        {
            Time.unscaledTime += 0.1f;
            foreach (MelonMod mod in MelonMod.Loaded) mod.OnUpdate();
        }
    }

    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); } finally { Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>Writes the tuning file as a player would, with a newer date.</summary>
    public void Write(string json)
    {
        string path = TuningFile.PathIn(Folder);
        File.WriteAllText(path, json);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(++_writes));
    }

    internal void Tune(Action<TuningFile> edit)
    {
        TuningFile file = TuningFile.Load(TuningFile.PathIn(Folder), out _)!;
        edit(file);
        file.Save(TuningFile.PathIn(Folder));
        Write(File.ReadAllText(TuningFile.PathIn(Folder)));
    }

    /// <summary>A level-up, Over Extend clicked and confirmed.</summary>
    public void ActivateOverExtend()
    {
        World.LevelUp();
        Assert.True(World.Click("Over Extend"));
        Assert.True(World.Click("Confirmer ? (irréversible)"));
    }

    public PerkModel Tech(string asset)
        => Enumerable.Range(0, World.Stats!.EquippedTechs.Count).Select(i => World.Stats.EquippedTechs[i]).First(t => t.PerkSo.name == asset);

    /// <summary>The visible cards, each as its visible texts.</summary>
    public List<string[]> Cards()
        => World.LevelUpMenu.options.GetComponentsInChildren<PerkElement>(false).Select(c => Texts(c.gameObject)).ToList();

    public static string[] Texts(GameObject root)
        => root.GetComponentsInChildren<TMP_Text>(false).Where(t => t.GetComponentInParent<CanvasGroup>() is not { alpha: 0 } && t.text.Length > 0)
            .Select(t => t.text).ToArray();

    public static string[] Buttons()
        => UnityEngine.Object.FindObjectsOfType<Button>(false).Select(b => b.GetComponentInChildren<TMP_Text>(false)?.text ?? "").ToArray();

    /// <summary>Takes the card of this technique, by its shown name.</summary>
    public void Choose(string name) => Assert.True(World.Choose(Cards().FindIndex(c => c[1] == name) + 1));
}
