/*
 * Holds the tunable rules for the mod's enhanced items, a server-side steering component for
 * follower rockets, and a limiter on the FMOD SFX bus. ChaosRules keeps a static table of
 * ChaosSetting entries, many of them grouped per item into ChaosGroup, and its static constructor
 * indexes them by key. Value reads the live match-setup value, cleans and clamps it, then scales
 * it by ChaosEvents.MineFactor; Configured and On decide whether an item's feature applies.
 * ChaosFollowerRocket reads those values on every physics step and hands a heading, turn rate and
 * speed to VehicleGuidance. ChaosSoundLimiter.Tick is meant to be called repeatedly: it attaches
 * the limiter at most once per second of attempts, and Release undoes it.
 */
using System.Collections.Generic;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;

/// <summary>
/// Server-side steering for one follower rocket. FixedUpdate reads flight without a null check, so
/// Initialize has to run before the first physics step.
/// </summary>
internal sealed class ChaosFollowerRocket : MonoBehaviour {
	private Rocket leader;
	private Rigidbody body;
	private Rigidbody leaderBody;
	private Entity leaderEntity;
	private BPredictedRigidbody prediction;
	private float phase;
	private float age;
	private float nextTurn;
	private float nextSnapshot;
	private Vector3 wander;
	/// <summary>
	/// Null means no landing offset. Such a follower wanders once an impact is recorded, instead of
	/// homing. While following the leader, a non-null offset keeps the aim point at least 3 units
	/// above the leader.
	/// </summary>
	private Vector3? targetOffset;
	/// <summary>
	/// Set on the first step after the family records an impact, then reused so the landing point
	/// and schedule stay fixed.
	/// </summary>
	private Vector3? impactTarget;
	private float arrivalDelay;
	private float arrivalTime;
	private float approachSpeed;
	private ChaosProjectiles.RocketFlight flight;
	private uint followerId;

	/// <summary>
	/// Converts the millisecond rule to seconds; the default of 320 gives 0.32 s.
	/// </summary>
	internal static float ClimbTime => ChaosRules.Value(ChaosKey.ClimbMillis) * .001f;

	/// <summary>
	/// Caches the leader's components from the family. The angle is stored as the weave phase, so
	/// followers given different angles weave out of step. The wander direction starts as the
	/// rocket's current forward.
	/// </summary>
	internal void Initialize(ChaosProjectiles.RocketFlight family, float angle, Vector3? offset, float delay) {
		flight = family;
		followerId = GetComponent<Rocket>().netId;
		targetOffset = offset;
		arrivalDelay = delay;
		var firework = family.Leader;
		leader = firework;
		leaderBody = firework.GetComponent<Rigidbody>();
		leaderEntity = firework.GetComponent<Entity>();
		phase = angle;
		body = GetComponent<Rigidbody>();
		wander = transform.forward;
		prediction = GetComponent<BPredictedRigidbody>();
	}

	private void FixedUpdate() {
		// Steers only on the server, only while the Rockets feature is configured, and only while
		// the body is dynamic.
		if (!NetworkServer.active || !ChaosRules.Configured(ChaosKey.Rockets)
		    || body == null || body.isKinematic) return;

		var speed = body.linearVelocity.magnitude;
		// Skips almost-stationary rockets. This also keeps the later division by speed in the
		// arrival-time sum away from zero.
		if (speed < .01f) return;
		age += Time.fixedDeltaTime;
		// Age only advances on steps where the rocket moves, so the climb phase counts moving time
		// only.
		if (age < ClimbTime) return;

		// Converted to radians per second: the default 150°/s is about 2.62.
		float rate = ChaosRules.Value(ChaosKey.TurnRate) * Mathf.Deg2Rad;
		// Tangent of the weave angle, used as a sideways component next to a unit forward
		// component. With the default 25° it is about 0.466, so the heading tilts up to 25° off
		// the aim line on each axis.
		var wave = Mathf.Tan(ChaosRules.Value(ChaosKey.WeaveAngle) * Mathf.Deg2Rad);
		Vector3 desired = default;
		// Three modes: follow the leader while no impact is recorded and the leader still exists;
		// home to the offset landing point after impact; otherwise wander.
		if (flight.Impact == null && leader != null && leaderBody != null
		    && (leaderEntity == null || !leaderEntity.IsDestroyed)) {
			var velocity = leaderBody.linearVelocity;
			var forward = velocity.sqrMagnitude > .01f ? velocity.normalized : leader.transform.forward;
			// Aims ahead of the leader by max(2, 0.2 × own speed). At 30 m/s that is 6 units
			// ahead.
			var target = leaderBody.position + forward * Mathf.Max(2f, speed * .2f);
			if (targetOffset != null) target.y = Mathf.Max(target.y, leaderBody.position.y + 3f);
			// Rotates a local weave vector into the frame facing the aim point. The frame falls
			// back to the leader's forward when the rocket is within about 0.03 units of the
			// target. The sin and cos terms use different rates (5 and 4 per second) plus the
			// phase, tracing a looping path around the aim line.
			desired = Quaternion.LookRotation(target - body.position is var distance
				&& distance.sqrMagnitude > .001f ? distance : forward)
				* new Vector3(Mathf.Sin(age * 5f + phase) * wave,
					Mathf.Cos(age * 4f + phase) * wave, 1f);
		} else if (flight.Impact != null && targetOffset != null) {
			if (impactTarget == null) {
				// Landing point is the impact plus this follower's offset. A ray from 4 units
				// above, reaching down 20 units, snaps it to groundable terrain; if nothing is
				// hit, the unsnapped height is kept.
				var landing = flight.Impact.Value + targetOffset.Value;
				if (Physics.Raycast(landing + Vector3.up * 4f, Vector3.down, out var ground,
					    20f, GameManager.LayerSettings.BallGroundableMask,
					    QueryTriggerInteraction.Ignore))
					landing.y = ground.point.y;
				impactTarget = landing;
				approachSpeed = speed;
				// Arrival is scheduled for the later of the impact time and now, plus travel time
				// at the current speed, plus the follower's delay. For example: 20 units away at
				// 40 m/s with a 0.1 s delay and a past impact gives now + 0.5 + 0.1.
				arrivalTime = Mathf.Max(flight.ImpactTime, Time.fixedTime)
				              + Vector3.Distance(body.position, landing) / speed + arrivalDelay;
			}

			var distance = impactTarget.Value - body.position;
			var distanceAhead = distance.magnitude;
			// Detonates once within 0.35 units and returns before any steering is published for
			// this step.
			if (distanceAhead < .35f) {
				ChaosProjectiles.Explode.Invoke(GetComponent<Rocket>(), body.position); return;
			}

			// Floored at one fixed step, so the division below stays finite and positive even
			// after the scheduled arrival has passed.
			var timeLeft = Mathf.Max(Time.fixedDeltaTime, arrivalTime - Time.fixedTime);
			// Slows down to arrive on schedule but never exceeds the speed recorded when the
			// target was set. For example: 10 units left with 0.5 s remaining gives 20; with an
			// approach speed of 40, the result is 20.
			speed = Mathf.Min(approachSpeed, distanceAhead / timeLeft);
			// The turn rate grows as the distance shrinks. At speed 20 with 2 units left it
			// becomes 30 rad/s, well above the configured rate.
			rate = Mathf.Max(rate, 3f * speed / distanceAhead);
			desired = distance;
		} else {
			// Picks a new random direction every 0.25–0.75 s of age.
			if (age >= nextTurn) {
				wander = UnityEngine.Random.onUnitSphere;
				nextTurn = age + UnityEngine.Random.Range(.25f, .75f);
			}
			desired = wander;
		}

		// The rocket's netId identifies this guidance entry, which OnDisable stops.
		var input = new VehicleGuidance.Input {
			Id = followerId, Heading = desired.normalized, Rate = rate, Speed = speed
		};
		VehicleGuidance.SteerRocket(body, input);
		VehicleGuidance.Publish(input);
		// Requests a prediction validation at most every 0.125 s of age, and only when the
		// component is present.
		if (prediction != null && age >= nextSnapshot) {
			prediction.ServerRequestValidation();
			nextSnapshot = age + .125f;
		}
	}

	private void OnDisable() {
		// Flight is only set by Initialize, so an uninitialised rocket skips the Stop call.
		if (flight != null) VehicleGuidance.Stop(followerId);
	}
}

/// <summary>
/// One tunable rule. Value clamps to Min..Max. Multipliers keep fractional values, other settings
/// are rounded, and a null Format marks an on/off switch.
/// </summary>
internal sealed class ChaosSetting {
	internal readonly ChaosKey Key;
	internal readonly string Label;
	internal readonly string Format;
	internal readonly float Default;
	internal readonly float Min;
	internal readonly float Max;
	internal readonly bool IsMultiplier;

	internal bool IsSwitch => Format == null;

	internal ChaosSetting(ChaosKey key, string label, float value,
		float min, float max, string format, bool isMultiplier = false) {
		Key = key;
		Label = label;
		Default = value;
		Min = min;
		Max = max;
		Format = format;
		IsMultiplier = isMultiplier;
	}
}

/// <summary>
/// An item's on/off toggle, its sub-settings, and the compatibility tier that Available checks in
/// host-only mode.
/// </summary>
internal sealed class ChaosGroup {
	internal readonly ChaosSetting Toggle;
	internal readonly Compatibility Tier;
	internal readonly ChaosSetting[] Settings;

	internal ChaosGroup(ChaosKey key, string name, Compatibility tier,
		params ChaosSetting[] settings) {
		Toggle = ChaosRules.Switch(key, name);
		Tier = tier;
		Settings = settings;
	}
}

internal static class ChaosRules {
	internal static class Rule {
		/// <summary>
		/// Shares its number with ChaosKey.Enable, so the Master switch's key is this rule.
		/// </summary>
		internal const MatchSetupRules.Rule Active = (MatchSetupRules.Rule)ChaosKey.Enable;
		/// <summary>
		/// Default reports 0 for this rule.
		/// </summary>
		internal const MatchSetupRules.Rule ClientVersion = (MatchSetupRules.Rule)18434;
	}

	/// <summary>
	/// A switch ranges from 0 to 1, defaults to 1 or 0, and has a null format, which makes IsSwitch
	/// true.
	/// </summary>
	internal static ChaosSetting Switch(ChaosKey k, string label, bool on = true) =>
		new ChaosSetting(k, label, on ? 1f : 0f, 0f, 1f, null);

	/// <summary>
	/// Multiplier with an unrounded value, a lower bound of 0.1 unless given, and a percent format.
	/// </summary>
	private static ChaosSetting Mult(ChaosKey k, string label, float value, float max,
		float min = .1f) => new ChaosSetting(k, label, value, min, max, "{0}%", true);

	/// <summary>
	/// Whole-number setting; Value rounds it before clamping.
	/// </summary>
	private static ChaosSetting Units(ChaosKey k, string label, int value, int min, int max,
		string fmt = "{0}") => new ChaosSetting(k, label, value, min, max, fmt);

	internal static readonly ChaosSetting Master = Switch(ChaosKey.Enable, "Enable Enhanced Items"),
		Filter = Switch(ChaosKey.HostOnly, "Host only mod", false),
		StrongChance = Units(ChaosKey.StrongChance, "Enhanced item chance", 33, 0, 100, "{0:0}%"),
		PlayerSize = new ChaosSetting(ChaosKey.PlayerSize, "Player size", 1f, .001f, 25f, "{0:0.#}%", true),
		ItemSize = Units(ChaosKey.ItemSize, "Item size", 100, 1, 5000, "{0}%"),
		HoleSize = Units(ChaosKey.HoleSize, "Hole size", 100, 10, 500, "{0}%"),
		ScalingSpeed = new ChaosSetting(ChaosKey.ScalingSpeed, "Size transition speed", 100f, 1f, 1000f, "{0}%"),
		SizeSwing = Switch(ChaosKey.SizeSwing, "Scale swing power with player size", false),
		CustomWind = Switch(ChaosKey.CustomWind, "Custom wind speed", false),
		DespawnLobbyWaterCarts = Switch(ChaosKey.DespawnLobbyWaterCarts, "Despawn carts in lobby water"),
		SpawnHotkeys = Switch(ChaosKey.SpawnHotkeys, "F7/F8 Cheat"),
		WindSpeed = Units(ChaosKey.WindSpeed, "Target wind speed (+/-20%)", 250, 0, 500, "{0} km/h");

	/// <summary>
	/// Every key across these groups and the global settings must be unique. The static constructor
	/// uses Dictionary.Add, which throws on a duplicate key and would fail type initialisation.
	/// </summary>
	internal static readonly ChaosGroup[] Groups = {
		new ChaosGroup(ChaosKey.Cart, "Golf Cart", Compatibility.Partial),
		new ChaosGroup(ChaosKey.Mine, "Landmine", Compatibility.Partial,
			Units(ChaosKey.MineTrigger, "Proximity trigger distance", 5, 1, 50, "{0} m"),
			Mult(ChaosKey.MineRadius, "Explosion radius", 5f, 15f),
			Mult(ChaosKey.MineForce, "Knockback", 2f, 15f),
			Mult(ChaosKey.MineSize, "World mine size", 2.5f, 6f, .25f)),
		new ChaosGroup(ChaosKey.Horn, "Airhorn", Compatibility.Partial,
			Mult(ChaosKey.HornRange, "Horn range", 2.5f, 10f),
			Mult(ChaosKey.HornPower, "Interrupted swing power", 2.5f, 8f),
			Units(ChaosKey.HornCartBoost, "Cart forward boost", 200, 0, 300, "{0} km/h")),
		new ChaosGroup(ChaosKey.Magnet, "Electromagnet", Compatibility.Partial,
			Mult(ChaosKey.MagnetDuration, "Shield duration", 1.7f, 5f),
			Mult(ChaosKey.MagnetPush, "Force field push", 2f, 6f),
			Mult(ChaosKey.MagnetRange, "Force field radius", 2f, 6f),
			Switch(ChaosKey.MagnetPushCarts, "Force field pushes golf carts"),
			Switch(ChaosKey.MagnetPushItems, "Force field pushes items"),
			Switch(ChaosKey.MagnetBolts, "Shield lightning")),
		new ChaosGroup(ChaosKey.Pistol, "Dueling Pistol", Compatibility.Partial,
			Units(ChaosKey.Pellets, "Pellets per shot", 20, 1, 32),
			Units(ChaosKey.PelletSpread, "Spread half-angle", 7, 0, 45, "{0}°"),
			Mult(ChaosKey.PelletForce, "Knockback per pellet", 3f, 10f),
			Switch(ChaosKey.ReturnPistol, "Drop a pistol after recovery")),
		new ChaosGroup(ChaosKey.Boots, "Spring Boots", Compatibility.FullOnly,
			Mult(ChaosKey.BootHeight, "Jump height", 3f, 5f),
			Mult(ChaosKey.BootForward, "Forward launch speed", 2f, 5f)),
		new ChaosGroup(ChaosKey.Coffee, "Coffee", Compatibility.FullOnly,
			Mult(ChaosKey.CoffeeSpeed, "Boosted run speed", 1.5f, 5f),
			Mult(ChaosKey.CoffeeDuration, "Boost duration", .75f, 5f),
			Mult(ChaosKey.CoffeeSize, "Character size", .5f, 2f),
			Switch(ChaosKey.CoffeeMess, "Coffee surprise"),
			Units(ChaosKey.MessDelay, "Drop after drinking", 2, 1, 20, "{0} s"),
			Units(ChaosKey.MessSlowTime, "Slow after recovery", 5, 1, 20, "{0} s"),
			Mult(ChaosKey.MessSpeed, "Movement while slowed", .5f, 1f)),
		new ChaosGroup(ChaosKey.Elephant, "Elephant Gun", Compatibility.Partial,
			Units(ChaosKey.AmmoMin, "Minimum rounds per new gun", 2, 1, 12),
			Units(ChaosKey.AmmoMax, "Maximum rounds per new gun", 5, 1, 12),
			Mult(ChaosKey.Inaccuracy, "Shot spread", 0f, 3f, 0f),
			Mult(ChaosKey.ElephantForce, "Target knockback", 2f, 5f),
			Mult(ChaosKey.ElephantRecoil, "Shooter recoil", 1.5f, 5f)),
		new ChaosGroup(ChaosKey.Rockets, "Rocket Launcher", Compatibility.Partial,
			Units(ChaosKey.RocketCount, "Rockets per shot", 20, 1, 48),
			Units(ChaosKey.RandomFollowerPercent, "Random followers after impact",
				20, 0, 100, "{0:0}%"),
			Mult(ChaosKey.RocketSize, "Follower size", .5f, 2f),
			Mult(ChaosKey.RocketRadius, "Explosion radius", 2f, 5f),
			Units(ChaosKey.ClimbMillis, "Initial climb time", 320, 0, 1000, "{0} ms"),
			Units(ChaosKey.WeaveAngle, "Weave angle", 25, 0, 75, "{0}°"),
			Units(ChaosKey.TurnRate, "Turn speed", 150, 15, 360, "{0}°/s")),
		new ChaosGroup(ChaosKey.Laser, "Orbital Laser", Compatibility.Shared,
			Mult(ChaosKey.LaserDelay, "Time before explosion", 2f, 5f),
			Units(ChaosKey.StrikeCount, "Airstrike rockets", 14, 0, 40),
			Units(ChaosKey.StrikeRadius, "Strike scatter", 45, 0, 160, "{0} m"),
			Units(ChaosKey.StrikeHeight, "Launch height", 60, 5, 60, "{0} m")),
		new ChaosGroup(ChaosKey.Driver, "Rocket Driver", Compatibility.FullOnly,
			Mult(ChaosKey.DriverPower, "Swing power", 1.5f, 10f),
			Mult(ChaosKey.DriverPlayer, "Player launch speed", 2f, 5f),
			Switch(ChaosKey.DriverHunt, "Hit carts chase other golfers"),
			Units(ChaosKey.DriverHuntSeconds, "Cart chase duration", 20, 1, 120, "{0} s"),
			Mult(ChaosKey.DriverHuntSpeed, "Chasing cart speed limit", 4f, 20f),
			Mult(ChaosKey.DriverHuntAccel, "Chasing cart acceleration", 2f, 20f),
			Units(ChaosKey.DriverHuntTurn, "Chasing cart turn speed", 120, 15, 360, "{0}°/s")),
		new ChaosGroup(ChaosKey.Freeze, "Freeze Bomb", Compatibility.Shared,
			Mult(ChaosKey.FreezeRadius, "Explosion radius", 5f, 10f),
			Mult(ChaosKey.FreezeDuration, "Freeze duration", 1.5f, 5f),
			Switch(ChaosKey.SpreadIce, "Spread ice on contact")),
		new ChaosGroup(ChaosKey.Smoke, "Smoke Bomb", Compatibility.Shared,
			Units(ChaosKey.SmokeDropSeconds, "Drop interval (0 = off)", 15, 0, 60, "{0} s")),
		new ChaosGroup(ChaosKey.Camera, "Flash Camera", Compatibility.Partial,
			Mult(ChaosKey.FlashRange, "Flash range", 5f, 15f),
			Mult(ChaosKey.FlashDuration, "Blindness duration", 1.5f, 4f),
			Switch(ChaosKey.FlashCarts, "Blind golf carts"),
			Mult(ChaosKey.CartBlindTime, "Cart effect duration", 3f, 8f),
			Mult(ChaosKey.BlindCartAcceleration, "Blinded cart acceleration", 2f, 50f),
			Mult(ChaosKey.BlindCartSpeedCap, "Blinded cart speed cap", 4f, 100f),
			Switch(ChaosKey.CloneOnPlayer, "Clone on player contact"),
			Switch(ChaosKey.CloneOnCart, "Clone on cart contact"),
			new ChaosSetting(ChaosKey.CloneCooldown, "Clone cooldown", 1f, .1f, 10f, "{0:0.0} s"),
			Switch(ChaosKey.SpreadCart, "Spread blindness to other carts"),
			Switch(ChaosKey.CartContactBlast, "Explosion on player contact")),
		new ChaosGroup(ChaosKey.Storm, "Thunderstorm", Compatibility.Partial,
			Mult(ChaosKey.StormSize, "Cloud and strike area radius", 3f, 6f),
			Units(ChaosKey.Strikes, "Bolts per strike", 6, 1, 6),
			Mult(ChaosKey.StormDuration, "Storm duration", 2f, 6f)),
		new ChaosGroup(ChaosKey.Rail, "Railgun", Compatibility.Partial,
			Mult(ChaosKey.ChargeTime, "Charge time", 0f, 3f, 0f),
			Mult(ChaosKey.BeamWidth, "Beam width", 5f, 8f),
			Units(ChaosKey.BeamFade, "Beam afterglow", 1535, 100, 2000, "{0} ms"),
			Mult(ChaosKey.RailBallForce, "Ball push (base Elephant Gun)", 1.5f, 5f, 0f)),
		new ChaosGroup(ChaosKey.Fireball, "Fireball", Compatibility.Shared,
			Units(ChaosKey.FirstSplitCount, "Fragments on first impact", 5, 0, 8),
			Units(ChaosKey.SecondSplitCount, "Fragments per second impact", 3, 0, 8),
			Mult(ChaosKey.FragmentSpread, "First wave spread distance", 1f, 3f, .25f),
			Mult(ChaosKey.SecondFragmentSpread, "Second wave spread distance", 1f, 3f, .25f)),
		new ChaosGroup(ChaosKey.Switcheroo, "Switcheroo", Compatibility.Shared,
			Mult(ChaosKey.SwitcherooSize, "Projectile visual size", 3f, 6f, 1f),
			Mult(ChaosKey.SwitcherooRange, "Travel and aiming range", 3f, 10f, 1f),
			Units(ChaosKey.SwitcherooBlindSeconds, "Flash after a player swap",
				2, 0, 10, "{0} s")),
		new ChaosGroup(ChaosKey.Wall, "Wall", Compatibility.Shared,
			Mult(ChaosKey.WallWidth, "Wall width", 3f, 8f, .5f),
			Mult(ChaosKey.WallHeight, "Wall height", 2f, 8f, .5f),
			Mult(ChaosKey.WallHealth, "Wall durability", 3f, 10f, .5f)),
		new ChaosGroup(ChaosKey.Burger, "Jumbo Burger", Compatibility.FullOnly,
			Mult(ChaosKey.GiantDuration, "Giant form duration", 1.5f, 5f),
			Mult(ChaosKey.GiantDamage, "Time lost per hit", 2f, 5f, 0f),
			Mult(ChaosKey.GiantSize, "Giant size", 3f, 5f),
			Mult(ChaosKey.GiantSpeed, "Enhanced burger movement speed", 1f, 5f),
			Mult(ChaosKey.RegularBurgerSpeed, "Regular burger movement speed", .7f, 5f),
			Switch(ChaosKey.GiantItems, "Use items while giant")),
	};

	private static readonly Dictionary<ChaosKey, ChaosSetting> settings = new();
	private static readonly Dictionary<ChaosKey, ChaosGroup> owners = new();

	/// <summary>
	/// Fills settings with every key. Owners only receives keys that belong to a group, so the
	/// global settings have no owner.
	/// </summary>
	static ChaosRules() {
		foreach (var setting in new[] { CustomWind, WindSpeed, StrongChance, HoleSize, SizeSwing,
			         ScalingSpeed, ItemSize, DespawnLobbyWaterCarts, SpawnHotkeys })
			settings.Add(setting.Key, setting);
		settings.Add(PlayerSize.Key, PlayerSize);
		settings.Add(Master.Key, Master);
		settings.Add(Filter.Key, Filter);
		foreach (var group in Groups) {
			settings.Add(group.Toggle.Key, group.Toggle);
			owners.Add(group.Toggle.Key, group);
			foreach (var setting in group.Settings) {
				settings.Add(setting.Key, setting);
				owners.Add(setting.Key, group);
			}
		}
	}

	/// <summary>
	/// Supplies default values for match-setup rules: ClientVersion reports 0, a registered key
	/// reports its default, and anything else returns false.
	/// </summary>
	internal static bool Default(MatchSetupRules.Rule rule, out float value) {
		if (rule == ChaosRules.Rule.ClientVersion) { value = 0f; return true; }
		if (settings.TryGetValue((ChaosKey)rule, out var setting)) {
			value = setting.Default;
			return true;
		}

		value = 0f;
		return false;
	}

	/// <summary>
	/// The dictionary indexer throws for an unregistered key. NaN or infinite input returns the raw
	/// default, skipping the clamp and scaling. CloneCooldown is rounded to one decimal,
	/// multipliers are left as they are, and other settings are rounded to integers before
	/// clamping. For example: a TurnRate of 400.4 rounds to 400, then clamps to 360; a
	/// CloneCooldown of 1.26 becomes 1.3.
	/// </summary>
	internal static float Value(ChaosKey k) {
		var setting = settings[k];
		var value = MatchSetupRules.GetValue((MatchSetupRules.Rule)k);
		if (float.IsNaN(value) || float.IsInfinity(value)) return setting.Default;
		var clamped = Mathf.Clamp(k == ChaosKey.CloneCooldown ? Mathf.Round(value * 10f) / 10f
			: setting.IsMultiplier ? value : Mathf.Round(value), setting.Min, setting.Max);
		return clamped * ChaosEvents.MineFactor(k);
	}

	/// <summary>
	/// With hostOnly false everything is available. Ungrouped settings are available except
	/// PlayerSize and ItemSize. FullOnly groups are excluded entirely. Toggles and Shared groups
	/// pass, while Partial groups only allow the listed sub-settings.
	/// </summary>
	internal static bool Available(ChaosKey key, bool hostOnly) {
		if (!hostOnly) return true;
		if (!owners.TryGetValue(key, out var group)) return key != ChaosKey.PlayerSize && key != ChaosKey.ItemSize;
		if (group.Tier == Compatibility.FullOnly) return false;
		if (key == group.Toggle.Key || group.Tier == Compatibility.Shared) return true;
		return key switch {
			ChaosKey.MineRadius or ChaosKey.MineSize or ChaosKey.MineTrigger
				or ChaosKey.HornCartBoost or ChaosKey.MagnetBolts or ChaosKey.MagnetPushCarts
				or ChaosKey.MagnetPushItems or ChaosKey.Pellets or ChaosKey.PelletSpread
				or ChaosKey.ReturnPistol or ChaosKey.AmmoMin or ChaosKey.AmmoMax
				or ChaosKey.RocketCount or ChaosKey.RocketSize or ChaosKey.RocketRadius
				or ChaosKey.WeaveAngle or ChaosKey.TurnRate or ChaosKey.ClimbMillis
				or ChaosKey.RandomFollowerPercent or ChaosKey.FlashRange
				or ChaosKey.FlashDuration or ChaosKey.FlashCarts or ChaosKey.CartBlindTime
				or ChaosKey.BlindCartAcceleration or ChaosKey.BlindCartSpeedCap
				or ChaosKey.SpreadCart or ChaosKey.CloneCooldown or ChaosKey.CartContactBlast
				or ChaosKey.CloneOnPlayer or ChaosKey.CloneOnCart or ChaosKey.Strikes
				or ChaosKey.StormDuration => true,
			_ => false,
		};
	}

	/// <summary>
	/// Needs ModActive and the Active rule. The owners lookup throws for keys outside every group.
	/// During the Mines event the landmine group is on regardless of its toggle. HostOnly returns
	/// false, so the Available check passes here.
	/// </summary>
	internal static bool Configured(ChaosKey k) {
		if (!FenviTec.ModActive || !MatchSetupRules.GetValueAsBool(ChaosRules.Rule.Active)) return false;
		var toggle = owners[k].Toggle.Key;
		if (toggle == ChaosKey.Mine && ChaosEvents.Active(ChaosEvent.Mines)) return true;
		return Available(k, HostOnly) && MatchSetupRules.GetValueAsBool((MatchSetupRules.Rule)toggle);
	}

	/// <summary>
	/// Adds an ItemVariants.Allows check on top of Configured. Golf Cart settings, and landmine
	/// settings during the Mines event, bypass it.
	/// </summary>
	internal static bool On(ChaosKey k) => Configured(k)
		&& (owners[k].Toggle.Key == ChaosKey.Cart
			|| (owners[k].Toggle.Key == ChaosKey.Mine && ChaosEvents.Active(ChaosEvent.Mines))
			|| ItemVariants.Allows(owners[k].Toggle.Key));

	internal static bool HostOnly => false;
}

/// <summary>
/// Static handles persist between calls. Tick is expected to run each frame with the current
/// enabled flag.
/// </summary>
internal static class ChaosSoundLimiter {
	private static Bus bus;
	private static ChannelGroup group;
	private static DSP limiter;
	private static double nextAttempt;

	internal static void Tick(bool enabled) {
		if (!enabled) {
			// Disabling tears down only if a bus was locked.
			if (bus.hasHandle()) Release();
			return;
		}
		// Does nothing while a limiter exists and the bus is still valid.
		if (limiter.hasHandle() && bus.isValid()) return;
		if (!RuntimeManager.IsInitialized || Time.unscaledTimeAsDouble < nextAttempt) return;

		// The next try is set before attempting, so a failed attempt waits one second of unscaled
		// time before retrying.
		nextAttempt = Time.unscaledTimeAsDouble + 1;
		// Clears any partial state left by an earlier attempt.
		Release();
		// Locking the bus's channel group keeps it in existence. If the lock fails, the bus is not
		// stored, so Release will not unlock it.
		if (RuntimeManager.StudioSystem.getBus("bus:/SFX", out var sfx) != RESULT.OK
			|| sfx.lockChannelGroup() != RESULT.OK) return;
		bus = sfx;
		// Flushing processes the lock before the channel group is requested.
		RuntimeManager.StudioSystem.flushCommands();
		// Creates the limiter, sets two of its parameters by index, and inserts it at the head of
		// the group's DSP chain. Any failing step falls through to Release.
		if (bus.getChannelGroup(out group) == RESULT.OK
			&& RuntimeManager.CoreSystem.createDSPByType(DSP_TYPE.LIMITER, out limiter) == RESULT.OK
			&& limiter.setParameterFloat(1, -6f) == RESULT.OK
			&& limiter.setParameterFloat(2, 0f) == RESULT.OK
			&& group.addDSP(CHANNELCONTROL_DSP_INDEX.HEAD, limiter) == RESULT.OK) return;
		Release();
	}

	/// <summary>
	/// The DSP is removed from the group before being released, and the bus is only unlocked while
	/// valid. Clearing the handles makes hasHandle false, so the next Tick starts fresh.
	/// </summary>
	internal static void Release() {
		if (limiter.hasHandle()) {
			if (group.hasHandle()) group.removeDSP(limiter);
			limiter.release();
		}
		if (bus.isValid()) bus.unlockChannelGroup();
		limiter.clearHandle();
		group.clearHandle();
		bus.clearHandle();
	}
}
