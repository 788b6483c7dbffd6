/*
 * Three server-side tweaks driven by Harmony patches. One makes item boxes respawn faster by
 * moving back the time each box was taken. One plays explosions of marked rockets quieter and less
 * often, with a message that marks the same rocket on clients. One keeps wind speed near a
 * configured target and varies it over time.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using UnityEngine;

/// <summary>
/// While a bonus is set, each server frame pulls the taken timestamp of every empty box spawner
/// further back, so its respawn comes sooner.
/// </summary>
[HarmonyPatch(typeof(ItemSpawner), "OnBUpdate")]
internal static class FasterItemPickups {
    private static readonly AccessTools.FieldRef<ItemSpawnerVisuals, ItemSpawnerVisualType> BoxType
        = AccessTools.FieldRefAccess<ItemSpawnerVisuals, ItemSpawnerVisualType>("type");
    private static readonly AccessTools.FieldRef<ItemSpawner, double> TakenAt
        = AccessTools.FieldRefAccess<ItemSpawner, double>("itemTakenTimestamp");
    /// <summary>
    /// When each spawner was last credited; a spawner not seen yet counts from the event start.
    /// </summary>
    private static readonly Dictionary<ItemSpawner, double> lastUpdate = new();
    private static double start, bonus;

    internal static void Start(EventOption option) {
        // The option is read as a percentage, so 50 gives a bonus of 0.5.
        start = Time.timeAsDouble; bonus = option.Read(2) / 100d;
    }

    private static void Prefix(ItemSpawner __instance, ItemSpawnerVisuals ___visuals, bool ___hasItemBox,
        ref double ___itemTakenTimestamp) {
        if (bonus <= 0 || !__instance.isServer || ___hasItemBox || BoxType(___visuals) != ItemSpawnerVisualType.Box)
            return;
        double now = Time.timeAsDouble;
        double previous = lastUpdate.TryGetValue(__instance, out double seen) ? seen : start;
        Credit(ref ___itemTakenTimestamp, previous, now);
        lastUpdate[__instance] = now;
    }

    private static void Credit(ref double taken, double since, double now) {
        // Only time after both the take and the last credit counts. With bonus 0.5, taken 105 and
        // since 100, at now 106 taken becomes 104.5.
        taken -= Math.Max(0, now - Math.Max(taken, since)) * bonus;
    }

    internal static void Stop() {
        double now = Time.timeAsDouble;
        // On the server, spawners still empty get the time since their last frame credited before
        // the bonus is dropped.
        if (Mirror.NetworkServer.active) foreach (var spawner in lastUpdate)
            if (spawner.Key != null && !spawner.Key.NetworkhasItemBox)
                Credit(ref TakenAt(spawner.Key), spawner.Value, now);
        lastUpdate.Clear();
        bonus = 0;
    }
}

[HarmonyPatch(typeof(Rocket), "OnExploded")]
internal static class FollowerAudio {
    private static double nextFollowerBlast;
    /// <summary>
    /// The weak table lets marked rockets be collected; an entry only marks a rocket as quiet.
    /// </summary>
    private static readonly ConditionalWeakTable<Rocket, object> quiet = new();

    internal static void Announce(Rocket rocket) {
        quiet.GetOrCreateValue(rocket);
        // The host's own connection is skipped because it shares this table. Only ready observers
        // listed in Peers get the message.
        foreach (var peer in rocket.netIdentity.observers.Values) if (
            !ReferenceEquals(peer, NetworkServer.localConnection) && peer.isReady && Peers.Contains(peer))
                peer.Send(new QuietBlast { Id = rocket.netId });
    }

    internal static readonly HashSet<NetworkConnectionToClient> Peers = new();
    private struct QuietBlast : Mirror.NetworkMessage { public uint Id; }

    internal static void Install(Harmony h) {
        Writer<QuietBlast>.write = (w, m) => { w.WriteUInt(m.Id); };
        Reader<QuietBlast>.read = r => new QuietBlast { Id = r.ReadUInt() };
        // Serializers are set before patching so the handler can decode QuietBlast.
        h.PatchAll(typeof(FollowerAudio));
    }

    internal static void StartClient() {
        NetworkClient.RegisterHandler<QuietBlast>(m => {
            if (NetworkClient.spawned.TryGetValue(m.Id, out var identity) && identity.TryGetComponent<Rocket>(out var rocket))
                quiet.GetOrCreateValue(rocket);
        }, true);
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
        var play = AccessTools.Method(typeof(FMODUnity.RuntimeManager), nameof(FMODUnity.RuntimeManager.PlayOneShot),
            new[] { typeof(FMODUnity.EventReference), typeof(Vector3) });
        // The sound and position stay on the stack, and the rocket is pushed as a third argument
        // to Play. Moving the labels keeps jumps to the replaced call landing on the new code.
        foreach (var instruction in code) if (!instruction.Calls(play)) yield return instruction;
        else { yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction); yield return CodeInstruction.Call(typeof(FollowerAudio), nameof(Play)); }
    }

    private static void Play(FMODUnity.EventReference sound, Vector3 position, Rocket rocket) {
        // Unmarked rockets play exactly as before.
        if (!quiet.TryGetValue(rocket, out _)) {
            FMODUnity.RuntimeManager.PlayOneShot(sound, position); return;
        }
        double now = Time.unscaledTimeAsDouble;
        if (now < nextFollowerBlast) return;
        // At most one quiet blast plays per 0.1 s of unscaled time, counted across all rockets.
        nextFollowerBlast = now + 0.1d;
        var instance = FMODUnity.RuntimeManager.CreateInstance(sound);
        instance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(position));
        instance.setVolume(0.22f);
        instance.start();
        // The instance is released right after it starts, so it is not kept once playback ends.
        instance.release();
    }
}

[HarmonyPatch(typeof(WindManager), "RandomizeWind")]
internal static class GeneralWind {
    /// <summary>
    /// Stock means the game's own wind logic is left alone.
    /// </summary>
    private const int Stock = -1;
    private static int lastTarget = Stock;
    private static WindManager lastManager;
    private static double nextVariation;
    private static readonly AccessTools.FieldRef<WindManager, bool> Initialized
        = AccessTools.FieldRefAccess<WindManager, bool>("initialized");
    private static readonly Action<WindManager> Randomize
        = AccessTools.MethodDelegate<Action<WindManager>>(
            AccessTools.Method(typeof(WindManager), nameof(WindManager.RandomizeWind)));

    private static int Target() {
        if (!FenviTec.ModActive || (WindRule)MatchSetupRules.GetValue(MatchSetupRules.Rule.Wind) == WindRule.None)
            return Stock;
        // A custom speed applies only if the mod is active, wind is not disabled by the match
        // rules, and CustomWind is nonzero.
        if (ChaosRules.Value(ChaosKey.CustomWind) != 0) return
            (int)ChaosRules.Value(ChaosKey.WindSpeed);
        return Stock;
    }

    /// <summary>
    /// Samples about ±20% around the target; the integer upper bound is exclusive. Target 10 gives
    /// 8 to 12; target 0 gives only 0.
    /// </summary>
    private static int Sample(int target) => UnityEngine.Random.Range((4 * target + 4) / 5, 6 * target / 5 + 1);

    private static void Apply(WindManager manager, int target) {
        manager.NetworkcurrentWindSpeed = Sample(target);
        lastManager = manager; lastTarget = target;
        nextVariation = Time.timeAsDouble + 10;
    }

    internal static void Resume(WindManager manager) {
        // Only the manager this class last set has its next variation pushed back by 10 s.
        if (manager == lastManager) nextVariation = Time.timeAsDouble + 10;
    }

    private static bool Prefix(WindManager __instance, bool ___initialized, WindSettings ___windSettings) {
        if (EventWorld.OwnsWind(__instance)) return false;
        int target = Target();
        // Clients, uninitialized managers and stock wind run the game's own randomizing.
        if (!Mirror.NetworkServer.active || !___initialized || target == Stock) return true;
        // A zero target keeps the current angle; only the speed is set.
        if (target > 0) __instance.NetworkcurrentWindAngle =
            UnityEngine.Random.Range(___windSettings.minWindAngle, ___windSettings.maxWindAngle + 1);
        Apply(__instance, target);
        return false;
    }

    internal static void Tick() {
        if (!Mirror.NetworkServer.active || !SingletonNetworkBehaviour<WindManager>.HasInstance) {
            // Leaving the server or losing the manager forgets the last applied state.
            lastManager = null; lastTarget = Stock; return;
        }
        var manager = SingletonNetworkBehaviour<WindManager>.Instance;
        if (EventWorld.OwnsWind(manager)) return;
        if (!Initialized(manager)) return;
        int target = Target();
        if (target == Stock) {
            // When custom wind is switched off, the game re-randomizes once so the custom speed
            // does not linger.
            if (manager == lastManager && lastTarget != Stock) Randomize(manager);
            lastManager = manager; lastTarget = Stock; return;
        }
        // A new manager or changed target goes through RandomizeWind, which the prefix above turns
        // into a custom sample.
        if (manager != lastManager || target != lastTarget) { Randomize(manager); return; }
        // These bounds match Sample's range. A speed outside them, or a nonzero target whose 10 s
        // have passed, gets a fresh sample.
        if (manager.NetworkcurrentWindSpeed < (4 * target + 4) / 5 || manager.NetworkcurrentWindSpeed > 6 * target / 5
            || target > 0 && Time.timeAsDouble >= nextVariation) Apply(manager, target);
    }
}
