using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using FMOD.Studio;
using FMODUnity;
using HarmonyLib;
using UnityEngine;

// Scales the minimum and maximum attenuation distance of a 3D event instance.
static class SpatialAudioRange {
    /// <summary>
    /// Multiplies the event's authored distances by the factor. The writes are
    /// ordered so that the minimum never exceeds the maximum: when enlarging
    /// the maximum is written first, when shrinking it is written last.
    /// </summary>
    internal static void Apply(EventInstance sound, float factor) {
        // Distances come from the description, not the instance, so each call scales the authored
        // values and repeated calls with one factor do not compound.
        if (!sound.isValid() || sound.getDescription(out EventDescription description) != FMOD.RESULT.OK ||
            description.getMinMaxDistance(out float min, out float max) != FMOD.RESULT.OK || max <= 0f) {
            return;
        }
        // With min 10 and max 20, enlarging by 3 writes max 60 and then min 30; writing min first
        // would briefly give 30 over 20. Shrinking by 0.25 writes min 2.5 and then max 5.
        if (factor >= 1f) {
            sound.setProperty(EVENT_PROPERTY.MAXIMUM_DISTANCE, max * factor);
        }
        sound.setProperty(EVENT_PROPERTY.MINIMUM_DISTANCE, min * factor);
        if (factor < 1f) {
            sound.setProperty(EVENT_PROPERTY.MAXIMUM_DISTANCE, max * factor);
        }
    }
}

// Sizes the cart's engine and horn instances to the size of the cart, both
// when they are created and when the size changes later.
[HarmonyPatch]
static class CartAudioRange {
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        foreach (string method in new[] { "OnStartClient", "OnPassengersChanged", "OnIsBurningChanged",
                                          "PlayHonkInternal", "StartPlayingSpecialHonkInternal" }) {
            yield return typeof(GolfCartInfo).GetMethod(method,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }

    /// <summary>
    /// The private fields are read at each call, so the instance current at that moment is scaled.
    /// </summary>
    static readonly AccessTools.FieldRef<GolfCartInfo, EventInstance> Engine =
        AccessTools.FieldRefAccess<GolfCartInfo, EventInstance>("engineSoundInstance");
    static readonly AccessTools.FieldRef<GolfCartInfo, EventInstance> Horn =
        AccessTools.FieldRefAccess<GolfCartInfo, EventInstance>("honkSoundInstance");
    static readonly AccessTools.FieldRef<GolfCartInfo, EventInstance> SpecialHorn =
        AccessTools.FieldRefAccess<GolfCartInfo, EventInstance>("specialHonkSoundInstance");

    /// <summary>
    /// Rescales the engine, horn and special horn instances of a cart whose
    /// size has changed, using a factor of at least one.
    /// </summary>
    internal static void Resize(GolfCartInfo cart, float size) {
        // Sizes at or below one give a factor of one, which restores the authored distances.
        float factor = Mathf.Max(1f, size);
        SpatialAudioRange.Apply(Engine(cart), factor);
        SpatialAudioRange.Apply(Horn(cart), factor);
        SpatialAudioRange.Apply(SpecialHorn(cart), factor);
    }

    /// <summary>
    /// Returns the instance so the stack holds the same value as after the original call.
    /// </summary>
    static EventInstance Created(EventInstance sound, GolfCartInfo cart) {
        float size = CartDimensions.DriverSize(cart);
        if (size > 1f) {
            SpatialAudioRange.Apply(sound, size);
        }
        return sound;
    }

    /// <summary>
    /// Passes every instance the patched method creates through Created.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
        // Only this overload is matched; instances created through other overloads pass through
        // unscaled.
        var create = AccessTools.Method(typeof(RuntimeManager), nameof(RuntimeManager.CreateInstance),
            new[] { typeof(EventReference) });
        foreach (CodeInstruction instruction in code) {
            yield return instruction;
            if (instruction.Calls(create)) {
                // The created instance is on the stack; the cart is pushed after it as the second
                // argument of Created.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return CodeInstruction.Call(typeof(CartAudioRange), nameof(Created));
            }
        }
    }
}

// Replaces the cart's one shot sounds with created instances whose range is
// scaled to the cart's size, when the cart is enlarged.
[HarmonyPatch]
static class CartOneShotRange {
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
        foreach (string method in new[] { "OnPassengersChanged", "OnIsBurningChanged", "PlayWaterSplashInternal",
                                          "PlayLavaSplashInternal", "ApplyTeamVisuals", "OnExplodedFromBurning",
                                          "PlayOutOfBoundsEliminationExplosionInternal" }) {
            yield return AccessTools.Method(typeof(GolfCartInfo), method);
        }
        yield return AccessTools.Method(typeof(GolfCartMovement), nameof(GolfCartMovement.OnBUpdate));
    }

    static void AtPosition(EventReference cue, Vector3 position, GolfCartInfo cart) {
        float factor = CartDimensions.Factor(cart.Movement);
        if (factor <= 1f) {
            RuntimeManager.PlayOneShot(cue, position);
            return;
        }
        // Released right after start so FMOD frees the instance once it finishes playing.
        EventInstance sound = RuntimeManager.CreateInstance(cue);
        SpatialAudioRange.Apply(sound, factor);
        sound.set3DAttributes(position.To3DAttributes());
        sound.start();
        sound.release();
    }

    static void Attached(EventReference cue, GameObject emitter, GolfCartMovement movement) {
        float factor = CartDimensions.Factor(movement);
        if (factor <= 1f) {
            RuntimeManager.PlayOneShotAttached(cue, emitter);
            return;
        }
        EventInstance sound = RuntimeManager.CreateInstance(cue);
        SpatialAudioRange.Apply(sound, factor);
        // Attaching keeps the sound's position following the emitter.
        RuntimeManager.AttachInstanceToGameObject(sound, emitter);
        sound.start();
        sound.release();
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, System.Reflection.MethodBase __originalMethod) {
        var at = AccessTools.Method(typeof(RuntimeManager), nameof(RuntimeManager.PlayOneShot),
            new[] { typeof(EventReference), typeof(Vector3) });
        var attached = AccessTools.Method(typeof(RuntimeManager), nameof(RuntimeManager.PlayOneShotAttached),
            new[] { typeof(EventReference), typeof(GameObject) });
        foreach (CodeInstruction instruction in code) {
            // Each one shot call is redirected to the matching helper, with
            // the patched instance appended as the last argument; inside the
            // cart info its movement component is passed to Attached.
            bool follow = instruction.Calls(attached);
            if (!follow && !instruction.Calls(at)) {
                yield return instruction;
                continue;
            }
            // The call is replaced, so its labels move to the first new instruction and jumps to
            // it still run the whole sequence.
            yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
            // In GolfCartMovement the instance itself is the movement Attached expects.
            if (follow && __originalMethod.DeclaringType == typeof(GolfCartInfo)) {
                yield return new CodeInstruction(OpCodes.Callvirt,
                    AccessTools.PropertyGetter(typeof(GolfCartInfo), nameof(GolfCartInfo.Movement)));
            }
            yield return CodeInstruction.Call(typeof(CartOneShotRange), follow ? nameof(Attached) : nameof(AtPosition));
        }
    }
}
