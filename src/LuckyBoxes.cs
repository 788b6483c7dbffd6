/*
 * Marks item spawners as gold reward boxes and keeps that marking in step between server and
 * clients through a Mirror message. Each Mark carries a spawner net id and a flag, and id 0 stands
 * for a round-wide timed flag instead of a single box. The server applies a mark locally and
 * forwards it to the other peers. Gold combines that state with match rules, the Reward patch
 * steers rolls from a gold box toward variant items, and Show and Restore switch a box's renderers
 * to a gold tint and back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

/// <summary>Give course item pads a gold reward role.</summary>
internal static class LuckyBoxes
{
    private static readonly HashSet<uint> unclaimed = new();
    private static readonly Dictionary<ItemSpawner, List<(Renderer renderer, MaterialPropertyBlock original)>> skins = new();
    private static bool timed;
    /// <summary>
    /// The Reward postfix only rerolls while this holds a spawner.
    /// </summary>
    [ThreadStatic] internal static ItemSpawner Giving;
    private static Texture2D gradient;

    internal static void Install()
    {
        // The wire format is the id and then the flag, and they are read back in the same order.
        Writer<Mark>.write = (w, m) => { w.WriteUInt(m.Box); w.WriteBool(m.Gold); };
        Reader<Mark>.read = r => new Mark { Box = r.ReadUInt(), Gold = r.ReadBool() };
    }

    internal static void Listen()
    {
        // On a host, Send has already applied the mark locally, so the copy that arrives here is
        // ignored.
        NetworkClient.RegisterHandler<Mark>(m => { if (!NetworkServer.active) Apply(m); });
    }

    private static void Apply(Mark m)
    {
        if (m.Box == 0) timed = m.Gold;
        else if (m.Gold) unclaimed.Add(m.Box);
        else unclaimed.Remove(m.Box);
    }

    private static void Send(uint id, bool gold)
    {
        var m = new Mark { Box = id, Gold = gold };
        Apply(m);
        foreach (var peer in CourseEffectNetwork.Peers)
            if (peer != NetworkServer.localConnection) peer.Send(m);
    }

    internal static void Snapshot(NetworkConnectionToClient peer)
    {
        // Brings a newly joined peer up to date with the timed flag first and then one gold mark
        // per unclaimed box; consumed boxes need no message.
        peer.Send(new Mark { Gold = timed });
        foreach (uint id in unclaimed) peer.Send(new Mark { Box = id, Gold = true });
    }

    internal static void MarkCourse()
    {
        // Only server-side spawners that have a net id are marked, and boxes already gold are
        // skipped so they are not sent again.
        foreach (var box in UnityEngine.Object.FindObjectsByType<ItemSpawner>(FindObjectsSortMode.None))
            if (box.isServer && box.netId != 0 && !unclaimed.Contains(box.netId)) Send(box.netId, true);
    }

    internal static void SetTimed(bool gold)
    {
        if (timed != gold) Send(0, gold);
    }

    internal static void Consume(ItemSpawner box)
    {
        if (box && unclaimed.Contains(box.netId)) Send(box.netId, false);
    }

    /// <summary>Clear one round's rewards.</summary>
    internal static void ResetRound()
    {
        SetTimed(false);
        // Iterates over a copy because each Send applies its mark at once and removes the id from
        // the set.
        foreach (uint id in new List<uint>(unclaimed)) Send(id, false);
    }

    /// <summary>Drop client tracking on disconnect.</summary>
    internal static void Disconnect()
    {
        timed = false;
        unclaimed.Clear();
        ClearVisuals();
    }

    internal static bool Gold(ItemSpawner box)
    {
        return (timed || unclaimed.Contains(box.netId)) && FenviTec.ModActive &&
            MatchSetupRules.GetValueAsBool(MatchSetupRules.Rule.LuckyBoxRewardsAltered);
    }

    private static bool Eligible(ItemType item)
    {
        // An item is eligible when it has a variant group that ChaosRules reports as configured
        // and the item has known item data.
        return ItemVariants.Groups.TryGetValue(item, out var key) && ChaosRules.Configured(key) &&
            GameManager.AllItems.TryGetItemData(item, out _);
    }

    /// <summary>Whether any course reward passes its normal round limits.</summary>
    internal static bool HasReward()
    {
        foreach (var item in ItemVariants.Groups.Keys) if (Eligible(item)) return true;
        return false;
    }

    [HarmonyPatch(typeof(ItemSpawnerSettings), nameof(ItemSpawnerSettings.GetRandomItemFor))]
    internal static class Reward
    {
        private static readonly Func<ItemSpawnerSettings, PlayerInfo, ItemPool> Pool =
            AccessTools.MethodDelegate<Func<ItemSpawnerSettings, PlayerInfo, ItemPool>>(
                AccessTools.Method(typeof(ItemSpawnerSettings), "GetItemPoolFor"));

        private static void Postfix(ItemSpawnerSettings __instance, PlayerInfo __0, ref ItemType __result)
        {
            // Leaves the roll alone outside a gold box roll, or when the rolled item already
            // qualifies.
            if (!Giving || Eligible(__result)) return;

            var pool = Pool(__instance, __0);
            float total = 0f;
            foreach (var chance in pool.SpawnChances)
            {
                if (chance.spawnChanceWeight <= 0f || !Eligible(chance.item)) continue;
                total += chance.spawnChanceWeight;
                // This is a weighted reservoir pick over eligible entries. The first entry always
                // wins, then each later one replaces the choice with probability weight over
                // running total. With weights 2 and then 3, the second replaces the first when
                // Random.value times 5 is below 3, which is 3 in 5.
                if (total == chance.spawnChanceWeight || UnityEngine.Random.value * total < chance.spawnChanceWeight)
                    __result = chance.item;
            }
            // If the pool had no eligible entry, the roll falls back to the pick below. If nothing
            // qualifies at all, the result stays unchanged.
            if (total > 0f) return;

            int n = 0;
            // This is a uniform reservoir pick: the n-th eligible item replaces the choice with a
            // chance of 1 in n, so each of three items ends up with 1 in 3.
            foreach (var item in ItemVariants.Groups.Keys)
                if (Eligible(item) && UnityEngine.Random.Range(0, ++n) == 0) __result = item;
        }
    }

    private struct Mark : NetworkMessage
    {
        public uint Box;
        public bool Gold;
    }

    /// <summary>A generated gold tint ramp from deep amber to pale yellow.</summary>
    private static Texture2D GoldGradient()
    {
        if (gradient) return gradient;
        gradient = new Texture2D(32, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        var colors = new Color[32];
        var dark = new Color(0.79f, 0.39f, 0.04f);
        var light = new Color(1f, 0.93f, 0.47f);
        for (int i = 0; i < colors.Length; ++i)
        {
            // Spreads the 32 pixels over 0 to 1, so the first pixel is exactly the dark color and
            // the last is the light one.
            float t = i / 31f;
            colors[i] = Color.Lerp(dark, light, t);
        }
        gradient.SetPixels(colors);
        gradient.Apply(false, true);
        return gradient;
    }

    internal static void Show(ItemSpawner box, ItemSpawnerVisuals visuals)
    {
        if (skins.ContainsKey(box)) return;
        var saved = new List<(Renderer, MaterialPropertyBlock)>();
        foreach (var r in visuals.GetComponentsInChildren<MeshRenderer>(true))
        {
            var shared = r.sharedMaterial;
            if (!shared) continue;
            var original = new MaterialPropertyBlock();
            r.GetPropertyBlock(original);

            var block = new MaterialPropertyBlock();
            // Starts from the renderer's current block so that unrelated overrides survive the
            // tint.
            r.GetPropertyBlock(block);
            // Imported shaders instead expose gradient and tint properties.
            if (shared.HasProperty("_Gradient")) block.SetTexture("_Gradient", GoldGradient());
            if (shared.HasProperty("_Shimmer_LUT")) block.SetTexture("_Shimmer_LUT", GoldGradient());
            foreach (var name in new[] { "_Fresnel_Color", "_Side_Color", "_Top_Color", "_Color" })
                if (shared.HasProperty(name)) block.SetColor(name, new Color(1f, 0.76f, 0.19f));

            // An empty original is saved as null, and Restore hands that null back to the
            // renderer.
            saved.Add((r, original.isEmpty ? null : original));
            r.SetPropertyBlock(block);
        }
        skins.Add(box, saved);
    }

    internal static void Restore(ItemSpawner box)
    {
        if (!skins.TryGetValue(box, out var saved)) return;
        foreach (var state in saved)
            if (state.renderer) state.renderer.SetPropertyBlock(state.original);
        skins.Remove(box);
    }

    private static void ClearVisuals()
    {
        // Copies the keys because Restore removes entries. The gradient is destroyed and nulled so
        // that GoldGradient builds a fresh one.
        foreach (var box in new List<ItemSpawner>(skins.Keys)) Restore(box);
        if (gradient) UnityEngine.Object.Destroy(gradient);
        gradient = null;
    }
}
