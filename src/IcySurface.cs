/*
 * While the ice chaos event is active and the terrain settings contain an ICE layer, Tick scans
 * the scene at most once per second of unscaled time and gives each qualifying static ground
 * collider an icy copy of its material. It records each collider's original material so Reset can
 * put it back. The `ice` field is the shared switch that the Harmony patches below read. With it
 * set, player and ball physics see the ICE type and layer, grounded cart wheels report ice, and
 * cart contacts use the ice settings. Reset runs when the event ends or the layer changes, and it
 * destroys every copy.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using static GroundedVehicleMovementAdvanced;

/// <summary>
/// Ice Floor swaps actual ground surfaces, not materials stored on terrain data.
/// Player-groundable static colliders receive icy copies of their PhysicsMaterial
/// while the event runs, player and ball ground checks read the ice terrain layer,
/// and wheel contacts receive the same layer during cart ground checks.
/// </summary>

internal static class IcySurface
{
    /// <summary>
    /// Null means ice is off. The patches read it once into a local, so one call sees a single
    /// value throughout.
    /// </summary>
    private static volatile TerrainLayerSettings ice;
    /// <summary>
    /// Maps each swapped collider to its original material, which may be null.
    /// </summary>
    private static readonly Dictionary<Collider, PhysicsMaterial> surfaces = new();
    /// <summary>
    /// One icy copy per original material, shared by every collider that used that material.
    /// </summary>
    private static readonly Dictionary<PhysicsMaterial, PhysicsMaterial> replacements = new();
    /// <summary>
    /// Unscaled time of the next allowed scan; zero lets the next Tick scan at once.
    /// </summary>
    private static float scanAt;
    private static PhysicsMaterial defaultReplacement;

    internal static void Tick()
    {
        if (!ChaosEvents.Active(ChaosEvent.Ice)) { Reset(); return; }
        TerrainSettings settings = TerrainManager.Settings;
        if (settings == null || !settings.LayerSettings.TryGetValue(TerrainLayer.ICE, out TerrainLayerSettings layer))
        { Reset(); return; }
        // A different settings object resets first, so copies built with old friction values are
        // restored and destroyed before new ones are made.
        if (layer != ice) { Reset(); ice = layer; }
        if (Time.unscaledTime < scanAt) return;
        // For example, a scan at 10.0 sets scanAt to 11.0, and every Tick before 11.0 returns
        // early.
        scanAt = Time.unscaledTime + 1f;
        // Scan player-groundable ground colliders, including geometry that appears after the event started.
        int mask = GameManager.LayerSettings.PlayerGroundableMask.value;
        foreach (Collider collider in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (collider is WheelCollider || collider.isTrigger) continue;
            // Colliders attached to a rigidbody are skipped, so only static geometry is changed.
            if (collider.attachedRigidbody != null) continue;
            // Layer bit test: a collider on layer 8 needs bit 256 set in the mask.
            if ((mask & (1 << collider.gameObject.layer)) == 0) continue;
            if (surfaces.ContainsKey(collider)) continue;
            // Each stock material owns a reusable icy replica so Reset can restore
            // the exact original material on every surface.
            PhysicsMaterial original = collider.sharedMaterial;
            PhysicsMaterial replacement;
            // Colliders with no material all share one default copy built from scratch.
            if (original == null)
                replacement = defaultReplacement ?? (defaultReplacement = NewMaterial(null, layer));
            else if (!replacements.TryGetValue(original, out replacement))
                replacements.Add(original, replacement = NewMaterial(original, layer));
            surfaces.Add(collider, original);
            collider.sharedMaterial = replacement;
        }
    }

    private static PhysicsMaterial NewMaterial(PhysicsMaterial original, TerrainLayerSettings layer)
    {
        PhysicsMaterial icy = original != null
            ? UnityEngine.Object.Instantiate(original)
            : new PhysicsMaterial("Icy Surface");
        icy.staticFriction = layer.StaticFriction;
        icy.dynamicFriction = layer.DynamicFriction;
        // Minimum asks the physics engine to use the lower of the two frictions at each contact,
        // so the ice friction applies.
        icy.frictionCombine = PhysicsMaterialCombine.Minimum;
        return icy;
    }

    internal static void Reset()
    {
        // Nothing to undo when ice is off and no collider was swapped.
        if (ice == null && surfaces.Count == 0) return;
        ice = null;
        foreach (KeyValuePair<Collider, PhysicsMaterial> surface in surfaces)
        {
            // Colliders destroyed since the swap compare equal to null and are skipped.
            if (surface.Key == null) continue;
            PhysicsMaterial current = surface.Value != null ? replacements[surface.Value] : defaultReplacement;
            // A material is restored only if the collider still holds this class's copy, so a
            // material set elsewhere in the meantime is kept.
            if (surface.Key.sharedMaterial == current) surface.Key.sharedMaterial = surface.Value;
        }
        surfaces.Clear();
        foreach (PhysicsMaterial replacement in replacements.Values)
            UnityEngine.Object.Destroy(replacement);
        replacements.Clear();
        // Copies are destroyed only after every collider has been given back its original.
        if (defaultReplacement != null) UnityEngine.Object.Destroy(defaultReplacement);
        defaultReplacement = null;
        scanAt = 0f;
    }

    /// <summary>
    /// While the event runs, every field read of a ground terrain type or
    /// terrain layer in these methods reports ICE instead.
    /// </summary>
    [HarmonyPatch]
    private static class GroundPhysics
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return typeof(PlayerMovement).GetMethod("UpdatePhysicsParameters", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            yield return typeof(PlayerMovement).GetMethod("UpdateRigidbodyDamping", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            yield return Expansion.LocalFunction(typeof(GolfBall), "ApplyLinearDamping", "GetDamping");
            yield return Expansion.LocalFunction(typeof(GolfBall), "ApplyGravity", "TryGetSpecialGravityRotation");
        }

        private static GroundTerrainType SurfaceType(GroundTerrainType original)
        { return ice != null ? GroundTerrainType.ICE : original; }

        private static TerrainLayer Layer(TerrainLayer original)
        { return ice != null ? TerrainLayer.ICE : original; }

        /// <summary>
        /// After each ldfld that loads a GroundTerrainType or TerrainLayer field, the patch inserts
        /// a call that takes the loaded value and returns either it or ICE. The stack keeps its
        /// shape, so the original instructions still work.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode != OpCodes.Ldfld) continue;
                if (!(instruction.operand is FieldInfo field)) continue;
                if (field.FieldType == typeof(GroundTerrainType))
                    yield return CodeInstruction.Call(typeof(GroundPhysics), nameof(SurfaceType));
                if (field.FieldType == typeof(TerrainLayer))
                    yield return CodeInstruction.Call(typeof(GroundPhysics), nameof(Layer));
            }
        }
    }

    [HarmonyPatch]
    private static class WheelSurface
    {
        private static MethodBase TargetMethod()
        {
            return Expansion.LocalFunction(
                typeof(GolfCartMovement),
                "OnBUpdate",
                "IsOnTerrain");
        }

        /// <summary>
        /// The postfix acts only when the wheel check already found ground; it then forces the
        /// result to true and replaces the reported settings with the ice layer.
        /// </summary>
        private static void Postfix(ref bool __result, ref bool isGrounded, ref TerrainLayerSettings terrainLayerSettings)
        {
            TerrainLayerSettings layer = ice;
            if (!isGrounded || layer == null) return;
            terrainLayerSettings = layer;
            __result = true;
        }
    }

    /// <summary>Cart contacts carry the layer into ModifyContactsInternal through a local helper.</summary>
    [HarmonyPatch]
    private static class Contacts
    {
        private static MethodBase TargetMethod()
        { return Expansion.LocalFunction(typeof(PhysicsManager), "ModifyContactsInternal", "ApplyCollisionSettings"); }

        /// <summary>
        /// __1 is the local helper's second argument, bound by position rather than by name.
        /// </summary>
        private static void Prefix(ref TerrainLayerSettings __1)
        {
            TerrainLayerSettings layer = ice;
            if (layer != null) __1 = layer;
        }
    }
}
