/*
 * Lengthens the orbital laser's warning phase by the LaserDelay multiplier while the Laser chaos
 * rule is on, using the Harmony patches that Install applies. Transpilers pass stock durations
 * through Deadline, keep the laser following its target until the stretched deadline, slow the
 * warning particles and skip null targets. An OnBUpdate postfix replays finished warning
 * particles, restarts the warning sound and re-shows the laser to some clients. An OnStateChanged
 * prefix stops both once the warning ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using UnityEngine;

internal static class OrbitalTiming {
    static readonly HashSet<PoolableParticleSystem> stretched = new();
    /// <summary>
    /// The keys are weak, so a laser's WarningPeriod goes away along with the laser.
    /// </summary>
    static readonly ConditionalWeakTable<OrbitalLaser, WarningPeriod> periods = new();
    static readonly Action<NetworkIdentity, NetworkConnectionToClient>
      Hide = AccessTools.MethodDelegate<Action<NetworkIdentity, NetworkConnectionToClient>>(
        AccessTools.Method(typeof(NetworkServer), "HideForConnection"));
    static readonly Action<NetworkIdentity, NetworkConnectionToClient>
      Show = AccessTools.MethodDelegate<Action<NetworkIdentity, NetworkConnectionToClient>>(
        AccessTools.Method(typeof(NetworkServer), "ShowForConnection"));
    internal static void Install(Harmony h) {
      h.PatchAll(typeof(TargetNotification));
      h.PatchAll(typeof(Deadlines));
      h.PatchAll(typeof(Warning));
      h.PatchAll(typeof(EndWarning));
      h.PatchAll(typeof(KeepWarningVisible));
    }
    [HarmonyPatch(typeof(OrbitalLaserManager), nameof(OrbitalLaserManager.ServerActivateLaserInternal))]
    static class TargetNotification {
      /// <summary>
      /// Each call to Hittable.InformTargetedByOrbitalLaser becomes a static call with the same
      /// stack order, target and then laser, so a null target is skipped.
      /// </summary>
      static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.MethodReplacer(instructions,
          AccessTools.Method(typeof(Hittable), nameof(Hittable.InformTargetedByOrbitalLaser)),
          AccessTools.Method(typeof(TargetNotification), nameof(NotifyIfPresent)));
      static void NotifyIfPresent(Hittable target, OrbitalLaser laser) {
        if (target != null) target.InformTargetedByOrbitalLaser(laser);
      }
    }
    /// <summary>
    /// Adds the anticipation duration times (LaserDelay - 1) to a stock deadline. With a 3 s
    /// anticipation and a delay of 2, anticipation ends at 6 s and a 5 s explosion end moves to 8
    /// s, so later phases shift by the same amount.
    /// </summary>
    internal static float Deadline(float stock) => !ChaosRules.On(ChaosKey.Laser)
      ? stock : stock + GameManager.ItemSettings.OrbitalLaserAnticipationDuration * (ChaosRules.Value(ChaosKey.LaserDelay) - 1);
    static float FollowUntil(ItemSettings item) => ChaosRules.On(ChaosKey.Laser)
      ? Deadline(item.OrbitalLaserAnticipationDuration) : item.OrbitalLaserActivationStopFollowTime;
    /// <summary>
    /// Replaces the Networktarget setter. When the target is cleared and the old one can still be
    /// targeted, the target position is pinned to where it stands first.
    /// </summary>
    static void ReleaseTarget(OrbitalLaser laser, Hittable next) {
      var previous = laser.Networktarget;
      if (next == null && ChaosRules.On(ChaosKey.Laser) && OrbitalLaserManager.CanTargetAtAll(previous))
        laser.NetworktargetPosition = previous.transform.position;
      laser.Networktarget = next;
    }
    /// <summary>
    /// Replaces Play(bool) when the warning starts. Each child system's simulation speed is divided
    /// by LaserDelay (with a delay of 2, speed 1 becomes 0.5, doubling the effect's length). A
    /// one-shot ReturnedToPool handler restores the speeds. The effect is played without
    /// auto-return, and EndWarning returns it.
    /// </summary>
    static void PlayWarning(PoolableParticleSystem effect, bool autoReturn) {
      if (!ChaosRules.On(ChaosKey.Laser)) { effect.Play(autoReturn); return; }
      float multiplier = ChaosRules.Value(ChaosKey.LaserDelay);
      var particles = effect.GetComponentsInChildren<ParticleSystem>(true);
      var speeds = new float[particles.Length];
      for (int i = 0; i < particles.Length; i++) {
        var main = particles[i].main;
        speeds[i] = main.simulationSpeed;
        main.simulationSpeed = speeds[i] / multiplier;
      }
      stretched.Add(effect);
      Action restore = null;
      restore = () => {
        effect.ReturnedToPool -= restore;
        stretched.Remove(effect);
        for (int i = 0; i < particles.Length; i++)
          if (particles[i] != null) { var module = particles[i].main; module.simulationSpeed = speeds[i]; }
      };
      effect.ReturnedToPool += restore;
      effect.Play(false);
    }
    /// <summary>
    /// Polls at most every 0.05 s per laser. When the repeat time comes or the sound has stopped, a
    /// new instance replaces the old one through the ref, and a failed creation waits 0.5 s.
    /// release lets FMOD free the instance once it stops, while the stored handle can still stop
    /// it.
    /// </summary>
    static void SustainAudio(OrbitalLaser laser, ref FMOD.Studio.EventInstance sound) {
      if (!ChaosRules.On(ChaosKey.Laser) || ChaosRules.Value(ChaosKey.LaserDelay) <= 1) return;
      var period = periods.GetOrCreateValue(laser);
      double now = Time.timeAsDouble;
      if (now < period.CheckAudioAt) return;
      period.CheckAudioAt = now + .05;
      float stock = GameManager.ItemSettings.OrbitalLaserAnticipationDuration;
      if (period.RepeatAudioAt == 0) period.RepeatAudioAt = now + stock;
      if (sound.isValid()) {
        if (now < period.RepeatAudioAt && sound.getPlaybackState(out var state) == FMOD.RESULT.OK
          && state != FMOD.Studio.PLAYBACK_STATE.STOPPED) return;
        sound.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
      }
      period.RepeatAudioAt = now + Mathf.Max(.1f, stock);
      sound = FMODUnity.RuntimeManager.CreateInstance(GameManager.AudioSettings.OrbitalLaserAnticipationEvent);
      if (!sound.isValid()) { period.CheckAudioAt = now + .5; return; }
      FMODUnity.RuntimeManager.AttachInstanceToGameObject(sound, laser.gameObject, false);
      sound.start(); sound.release();
    }
    static void RefreshStockViewers(OrbitalLaser laser, double started) {
      if (!NetworkServer.active || !ChaosRules.On(ChaosKey.Laser)
        || ChaosRules.Value(ChaosKey.LaserDelay) <= 1) return;
      float stock = GameManager.ItemSettings.OrbitalLaserAnticipationDuration;
      double elapsed = Time.timeAsDouble - started;
      // Acts only between activation and 0.08 s before the stretched anticipation deadline.
      if (stock <= 0 || elapsed <= 0 || elapsed >= Deadline(stock) - .08) return;
      var period = periods.GetOrCreateValue(laser);
      // Turns are periods of 97% of the stock duration. With a 3 s stock, turns 1 and 2 begin at
      // 2.91 s and 5.82 s, and each new turn re-shows the laser once by calling Hide and then
      // Show.
      int turn = (int)(elapsed / (stock * .97));
      if (turn <= period.Last) return;
      period.Last = turn;
      // Skips the host's own connection, clients that aren't ready and clients for which
      // ChaosCoffee.HasExtendedWarning is true.
      foreach (NetworkConnectionToClient viewer in laser.netIdentity.observers.Values)
        if (viewer.isReady && viewer != NetworkServer.localConnection && !ChaosCoffee.HasExtendedWarning(viewer)) {
          Hide(laser.netIdentity, viewer);
          Show(laser.netIdentity, viewer);
        }
    }
    [HarmonyPatch]
    static class Deadlines {
      static IEnumerable<System.Reflection.MethodBase> TargetMethods() => AccessTools
        .GetDeclaredMethods(typeof(OrbitalLaser))
        .Where(m => m.Name.StartsWith("<OnBUpdate>g__ServerUpdateAnticipation") || m.Name.StartsWith("<OnBUpdate>g__ServerUpdateExploding|")
          || m.Name.StartsWith("<OnBUpdate>g__ServerUpdateEnding|"));
      /// <summary>
      /// Replacements use Call because they take the original receiver as their first argument.
      /// method keeps the original operand, and after each duration getter a Deadline call maps the
      /// pushed float to its stretched value.
      /// </summary>
      static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        var followUntil = AccessTools.Method(typeof(OrbitalTiming), nameof(FollowUntil));
        var releaseTarget = AccessTools.Method(typeof(OrbitalTiming), nameof(ReleaseTarget));
        foreach (var instruction in instructions) {
          var method = instruction.operand as System.Reflection.MethodInfo;
          if (method?.DeclaringType == typeof(ItemSettings)
            && method.Name == "get_OrbitalLaserActivationStopFollowTime") {
            instruction.opcode = System.Reflection.Emit.OpCodes.Call;
            instruction.operand = followUntil;
          }
          if (method?.DeclaringType == typeof(OrbitalLaser) && method.Name == "set_Networktarget") {
            instruction.opcode = System.Reflection.Emit.OpCodes.Call;
            instruction.operand = releaseTarget;
          }
          yield return instruction;
          if (method?.DeclaringType == typeof(ItemSettings)
            && (method.Name == "get_OrbitalLaserAnticipationDuration"
              || method.Name == "get_OrbitalLaserExplosionEndTime"
              || method.Name == "get_OrbitalLaserEndingEndTime"))
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
              AccessTools.Method(typeof(OrbitalTiming), nameof(Deadline)));
        }
      }
    }
    [HarmonyPatch]
    static class Warning {
      static System.Reflection.MethodBase TargetMethod() => AccessTools.GetDeclaredMethods(typeof(OrbitalLaser))
        .Single(m => m.Name.StartsWith("<OnStateChanged>g__StartAnticipation|"));
      static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
        var play = AccessTools.Method(typeof(PoolableParticleSystem), nameof(PoolableParticleSystem.Play),
          new[] { typeof(bool) });
        foreach (var instruction in code) {
          if (instruction.Calls(play)) {
            instruction.opcode = System.Reflection.Emit.OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(OrbitalTiming), nameof(PlayWarning));
          }
          yield return instruction;
        }
      }
    }
    sealed class WarningPeriod { internal int Last; internal double CheckAudioAt, RepeatAudioAt; }
    [HarmonyPatch(typeof(OrbitalLaser), nameof(OrbitalLaser.OnBUpdate))]
    static class KeepWarningVisible {
      /// <summary>
      /// Runs after OnBUpdate while the laser is anticipating or exploding. Stretched warning
      /// particles that have all died before the phase ends are played again.
      /// </summary>
      static void Postfix(OrbitalLaser __instance, OrbitalLaserState ___state,
        PoolableParticleSystem ___anticipationVfx, double ___activationTimestamp,
        ref FMOD.Studio.EventInstance ___anticipationSoundInstance) {
        if (___state != OrbitalLaserState.Anticipation && ___state != OrbitalLaserState.Exploding) return;
        SustainAudio(__instance, ref ___anticipationSoundInstance);
        RefreshStockViewers(__instance, ___activationTimestamp);
        if (___anticipationVfx != null && stretched.Contains(___anticipationVfx)
          && ___anticipationVfx.Particles != null && !___anticipationVfx.Particles.IsAlive(true))
          ___anticipationVfx.Particles.Play(true);
      }
    }
    [HarmonyPatch(typeof(OrbitalLaser), "OnStateChanged")]
    static class EndWarning {
      /// <summary>
      /// Runs before OnStateChanged, with the new state as the second argument. Leaving the warning
      /// states stops the sound only if SustainAudio polled for this laser. It also returns
      /// stretched particles, which fires PlayWarning's restore handler.
      /// </summary>
      static void Prefix(OrbitalLaser __instance, OrbitalLaserState __1,
        PoolableParticleSystem ___anticipationVfx, FMOD.Studio.EventInstance ___anticipationSoundInstance) {
        if (__1 != OrbitalLaserState.Anticipation && __1 != OrbitalLaserState.Exploding
          && periods.TryGetValue(__instance, out var period) && period.CheckAudioAt > 0 && ___anticipationSoundInstance.isValid())
          ___anticipationSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        if (__1 != OrbitalLaserState.Anticipation && __1 != OrbitalLaserState.Exploding && ___anticipationVfx != null
          && stretched.Contains(___anticipationVfx)) ___anticipationVfx.ReturnToPool();
      }
    }
}
