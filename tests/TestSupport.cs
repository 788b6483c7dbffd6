// Shared test support: the engine, network and Harmony state are process-wide, so tests run one at a time
// and each starts from a fresh engine with the plug-in loaded the way BepInEx loads it.
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Plugin
{
    /// <summary>Clears the engine and the network, then loads the plug-in once more (its Awake applies
    /// every patch, so the patches and tuning tables of the previous load are removed first).</summary>
    internal static FenviTec Load()
    {
        MirrorHost.StopHost();
        EngineLoop.Reset();
        new Harmony("local.superbattlegolf.fenvitec").UnpatchAll("local.superbattlegolf.fenvitec");
        // ChaosTuning's tables take each mapping once per process, as the game loads the plug-in once.
        foreach (string table in new[] { "indices", "factors" })
            Traverse.Create(typeof(ChaosTuning)).Field(table).Method("Clear").GetValue();
        return HostedMatch.LoadPlugin();
    }

    /// <summary>Loads the plug-in anew and starts the example's hosted match (rules, local player, ball, cart).</summary>
    internal static HostedMatch.Handles Match() => HostedMatch.Start(Load());
}
