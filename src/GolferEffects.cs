/*
 * Applies chaos-event effects to golfers: timed forced dives and slips on the local player, bumper
 * knockback between players and carts, screen colour and lens effects, audio pitch warping,
 * reversed controls and hidden swing aids. Tick finishes slips, runs the timed triggers and
 * updates visuals, while Bump runs at most once per fixed-time step. Harmony patches hook
 * movement, contact modification, item use, input and UI methods, and most of them return early
 * unless ChaosEvents reports their event active. The fields slipping, slipBodyId and
 * slidingAfterKnock link the slip trigger, its knockout, and the damping and friction patches.
 * Reset restores the camera, audio and UI masks and clears that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

internal static class GolferEffects
{
	/// <summary>
	/// Bound once by name to non-public methods, so each later call is a direct delegate call
	/// rather than a reflection lookup.
	/// </summary>
	private static readonly Func<PlayerMovement, bool> Dive = AccessTools.MethodDelegate<Func<PlayerMovement, bool>>(AccessTools.Method(typeof(PlayerMovement), "TryDive"));

	private static readonly Func<PlayerMovement, DiveType, Vector3, bool> SlipDive = AccessTools.MethodDelegate<Func<PlayerMovement, DiveType, Vector3, bool>>(AccessTools.Method(typeof(PlayerMovement), "TryDiveInternal"));

	private static readonly Action<PlayerInventory> Drop = AccessTools.MethodDelegate<Action<PlayerInventory>>(AccessTools.Method(typeof(PlayerInventory), "DropItem"));

	/// <summary>
	/// Minimum seconds after a slip dive starts before FinishSlip may knock the player out.
	/// </summary>
	private const float SlipAnimationTime = 0.325f;

	private const float MinimumSlipSpeed = 0.25f;

	/// <summary>
	/// Next trigger times, measured on the Expansion.Now clock.
	/// </summary>
	private static double nextDive;

	private static double nextSlip;

	/// <summary>
	/// End time of the event run being scheduled. When ChaosEvents reports a different end, the
	/// event has started again and its schedule is reset.
	/// </summary>
	private static float diveEpoch;

	private static float slipEpoch;

	/// <summary>
	/// Player whose slip dive has started but has not yet become a knockout.
	/// </summary>
	private static PlayerInfo slipping;

	private static float slipStarted;

	/// <summary>
	/// Knocked-out movement that keeps low damping until slideUntil, so the body keeps sliding.
	/// </summary>
	private static PlayerMovement slidingAfterKnock;

	private static float slideUntil;

	/// <summary>
	/// Instance id of the sliding rigidbody, or 0 for none. It is read by the contact-modification
	/// patch, which may run outside the main thread, so access is volatile.
	/// </summary>
	private static volatile int slipBodyId;

	/// <summary>
	/// Player pairs that were touching at the previous bump step; current is rebuilt at each step.
	/// </summary>
	private static readonly HashSet<ulong> contacts = new HashSet<ulong>();

	private static readonly HashSet<ulong> current = new HashSet<ulong>();

	private static double nextBump;

	private static UnityEngine.Rendering.Volume volume;

	private static UnityEngine.Rendering.VolumeProfile profile;

	private static ColorAdjustments colors;

	private static LensDistortion lens;

	private static ChromaticAberration fringe;

	/// <summary>
	/// Camera data whose post-processing flag is forced on, with its earlier value saved in
	/// savedPost.
	/// </summary>
	private static UniversalAdditionalCameraData view;

	private static bool savedPost;

	private static FMOD.ChannelGroup audio;

	private static float savedPitch;

	/// <summary>
	/// True only while savedPitch holds the pitch read before warping began.
	/// </summary>
	private static bool audioActive;

	[HarmonyPatch(typeof(PlayerMovement), "UpdateRigidbodyDamping")]
	private static class SlipDamping
	{
		/// <summary>
		/// Caps linear damping at 0.7 for the slipping player, or for the knocked-out slider before
		/// slideUntil. Taking the minimum keeps any damping that is already lower.
		/// </summary>
		private static void Postfix(PlayerMovement __instance, Rigidbody ___rigidbody)
		{
			if ((slipping != null && __instance == slipping.Movement) || (__instance == slidingAfterKnock && Time.time < slideUntil && __instance.IsKnockedOut))
			{
				___rigidbody.linearDamping = Mathf.Min(___rigidbody.linearDamping, 0.7f);
			}
		}
	}

	[HarmonyPatch]
	private static class SlipGroundFriction
	{
		private static MethodBase TargetMethod()
		{
			// Targets the local function ApplyCollisionSettings declared inside
			// ModifyContactsInternal.
			return Expansion.LocalFunction(typeof(PhysicsManager), "ModifyContactsInternal", "ApplyCollisionSettings");
		}

		private static void Postfix(ModifiableContactPair __0)
		{
			// Reads the id once into a local so it cannot change partway through the loop.
			int bodyId = slipBodyId;
			if (bodyId == 0 || (__0.bodyInstanceID != bodyId && __0.otherBodyInstanceID != bodyId))
			{
				return;
			}
			for (int i = 0; i < __0.contactCount; i++)
			{
				// Contacts with |normal.y| of at least 0.6 face within about 53 degrees of up or
				// down, so floors get friction 0.04 while walls keep theirs.
				if (!(Mathf.Abs(__0.GetNormal(i).y) < 0.6f))
				{
					__0.SetStaticFriction(i, 0.04f);
					__0.SetDynamicFriction(i, 0.04f);
				}
			}
		}
	}

	internal static void Tick()
	{
		PlayerInfo localPlayerInfo = GameManager.LocalPlayerInfo;
		if (slipping != null)
		{
			// Runs first so a finished slip clears slipping before the check below decides whether
			// to release slipBodyId.
			FinishSlip(localPlayerInfo);
		}
		// The body id stays set while a slip is pending or during the one-second post-knockout
		// slide.
		if (slipping == null && (slidingAfterKnock == null || !slidingAfterKnock.IsKnockedOut || Time.time >= slideUntil))
		{
			slipBodyId = 0;
		}
		if (EventWorld.Playing(localPlayerInfo))
		{
			Periodic(localPlayerInfo, ChaosEvent.Dive, ref diveEpoch, ref nextDive);
			Periodic(localPlayerInfo, ChaosEvent.Slip, ref slipEpoch, ref nextSlip);
		}
		Visuals();
	}

	/// <summary>
	/// Schedules one timed event. A slip first tries 0.5 after the event starts and retries every
	/// 0.15 until one starts, then waits Expansion.Range(id, 2). Example: an event starting at 10
	/// checks at 10.5, then 10.65; if a slip starts at 10.65, the next try is 10.65 plus the range.
	/// A dive waits the range every time.
	/// </summary>
	private static void Periodic(PlayerInfo p, ChaosEvent id, ref float epoch, ref double next)
	{
		float end = ChaosEvents.End(id);
		if (end <= Expansion.Now)
		{
			// Clearing the epoch makes the next run of the event reschedule, even if it has the
			// same end.
			epoch = 0f;
			return;
		}
		if (epoch != end)
		{
			epoch = end;
			next = Expansion.Now + ((id == ChaosEvent.Slip) ? 0.5 : Expansion.Range(id, 2));
		}
		if (Expansion.Now < next)
		{
			return;
		}
		// The next time is set before the state checks, so a skipped turn waits a full interval
		// rather than retrying on the next call.
		next = Expansion.Now + ((id == ChaosEvent.Slip) ? 0.15 : Expansion.Range(id, 2));
		if (p.Movement.IsKnockedOutOrRecovering || p.Movement.IsRespawningOrDrowning || p.ActiveGolfCartSeat.golfCart != null)
		{
			return;
		}
		if (id == ChaosEvent.Dive)
		{
			Dive(p.Movement);
			return;
		}
		if (!p.Movement.IsGrounded || p.Movement.KnockoutImmunityStatus.hasImmunity)
		{
			return;
		}
		Rigidbody rigidbody = p.AsEntity.Rigidbody;
		PlayerGroundData groundData = p.Movement.GroundData;
		// Velocity of any rigidbody underfoot is subtracted, so riding a moving surface does not
		// count as moving.
		Vector3 groundVelocity = ((groundData.rigidbody != null) ? groundData.rigidbody.GetPointVelocity(rigidbody.position) : Vector3.zero);
		Vector3 planar = Vector3.ProjectOnPlane(rigidbody.linearVelocity - groundVelocity, Vector3.up);
		// A planar speed below 0.25 (0.0625 squared) does not slip; the player must already be
		// moving.
		if (!(planar.sqrMagnitude < 0.0625f))
		{
			// Keeps the direction but raises the speed to at least Expansion.Read(id, 4). A planar
			// speed of 2 with a setting of 6 becomes 6.
			Vector3 velocity = groundVelocity + planar.normalized * Mathf.Max(planar.magnitude, Expansion.Read(id, 4));
			// Only one slip at a time. The small upward term lifts the body into the sliding dive.
			if (!(slipping != null) && SlipDive(p.Movement, DiveType.Sliding, velocity + Vector3.up * 0.35f))
			{
				slipping = p;
				slipBodyId = rigidbody.GetInstanceID();
				slipStarted = Time.time;
				next = Expansion.Now + Expansion.Range(id, 2);
			}
		}
	}

	/// <summary>
	/// Cancels tracking if the player changed or can no longer slip. Otherwise it waits out the
	/// animation time and any airborne active dive, then squish-knocks the player out, lying along
	/// the slide.
	/// </summary>
	private static void FinishSlip(PlayerInfo p)
	{
		if (slipping != p || !EventWorld.Playing(p) || p.Movement.IsKnockedOutOrRecovering || p.Movement.IsRespawningOrDrowning || p.ActiveGolfCartSeat.golfCart != null)
		{
			slipping = null;
			return;
		}
		PlayerMovement movement = p.Movement;
		if (Time.time - slipStarted < SlipAnimationTime || (movement.DivingState == DivingState.Active && !movement.IsGrounded))
		{
			return;
		}
		Rigidbody rigidbody = p.AsEntity.Rigidbody;
		Vector3 linearVelocity = rigidbody.linearVelocity;
		Vector3 normal = movement.GroundData.normal;
		// A ground normal with y at or below 0.1 is too steep or missing, so world up is used
		// instead.
		if (normal.y <= 0.1f)
		{
			normal = Vector3.up;
		}
		Vector3 direction = Vector3.ProjectOnPlane(linearVelocity, normal);
		// Below a speed of 0.2 (0.04 squared) the velocity gives no usable direction, so the
		// body's facing is used.
		if (direction.sqrMagnitude < 0.04f)
		{
			direction = Vector3.ProjectOnPlane(rigidbody.rotation * Vector3.forward, normal);
		}
		// Cleared before the knockout attempt, so the slip ends whether or not the knockout
		// succeeds.
		slipping = null;
		if (movement.TryKnockOut(null, KnockoutType.Squish, immune: true, Vector3.zero, 0f, Vector3.zero, ElectromagnetShieldHitBlockType.None, ItemUseId.Invalid, false, ProjectileReflectionData.NotReflected, false, out var _, out var _))
		{
			if (direction.sqrMagnitude > 0.0001f)
			{
				Quaternion rotation = rigidbody.rotation;
				Vector3 worldCenterOfMass = rigidbody.worldCenterOfMass;
				// Forward points into the ground and up points along the slide, so the body lies
				// flat with its head leading.
				Quaternion target = Quaternion.LookRotation(-normal, direction);
				// Rotates the position offset by the same change in rotation, so the turn pivots
				// on the centre of mass instead of moving it.
				Vector3 offset = target * Quaternion.Inverse(rotation) * (rigidbody.position - worldCenterOfMass);
				rigidbody.rotation = target;
				rigidbody.position = worldCenterOfMass + offset;
				rigidbody.angularVelocity = Vector3.zero;
			}
			// Reapplies the velocity from before the knockout so the slide carries on.
			rigidbody.linearVelocity = linearVelocity;
			slidingAfterKnock = movement;
			slideUntil = Time.time + 1f;
		}
	}

	/// <summary>
	/// Each new overlap between golfers launches both apart once. A pair stays in current while it
	/// keeps touching and is not launched again until it separates. A pair that fails the speed
	/// check is not recorded, so it can still bounce later while the overlap continues.
	/// </summary>
	internal static void Bump()
	{
		if (!ChaosEvents.Active(ChaosEvent.Bumper))
		{
			contacts.Clear();
			return;
		}
		// OnCollision-style callers may call several times per physics step; only the first call
		// in a fixed step does work.
		if (Time.fixedTimeAsDouble == nextBump)
		{
			return;
		}
		nextBump = Time.fixedTimeAsDouble;
		PlayerInfo[] players = (from p in EventWorld.Players()
			where !p.Movement.IsRespawningOrDrowning && p.ActiveGolfCartSeat.golfCart == null
			select p).ToArray();
		current.Clear();
		for (int i = 0; i < players.Length; i++)
		{
			for (int j = i + 1; j < players.Length; j++)
			{
				PlayerInfo first = players[i];
				PlayerInfo second = players[j];
				CapsuleCollider firstCollider = first.Movement.HittableCollider;
				CapsuleCollider secondCollider = second.Movement.HittableCollider;
				Bounds bounds = firstCollider.bounds;
				// The 0.18 margin lets capsules count as touching just before their colliders
				// meet.
				bounds.Expand(0.18f);
				if (!bounds.Intersects(secondCollider.bounds))
				{
					continue;
				}
				// Order-independent key: the smaller netId goes in the high 32 bits. Ids 7 and 3
				// both give (3 << 32) | 7.
				ulong pair = ((ulong)Math.Min(first.netId, second.netId) << 32) | Math.Max(first.netId, second.netId);
				if (contacts.Contains(pair))
				{
					current.Add(pair);
				}
				else
				{
					// Divers and sliders are handled by the dive patches. The dot product is the
					// closing speed of first toward second on the horizontal; pairs closing slower
					// than Read(Bumper, 5) do not bounce.
					if (IsDivingOrSliding(first.Movement) || IsDivingOrSliding(second.Movement) || Vector3.Dot(first.Movement.Velocity - second.Movement.Velocity, Vector3.ProjectOnPlane(second.Movement.HittableCollider.bounds.center - first.Movement.HittableCollider.bounds.center, Vector3.up).normalized) < Expansion.Read(ChaosEvent.Bumper, 5))
					{
						continue;
					}
					current.Add(pair);
					Vector3 direction = Vector3.ProjectOnPlane(second.Movement.HittableCollider.bounds.center - first.Movement.HittableCollider.bounds.center, Vector3.up).normalized;
					Vector3 velocity = first.Movement.Velocity;
					Vector3 secondVelocity = second.Movement.Velocity;
					float closing = Vector3.Dot(velocity - secondVelocity, direction);
					// Closing speed times the Read(Bumper, 2) percentage, capped at Read(Bumper,
					// 6). A closing speed of 4 at 150 percent gives 6 before the cap.
					float strength = Mathf.Min((float)Expansion.Read(ChaosEvent.Bumper, 6), closing * (float)Expansion.Read(ChaosEvent.Bumper, 2) / 100f);
					// Each golfer is pushed away from the other with a 0.3 upward share. This
					// direction is not normalised, unlike in ImpactVelocity.
					CourseEffectNetwork.LaunchGolfer(first, velocity + EventPhysics.PlayerImpact((-direction + Vector3.up * 0.3f) * strength, first));
					CourseEffectNetwork.LaunchGolfer(second, secondVelocity + EventPhysics.PlayerImpact((direction + Vector3.up * 0.3f) * strength, second));
				}
			}
		}
		// Pairs not touching in this step are forgotten.
		contacts.Clear();
		contacts.UnionWith(current);
	}

	private static bool IsDivingOrSliding(PlayerMovement movement)
	{
		if (movement.DivingState != DivingState.Active)
		{
			return movement.DivingState == DivingState.Sliding;
		}
		return true;
	}

	/// <summary>
	/// Normalised direction with a 0.3 upward tilt, scaled by closing speed times the percentage at
	/// the given Bumper setting index and capped at Read(Bumper, 6). DiveHit and CartCollision both
	/// use it.
	/// </summary>
	private static Vector3 ImpactVelocity(Vector3 direction, float closing, int setting)
	{
		return (direction + Vector3.up * 0.3f).normalized * Mathf.Min((float)Expansion.Read(ChaosEvent.Bumper, 6), closing * (float)Expansion.Read(ChaosEvent.Bumper, setting) / 100f);
	}

	private static void Visuals()
	{
		NightLighting.Tick();
		// Blur and night lighting update on every call. The volume below exists only while Fever
		// or Night is active.
		CourseBlur.SetStrength(ChaosEvents.Active(ChaosEvent.Blur) ? ((int)ChaosEvents.Read(Expansion.BlurPercent)) : 0);
		bool fever = ChaosEvents.Active(ChaosEvent.Fever);
		bool night = ChaosEvents.Active(ChaosEvent.Night);
		if (!fever && !night)
		{
			ClearVisuals();
			return;
		}
		Camera camera = GameManager.Camera;
		// When the camera changes, the old camera's post-processing flag is restored before the
		// new one is captured and forced on.
		if (camera != null && ((view == null) || view.gameObject != camera.gameObject))
		{
			RestoreCamera();
			if (camera.TryGetComponent<UniversalAdditionalCameraData>(out view))
			{
				savedPost = view.renderPostProcessing;
				view.renderPostProcessing = true;
			}
		}
		if (volume == null)
		{
			GameObject host = new GameObject("Chaos course lighting");
			volume = host.AddComponent<UnityEngine.Rendering.Volume>();
			volume.isGlobal = true;
			// A global volume with very high priority, so its overrides win over other volumes.
			volume.priority = 10000f;
			// Copies the layer of another global volume, if one exists.
			UnityEngine.Rendering.Volume existing = UnityEngine.Object.FindObjectsByType<UnityEngine.Rendering.Volume>(FindObjectsSortMode.None).FirstOrDefault((UnityEngine.Rendering.Volume v) => v != GolferEffects.volume && v.isGlobal);
			if (existing != null)
			{
				host.layer = existing.gameObject.layer;
			}
			profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
			volume.sharedProfile = profile;
			colors = profile.Add<ColorAdjustments>();
			lens = profile.Add<LensDistortion>();
			fringe = profile.Add<ChromaticAberration>();
		}
		// The sine has a period of about 3.9 seconds. Hue swings by plus or minus 140 times
		// strength; a Fever setting of 50 gives plus or minus 70.
		float wave = Mathf.Sin(Time.time * 1.6f);
		float strength = (fever ? ((float)Expansion.Read(ChaosEvent.Fever, 2) / 100f) : 0f);
		colors.hueShift.Override(wave * 140f * strength);
		// Override turns the override on, so this line turns it back off when its event is
		// inactive.
		colors.hueShift.overrideState = fever;
		colors.postExposure.Override(night ? (0f - NightLighting.ExposureLoss) : 0f);
		colors.postExposure.overrideState = night;
		lens.active = (fringe.active = fever);
		lens.intensity.Override(wave * 0.65f * strength);
		fringe.intensity.Override(strength);
	}

	/// <summary>
	/// Pitch is savedPitch times warpSpeed times a Fever wobble of 0.25 percent per setting unit. A
	/// wobble of 20 swings pitch by plus or minus 5 percent. With no warp and no wobble the saved
	/// pitch is restored.
	/// </summary>
	internal static void UpdateAudio(float warpSpeed)
	{
		int wobble = (ChaosEvents.Active(ChaosEvent.Fever) ? Expansion.Read(ChaosEvent.Fever, 3) : 0);
		if (warpSpeed == 1f && wobble == 0)
		{
			RestoreAudio();
			return;
		}
		if (!audioActive)
		{
			// If FMOD fails to return the group or its pitch, nothing changes and the next call
			// tries again.
			if (FMODUnity.RuntimeManager.CoreSystem.getMasterChannelGroup(out audio) != FMOD.RESULT.OK || audio.getPitch(out savedPitch) != FMOD.RESULT.OK)
			{
				return;
			}
			audioActive = true;
		}
		float modulation = 1f + Mathf.Sin(Time.time * 1.6f) * 0.0025f * (float)wobble;
		// On failure the saved state is dropped, so the next call reacquires the group and pitch.
		if (audio.setPitch(savedPitch * warpSpeed * modulation) != 0)
		{
			audioActive = false;
		}
	}

	internal static void RestoreAudio()
	{
		if (audioActive)
		{
			audio.setPitch(savedPitch);
			audioActive = false;
		}
	}

	private static void RestoreCamera()
	{
		if (view != null)
		{
			view.renderPostProcessing = savedPost;
		}
		view = null;
	}

	private static void ClearVisuals()
	{
		RestoreCamera();
		// Destroys the host object, then each component the profile holds, then the profile
		// itself.
		if (volume != null)
		{
			UnityEngine.Object.Destroy(volume.gameObject);
		}
		if (profile != null)
		{
			VolumeComponent[] components = profile.components.ToArray();
			foreach (VolumeComponent volumeComponent in components)
			{
				UnityEngine.Object.Destroy(volumeComponent);
			}
			UnityEngine.Object.Destroy(profile);
		}
		profile = null;
		volume = null;
	}

	/// <summary>
	/// Undoes every effect this class applies and clears slip and bump state. The epochs reset so
	/// the next event run reschedules.
	/// </summary>
	internal static void Reset()
	{
		CourseBlur.SetStrength(0);
		RestoreAudio();
		NightLighting.Clear();
		BlindBar.Clear();
		ClearVisuals();
		contacts.Clear();
		slipping = null;
		slidingAfterKnock = null;
		slipBodyId = 0;
		diveEpoch = (slipEpoch = 0f);
	}

	[HarmonyPatch(typeof(PlayerMovement), "OnCollisionEnter")]
	private static class SlidingDive
	{
		/// <summary>
		/// For the local player's sliding dive while Bumper is active, a hit with the dive collider
		/// on another playing golfer not in a cart becomes a dive hit. Adding to diveHitHittables
		/// limits this to the first contact with a given hittable while it is in that set.
		/// </summary>
		private static void Postfix(PlayerMovement __instance, Collision __0, HashSet<Hittable> ___diveHitHittables)
		{
			if (!__instance.isLocalPlayer || __instance.DivingState != DivingState.Sliding || __0.rigidbody == null || __0.contactCount == 0 || !ChaosEvents.Active(ChaosEvent.Bumper))
			{
				return;
			}
			ContactPoint contact = __0.GetContact(0);
			if (!(contact.thisCollider != __instance.DivingCollider))
			{
				PlayerInfo target = __0.rigidbody.GetComponentInParent<PlayerInfo>();
				if (EventWorld.Playing(target) && !(target.ActiveGolfCartSeat.golfCart != null))
				{
					float closing = Vector3.Dot(__0.relativeVelocity, contact.normal);
					if (!(closing < Expansion.Read(ChaosEvent.Bumper, 5)))
					{
						Hittable hittable = target.AsEntity.AsHittable;
						if (___diveHitHittables.Add(hittable))
						{
							hittable.HitWithDive(-contact.normal * closing, __instance);
						}
					}
				}
			}
		}
	}

	[HarmonyPatch(typeof(Hittable), "HitWithDiveInternal")]
	private static class DiveHit
	{
		/// <summary>
		/// For players under Bumper, replaces the game's reduced dive knockback with ImpactVelocity
		/// at setting 3 when the relative speed reaches Read(Bumper, 5). Otherwise the game's value
		/// passes through.
		/// </summary>
		private static Vector3 Impact(Vector3 native, Hittable target, Vector3 relativeVelocity)
		{
			if (!target.AsEntity.IsPlayer || !ChaosEvents.Active(ChaosEvent.Bumper))
			{
				return native;
			}
			float speed = relativeVelocity.magnitude;
			if (speed < Expansion.Read(ChaosEvent.Bumper, 5))
			{
				return native;
			}
			return EventPhysics.PlayerImpact(ImpactVelocity(relativeVelocity / speed, speed, 3), target.AsEntity.PlayerInfo);
		}

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
		{
			MethodInfo reduce = AccessTools.Method(typeof(Hittable), "ApplyDefaultKnockbackReduction");
			foreach (CodeInstruction instruction in code)
			{
				// After each ApplyDefaultKnockbackReduction call, its result stays on the stack.
				// The instance and the method's first argument are pushed, and Impact replaces the
				// result.
				yield return instruction;
				if (instruction.Calls(reduce))
				{
					yield return new CodeInstruction(OpCodes.Ldarg_0);
					yield return new CodeInstruction(OpCodes.Ldarg_1);
					yield return CodeInstruction.Call(typeof(DiveHit), "Impact");
				}
			}
		}
	}

	[HarmonyPatch(typeof(Hittable), "OnCollisionEnter")]
	private static class CartCollision
	{
		private static readonly HashSet<ulong> pushed = new HashSet<ulong>();

		private static double step;

		/// <summary>
		/// When a golf cart hits another cart, or a diving or sliding golfer who is not in a cart,
		/// it pushes the cart, and any other cart, apart. Pushing happens once per pair per fixed
		/// step, because both carts receive the collision.
		/// </summary>
		private static void Postfix(Hittable __instance, Collision __0)
		{
			Entity cart = __instance.AsEntity;
			if (!cart.IsGolfCart || __0.rigidbody == null || __0.contactCount == 0 || !ChaosEvents.Active(ChaosEvent.Bumper))
			{
				return;
			}
			Entity other = __0.rigidbody.GetComponentInParent<Entity>();
			if (other == null || other == cart)
			{
				return;
			}
			bool divingPlayer = other.IsPlayer && GolferEffects.IsDivingOrSliding(other.PlayerInfo.Movement) && other.PlayerInfo.ActiveGolfCartSeat.golfCart == null;
			if (!other.IsGolfCart && !divingPlayer)
			{
				return;
			}
			Vector3 normal = __0.GetContact(0).normal;
			float closing = Vector3.Dot(__0.relativeVelocity, normal);
			if (!(closing < Expansion.Read(ChaosEvent.Bumper, 5)))
			{
				if (step != Time.fixedTimeAsDouble)
				{
					step = Time.fixedTimeAsDouble;
					pushed.Clear();
				}
				uint netId = __instance.netId;
				uint otherNetId = other.AsHittable.netId;
				ulong pair = ((ulong)Math.Min(netId, otherNetId) << 32) | Math.Max(netId, otherNetId);
				if (pushed.Add(pair))
				{
					// The cart is pushed with setting 3 when hit by a diver, otherwise setting 4.
					// The other cart is pushed the opposite way.
					Push(cart, GolferEffects.ImpactVelocity(normal, closing, divingPlayer ? 3 : 4));
					if (other.IsGolfCart)
					{
						Push(other, GolferEffects.ImpactVelocity(-normal, closing, 4));
					}
				}
			}
		}

		private static void Push(Entity target, Vector3 velocity)
		{
			// Applied as an instant velocity change, and only to bodies this client simulates that
			// are not kinematic.
			if (target.IsSimulatingRigidbody() && !target.Rigidbody.isKinematic)
			{
				target.Rigidbody.AddForce(velocity, ForceMode.VelocityChange);
			}
		}
	}

	[HarmonyPatch(typeof(Hittable), "ApplyVehicleHitKnockbackReduction")]
	internal static class CartHit
	{
		private static void Postfix(Hittable __instance, ref Vector3 __result)
		{
			if (ChaosEvents.Active(ChaosEvent.Bumper) && __instance.GetComponent<PlayerInfo>() != null)
			{
				// Scales vehicle knockback on golfers by the Read(Bumper, 4) percentage and clamps
				// it to Read(Bumper, 6). For example, 200 percent of 5 is 10, which is then
				// capped.
				__result = Vector3.ClampMagnitude(__result * ((float)Expansion.Read(ChaosEvent.Bumper, 4) / 100f), Expansion.Read(ChaosEvent.Bumper, 6));
			}
		}
	}

	[HarmonyPatch(typeof(PlayerInventory), "TryUseItem")]
	internal static class Use
	{
		private static bool Slip(PlayerInventory inv)
		{
			// Random.Range(0, 100) yields 0 to 99, so a setting of 30 slips on 30 of 100 uses. On
			// a slip, the held item is dropped.
			if (!inv.isLocalPlayer || !ChaosEvents.Active(ChaosEvent.Slippery) || UnityEngine.Random.Range(0, 100) >= Expansion.Read(ChaosEvent.Slippery, 2))
			{
				return false;
			}
			Drop(inv);
			return true;
		}

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator il)
		{
			List<CodeInstruction> list = instructions.ToList();
			MethodInfo setter = AccessTools.PropertySetter(typeof(PlayerInventory), "ItemUseTimestamp");
			// Two instructions before the ItemUseTimestamp setter call should be the ldarg.0 that
			// starts that statement. Any other shape throws, so patching fails rather than
			// inserting the hook in the wrong place.
			int index = list.FindIndex((CodeInstruction x) => x.Calls(setter)) - 2;
			if (index < 0 || list[index].opcode != OpCodes.Ldarg_0)
			{
				throw new InvalidOperationException("Item use validation hook changed");
			}
			Label label = il.DefineLabel();
			// Moves the statement's labels onto the new first instruction, so jumps into the
			// statement run the check too. The original statement becomes the branch target when
			// Slip returns false.
			CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(list[index]);
			list[index].labels.Add(label);
			// Inserts the equivalent of "if (Slip(this)) return true;" ahead of the timestamp
			// assignment.
			list.InsertRange(index, new CodeInstruction[5]
			{
				load,
				CodeInstruction.Call(typeof(Use), "Slip"),
				new CodeInstruction(OpCodes.Brfalse, label),
				new CodeInstruction(OpCodes.Ldc_I4_1),
				new CodeInstruction(OpCodes.Ret)
			});
			return list;
		}
	}

	[HarmonyPatch]
	internal static class Inputs
	{
		private static IEnumerable<MethodBase> TargetMethods()
		{
			yield return Expansion.LocalFunction(typeof(PlayerInput), "Update", "UpdateMovementInput");
			yield return Expansion.LocalFunction(typeof(PlayerInput), "Update", "UpdateCameraInput");
		}

		private static Vector2 Move(Vector2 v)
		{
			if (!Flip(2))
			{
				return v;
			}
			return -v;
		}

		private static Vector2 Look(Vector2 v)
		{
			if (!Flip(1))
			{
				return v;
			}
			return -v;
		}

		/// <summary>
		/// Reads the Reverse setting as bit flags: 1 flips camera input, 2 flips movement. A value
		/// of 3 flips both.
		/// </summary>
		internal static bool Flip(int mask)
		{
			if (ChaosEvents.Active(ChaosEvent.Reverse))
			{
				return ((int)ChaosEvents.Read(Expansion.Reverse) & mask) != 0;
			}
			return false;
		}

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
		{
			foreach (CodeInstruction instruction in code)
			{
				yield return instruction;
				// Each Vector2 ReadValue result is passed through Look in the camera function and
				// through Move in the movement function.
				if (instruction.operand is MethodInfo methodInfo && methodInfo.Name == "ReadValue" && methodInfo.ReturnType == typeof(Vector2))
				{
					yield return CodeInstruction.Call(typeof(Inputs), __originalMethod.Name.Contains("Camera") ? "Look" : "Move");
				}
			}
		}
	}

	[HarmonyPatch]
	private static class CartInputs
	{
		private static MethodBase TargetMethod()
		{
			return Expansion.LocalFunction(typeof(PlayerInput), "Update", "UpdateGolfCartMovementInput");
		}

		/// <summary>
		/// Takes the actions by ref to match the address already on the stack for the replaced
		/// property call. It swaps accelerate and brake when movement is reversed.
		/// </summary>
		private static UnityEngine.InputSystem.InputAction Accelerate(ref GameControls.GolfCartDriverActions actions)
		{
			if (!GolferEffects.Inputs.Flip(2))
			{
				return actions.Accelerate;
			}
			return actions.Brake;
		}

		private static UnityEngine.InputSystem.InputAction Brake(ref GameControls.GolfCartDriverActions actions)
		{
			if (!GolferEffects.Inputs.Flip(2))
			{
				return actions.Brake;
			}
			return actions.Accelerate;
		}

		private static float Steer(float value)
		{
			if (!GolferEffects.Inputs.Flip(2))
			{
				return value;
			}
			return -value;
		}

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
		{
			MethodInfo accelerate = AccessTools.PropertyGetter(typeof(GameControls.GolfCartDriverActions), "Accelerate");
			MethodInfo brake = AccessTools.PropertyGetter(typeof(GameControls.GolfCartDriverActions), "Brake");
			MethodInfo setSteering = AccessTools.Method(typeof(GolfCartMovement), "SetSteering");
			foreach (CodeInstruction instruction in code)
			{
				if (instruction.Calls(accelerate) || instruction.Calls(brake))
				{
					// Turns the property getter call into a static call to the swapping helper
					// with the same stack shape.
					instruction.operand = AccessTools.Method(typeof(CartInputs), instruction.Calls(accelerate) ? "Accelerate" : "Brake");
					instruction.opcode = OpCodes.Call;
				}
				else if (instruction.Calls(setSteering))
				{
					// Negates the steering value on the stack just before SetSteering. Labels move
					// to this call so branches still pass through it.
					yield return CodeInstruction.Call(typeof(CartInputs), "Steer").MoveLabelsFrom(instruction);
				}
				yield return instruction;
			}
		}
	}

	[HarmonyPatch(typeof(SwingTrajectoryPreview), "SetData")]
	private static class BlindTrajectory
	{
		private static bool Prefix()
		{
			// A Blind setting of 2 clears the trajectory preview and skips SetData.
			if (!ChaosEvents.Active(ChaosEvent.Blind) || ChaosEvents.Read(Expansion.Blind) != 2f)
			{
				return true;
			}
			SwingTrajectoryPreview.ClearData();
			return false;
		}
	}

	[HarmonyPatch(typeof(SwingPowerBarUi), "Update")]
	internal static class BlindBar
	{
		/// <summary>
		/// Maps each masked object to its CanvasGroup, its original alpha, and whether the group
		/// was added here.
		/// </summary>
		private static readonly Dictionary<GameObject, (CanvasGroup, float, bool)> masks = new Dictionary<GameObject, (CanvasGroup, float, bool)>();

		private static void Postfix(SwingPowerBarUi __instance, Image ___powerFill, Image ___overchargeFill, RectTransform ___powerLevel, TextMeshProUGUI ___powerLabel)
		{
			bool blind = ChaosEvents.Active(ChaosEvent.Blind);
			// Blind hides the fill, overcharge, level and label. A setting of 2 also hides the
			// whole bar.
			bool hide = blind && ChaosEvents.Read(Expansion.Blind) == 2f;
			Mask(__instance.gameObject, hide);
			Mask(___powerFill.gameObject, blind);
			Mask(___overchargeFill.gameObject, blind);
			Mask(___powerLevel.gameObject, blind);
			Mask(___powerLabel.gameObject, blind);
		}

		/// <summary>
		/// The first hide records the group and its alpha. An un-hide restores and forgets it. An
		/// untracked object that is not hidden is left alone.
		/// </summary>
		private static void Mask(GameObject go, bool hide)
		{
			if (!masks.TryGetValue(go, out var value))
			{
				if (!hide)
				{
					return;
				}
				CanvasGroup canvasGroup = go.GetComponent<CanvasGroup>();
				bool added = canvasGroup == null;
				if (added)
				{
					canvasGroup = go.AddComponent<CanvasGroup>();
				}
				value = (canvasGroup, canvasGroup.alpha, added);
				masks[go] = value;
			}
			if (hide)
			{
				value.Item1.alpha = 0f;
				return;
			}
			Restore(value);
			masks.Remove(go);
		}

		private static void Restore((CanvasGroup, float, bool) mask)
		{
			// Skips groups that have already been destroyed. A group added here is removed instead
			// of being left behind.
			if (!(mask.Item1 == null))
			{
				mask.Item1.alpha = mask.Item2;
				if (mask.Item3)
				{
					UnityEngine.Object.Destroy(mask.Item1);
				}
			}
		}

		/// <summary>
		/// Restores every masked object and empties the map.
		/// </summary>
		internal static void Clear()
		{
			foreach (var value in masks.Values)
			{
				Restore(value);
			}
			masks.Clear();
		}
	}
}
