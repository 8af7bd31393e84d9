/*
 * Base class of the LanneTra mods. It turns MelonLoader's callbacks and Harmony patches of the
 * game's start, run start and run end into the moments a mod overrides: OnModInitialize,
 * OnGameReady (once, when the game's data is loaded), OnRunStarted, OnRunEnded and OnModUpdate.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Data_Management.Stages;
using MelonLoader;
using StandIn;

namespace LanneTra;

/// <summary>Un mod LanneTra : les moments du jeu, en plus de ceux de MelonLoader.</summary>
public abstract class LanneTraMod : MelonMod
{
    /// <summary>Les mods chargés, prévenus à chaque moment du jeu.</summary>
    private static readonly List<LanneTraMod> Mods = new();
    private static bool _ready;

    public override void OnInitializeMelon()
    {
        Mods.Add(this);
        OnModInitialize();
    }

    public override void OnUpdate() => OnModUpdate();

    protected virtual void OnModInitialize() { }
    protected virtual void OnGameReady() { }
    protected virtual void OnRunStarted(StageSo stage) { }
    protected virtual void OnRunEnded() { }
    protected virtual void OnModUpdate() { }

    [HarmonyPatch(typeof(World), nameof(World.LoadData))]
    private static class GameReadyPatch
    {
        static void Postfix()
        {
            if (_ready) return;
            _ready = true;
            foreach (LanneTraMod mod in Mods) mod.OnGameReady();
        }
    }

    [HarmonyPatch(typeof(World), nameof(World.StartRun))]
    private static class RunStartedPatch
    {
        static void Postfix(StageSo stage)
        {
            foreach (LanneTraMod mod in Mods) mod.OnRunStarted(stage);
        }
    }

    [HarmonyPatch(typeof(World), nameof(World.EndRun))]
    private static class RunEndedPatch
    {
        static void Postfix()
        {
            foreach (LanneTraMod mod in Mods) mod.OnRunEnded();
        }
    }
}
