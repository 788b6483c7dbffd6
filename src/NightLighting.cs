/*
 * Adds point lights while the Night chaos event is active. Tick keeps a lamp above each visible
 * player, each unhidden golf ball and the current hole, and fades short impact flashes. Lamps are
 * rebuilt at most every 0.2 s of unscaled time, and a target not lit in a refresh loses its lamp.
 * Flashes come from a Harmony postfix that attaches NightImpact to pooled impact particle systems,
 * whose play event calls IlluminateImpact. Clear destroys every light once the event is off.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

internal static class NightLighting {
    /// <summary>
    /// Keyed by the followed Transform. seen holds the keys lit in the current refresh, and expired
    /// holds keys to drop, since the dictionary can't change while it is enumerated.
    /// </summary>
    static readonly Dictionary<Transform, Lamp> lamps = new();
    static readonly HashSet<Transform> seen = new();
    static readonly List<Transform> expired = new();
    static float refreshAt;
    sealed class Lamp { internal Light Light; internal float Height; }
    /// <summary>
    /// One flash slot. Start and Duration are in unscaled seconds, and Strength is the intensity at
    /// Start.
    /// </summary>
    sealed class Flash { internal Light Light; internal float Start, Duration, Strength; }
    static readonly List<Flash> flashes = new(8);
    /// <summary>
    /// Lamp and flash strength is scaled by 2^ExposureLoss. A setting of 10 gives 0.8, which scales
    /// the lights by about 1.74.
    /// </summary>
    internal static float ExposureLoss => Expansion.Read(ChaosEvent.Night, 2) * 0.08f;

    internal static void Tick() {
      if (!ChaosEvents.Active(ChaosEvent.Night)) { Clear(); return; }
      foreach (var flash in flashes) {
        if (!flash.Light || !flash.Light.enabled) continue;
        // The fade is quadratic: with Duration 0.45, after 0.225 s fade is 0.5 and intensity is a
        // quarter of Strength. The light is then disabled rather than destroyed, so its slot can
        // be reused.
        float fade = 1 - (Time.unscaledTime - flash.Start) / flash.Duration;
        if (fade <= 0) flash.Light.enabled = false;
        else flash.Light.intensity = flash.Strength * fade * fade;
      }
      // This runs on every Tick, not only on refreshes, so lamps follow moving targets using the
      // Height stored when each lamp was made.
      foreach (var entry in lamps)
        if (entry.Key && entry.Value.Light)
          entry.Value.Light.transform.position = entry.Key.position + Vector3.up * entry.Value.Height;
      if (Time.unscaledTime < refreshAt) return;
      refreshAt = Time.unscaledTime + .2f;
      seen.Clear();
      float strength = Expansion.Read(ChaosEvent.Night, 3) / 100f * Mathf.Pow(2, ExposureLoss);
      foreach (var player in EventWorld.Players())
        if (player.Movement.IsVisible)
          Illuminate(player.transform, 5, 12.5f, strength, new Color(.8f, .9f, 1));
      foreach (var ball in Object.FindObjectsByType<GolfBall>(FindObjectsSortMode.None))
        if (!ball.IsHidden) Illuminate(ball.transform, 3, 7.5f, strength, Color.white);
      var hole = CourseHazards.CurrentHole();
      if (hole) Illuminate(hole.transform, 4, 15, strength, new Color(1, .84f, .52f));
      // A lamp whose target wasn't lit this refresh, including one whose target was destroyed, is
      // destroyed and removed.
      expired.Clear();
      foreach (var key in lamps.Keys) if (!seen.Contains(key)) expired.Add(key);
      foreach (var key in expired) { DestroyLamp(lamps[key].Light); lamps.Remove(key); }
    }

    static void Illuminate(Transform target, float height, float range, float strength, Color tint) {
      seen.Add(target);
      // A missing entry or a destroyed light gets a new light. Height is recorded only here, so
      // later calls don't change it.
      if (!lamps.TryGetValue(target, out var lamp) || !lamp.Light) lamps[target] = lamp = new Lamp { Light = MakeLight("Chaos night light"), Height = height };
      var light = lamp.Light;
      light.transform.position = target.position + Vector3.up * height;
      light.range = range; light.intensity = strength * 5; light.color = tint;
    }

    static Light MakeLight(string name) {
      var light = new GameObject(name).AddComponent<Light>();
      light.type = LightType.Point;
      light.renderMode = LightRenderMode.ForcePixel;
      light.shadows = LightShadows.None;
      var layers = GameManager.LayerSettings;
      // The lights leave the player and ball layers unlit and light everything else.
      light.cullingMask = ~(layers.PlayersMask.value | layers.BallMask.value);
      return light;
    }

    internal sealed class NightImpact : MonoBehaviour {
      internal VfxType Type;
      internal void OnPlayed() { if (ChaosEvents.Active(ChaosEvent.Night)) IlluminateImpact(transform.position, Type); }
    }

    static void IlluminateImpact(Vector3 point, VfxType type) {
      Flash slot = null;
      // The slot is the first one whose light is gone or disabled, else a new one while there are
      // fewer than 8, else the one that started earliest.
      foreach (var flash in flashes) if (!flash.Light || !flash.Light.enabled) { slot = flash; break; }
      if (slot == null && flashes.Count < 8) flashes.Add(slot = new Flash());
      if (slot == null) {
        slot = flashes[0];
        foreach (var flash in flashes) if (flash.Start < slot.Start) slot = flash;
      }
      if (!slot.Light) slot.Light = MakeLight("Chaos night flash");
      bool explosion = type == VfxType.Explosion;
      slot.Start = Time.unscaledTime; slot.Duration = explosion ? .24f : .45f;
      slot.Strength = 12 * Expansion.Read(ChaosEvent.Night, 3) / 100f * Mathf.Pow(2, ExposureLoss);
      slot.Light.transform.position = point + Vector3.up * 2;
      slot.Light.color = explosion || type == VfxType.CoinExplosions ? new Color(.65f, .82f, 1) : new Color(1, .53f, .21f);
      slot.Light.range = explosion ? 25 : 20; slot.Light.intensity = slot.Strength; slot.Light.enabled = true;
    }

    [HarmonyPatch(typeof(VfxPersistentData), nameof(VfxPersistentData.TryGetPooledVfx))]
    static class ImpactParticles {
      static void Postfix(VfxType __0, PoolableParticleSystem __1, bool __result) {
        if (!__result || __1 == null || !ChaosEvents.Active(ChaosEvent.Night)) return;
        if (__0 is not (VfxType.Bloom or VfxType.CherryBloomStuffy or VfxType.Firework
          or VfxType.CoinExplosions or VfxType.Explosion or VfxType.CarExplosion
          or VfxType.CarExplosionSmall or VfxType.CarBarrelExplosion or VfxType.MineExplosion)) return;
        // The component and its ParticlesPlayed subscription are added once per pooled object, and
        // later fetches only update Type, so a reused object never fires twice.
        if (!__1.TryGetComponent<NightImpact>(out var hook)) {
          hook = __1.gameObject.AddComponent<NightImpact>();
          __1.ParticlesPlayed += hook.OnPlayed;
        }
        hook.Type = __0;
      }
    }

    static void DestroyLamp(Light light) {
      if (!light) return;
      light.enabled = false;
      Object.Destroy(light.gameObject);
    }

    internal static void Clear() {
      // refreshAt is reset so that the next active Tick refreshes at once.
      if (lamps.Count == 0 && flashes.Count == 0) return;
      foreach (var flash in flashes) DestroyLamp(flash.Light);
      flashes.Clear();
      foreach (var lamp in lamps.Values) DestroyLamp(lamp.Light);
      lamps.Clear(); seen.Clear(); expired.Clear();
      refreshAt = 0;
    }
  }
