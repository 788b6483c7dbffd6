using System;
using Mirror;
using UnityEngine;
using HarmonyLib;

// A driverless, blinded cart. It swerves at random and drives by setting its rigidbody velocity. It honks
// as it goes, backs away when its progress stalls and rights itself when tipped. In hunt mode it chases
// the nearest target instead.
[DefaultExecutionOrder(1100)]
internal sealed class BlindedCart : MonoBehaviour {
	static readonly Action<GolfCartInfo> Sound = AccessTools.MethodDelegate<Action<GolfCartInfo>>(AccessTools.Method(typeof(GolfCartInfo), "PlayHonkInternal"));
	static readonly Action<GolfCartInfo, NetworkConnectionToClient> RemoteSound = AccessTools.MethodDelegate<Action<GolfCartInfo, NetworkConnectionToClient>>(AccessTools.Method(typeof(GolfCartInfo), "RpcPlayHonk"));

	GolfCartInfo cart;
	uint guidedCartId;
	Vector3 samplePosition;
	float sampleAt, reverseUntil;
	bool recoveringFromReverse;
	float flashDuration;
	float nextClone;
	CartPlayerHits playerHits;
	float expires, nextHonk, nextSwerve, nextSnapshot;
	float turn;
	bool eventCart;
	bool hunting;
	double nextTargetCheck;
	PlayerInfo chaseTarget;
	static readonly Action<GolfCartMovement, float> Steer = AccessTools.MethodDelegate<Action<GolfCartMovement, float>>(AccessTools.Method(typeof(GolfCartMovement), "ApplySteering"));
	static readonly Action<GolfCartMovement, float> Motor = AccessTools.MethodDelegate<Action<GolfCartMovement, float>>(AccessTools.Method(typeof(GolfCartMovement), "SetAllWheelMotorTorque"));
	static readonly Action<GolfCartMovement, float> Brake = AccessTools.MethodDelegate<Action<GolfCartMovement, float>>(AccessTools.Method(typeof(GolfCartMovement), "SetAllWheelBrakeTorque"));
	static readonly AccessTools.FieldRef<GolfCartMovement, GolfCartMovementSettings> MovementSettings = AccessTools.FieldRefAccess<GolfCartMovement, GolfCartMovementSettings>("settings");
	internal static bool EffectEnabled { get { return ChaosRules.Configured(ChaosKey.Camera) && ChaosRules.Value(ChaosKey.FlashCarts) > 0f; } }
	bool CanDrive { get {
		// Normal chaos may blind any cart. A trigger-created event cart, by contrast, is owned by its
		// event scene and only moves while that exact event is playable.
		if (!eventCart)
			return EffectEnabled;
		return FenviTec.ModActive && (ChaosEvents.Practice || ChaosEvents.InPlay && MatchSetupRules.GetValueAsBool(MatchSetupRules.Rule.StartWithCarts));
	} }
	internal bool IsDriving { get {
		return enabled && (hunting || Time.time < expires && CanDrive
			&& (!ChaosRules.HostOnly || cart == null || !cart.TryGetDriver(out _)));
	} }

	// Needing a Ride overrides blindness and never expires; the caller removes this when the hunt ends.
	internal void StartHunt(GolfCartInfo owner) {
		cart = owner;
		hunting = true;
		chaseTarget = null;
		nextTargetCheck = 0;
		ResetMotion(owner);
		playerHits?.Reset();
		enabled = true;
	}

	internal void StopHunt() {
		hunting = false;
		chaseTarget = null;
		// The blind resumes only if its time remains and blinding is still allowed.
		if (Time.time >= expires || !CanDrive)
			enabled = false;
		else {
			ResetMotion(cart);
			playerHits?.Reset();
		}
	}

	/// <summary>
	/// The first progress sample is 0.65 s away, so a cart starting from rest is not judged stuck
	/// at once.
	/// </summary>
	void ResetMotion(GolfCartInfo owner) {
		samplePosition = owner.transform.position;
		sampleAt = Time.time + 0.65f;
		reverseUntil = 0;
		recoveringFromReverse = false;
		tippedSince = -1;
		turn = 0;
		nextSwerve = 0;
	}

	/// <summary>
	/// Only a fresh blind (no cart, disabled or expired) resets motion, player hits and the clone
	/// timer; a refresh keeps them. Example: duration 2 and CartBlindTime 1.5 blind for 3 s.
	/// </summary>
	internal void Blind(GolfCartInfo target, float duration, bool fromEvent = false) {
		eventCart = fromEvent;
		if (cart == null || !enabled || Time.time >= expires) {
			// Preserve hunt state on refreshes and spread updates.
			if (!hunting)
				ResetMotion(target);
			playerHits = new CartPlayerHits(target);
			// A fresh blind may split on its first step.
			nextClone = Time.time;
		}
		cart = target;
		flashDuration = duration;
		expires = Time.time + duration * ChaosRules.Value(ChaosKey.CartBlindTime);
		enabled = true;
	}

	void FixedUpdate() {
		if (hunting && cart != null && NetworkServer.active)
			NeedARide.CheckTag(cart);
		// Only the server drives the cart; clients follow the networked rigidbody.
		if (!NetworkServer.active || cart == null || cart.AsEntity.IsDestroyed || (!hunting && (Time.time >= expires || !CanDrive))) {
			enabled = false;
			return;
		}
		var body = cart.AsEntity.Rigidbody;
		if (hunting) {
			// Handle a water return before any other driving; keep chasing once clear again.
			if (NeedARide.HandleWaterReturn(cart, this)) {
				VehicleGuidance.Stop(guidedCartId);
				return;
			}
			var now = Expansion.Now;
			// The nearest target is re-picked at most once per second; between picks an invalid
			// target is still dropped.
			if (now >= nextTargetCheck) {
				chaseTarget = NeedARide.Nearest(cart, cart.transform.position, chaseTarget);
				nextTargetCheck = now + 1;
			}
			if (!NeedARide.Targetable(chaseTarget, cart))
				chaseTarget = null;
		} else {
			FlashActions();
			if (ChaosRules.HostOnly && cart.TryGetDriver(out _)) {
				VehicleGuidance.Stop(guidedCartId);
				return;
			}
		}
		if (body == null || body.isKinematic || cart.AsEntity.AsHittable.FrozenState == FrozenState.Frozen) {
			VehicleGuidance.Stop(guidedCartId);
			return;
		}
		Drive(body, Time.time);
	}

	void FlashActions() {
		if (Time.time >= nextHonk) {
			nextHonk = Time.time + UnityEngine.Random.Range(0.25f, 1.35f);
			Sound(cart);
			// Play the honk locally and send it to every other ready observer, skipping the host's own connection.
			foreach (var connection in cart.netIdentity.observers.Values)
				if (connection.isReady && connection != NetworkServer.localConnection)
					RemoteSound(cart, connection);
		}
		bool direct = ChaosRules.Value(ChaosKey.CloneOnPlayer) > 0;
		bool spread = ChaosRules.Value(ChaosKey.CloneOnCart) > 0;
		bool bystanders = ChaosRules.Value(ChaosKey.SpreadCart) > 0;
		bool contact = ChaosRules.Value(ChaosKey.CartContactBlast) > 0;
		if (direct || spread || bystanders || contact)
			playerHits.Step(this, direct, spread, bystanders, contact);
		else
			playerHits.Reset();
	}

	void OnCollisionEnter(Collision collision) { RecordContact(collision); }
	void OnCollisionStay(Collision collision) { RecordContact(collision); }

	void RecordContact(Collision collision) {
		if (!enabled || hunting || !NetworkServer.active || playerHits == null) return;
		playerHits.Contact(collision.collider);
	}

	internal void SpreadTo(GolfCartInfo other) {
		// Spreading is a burst, not a lasting loop: never extend carts that are still blinded.
		var existing = other.GetComponent<BlindedCart>();
		if (existing != null && existing.enabled && Time.time < existing.expires)
			return;
		if (existing == null)
			existing = other.gameObject.AddComponent<BlindedCart>();
		existing.Blind(other, flashDuration, eventCart);
		// A cart blinded by spreading cannot split until a full cooldown has passed.
		existing.nextClone = Time.time + ChaosRules.Value(ChaosKey.CloneCooldown);
	}

	internal void TrySplit() {
		if (Time.time < nextClone) return;
		nextClone = Time.time + ChaosRules.Value(ChaosKey.CloneCooldown);
		// The fork heads 60° to the left or right of the cart's heading, at random.
		var heading = Quaternion.AngleAxis(UnityEngine.Random.value < 0.5f ? -60f : 60f, Vector3.up) * cart.transform.forward;
		var fork = CartSpawn.Near(cart.transform.position, heading);
		if (fork != null) SpreadTo(fork);
	}

	void Drive(Rigidbody body, float now) {
		// Ignore wheel support here: a driverless cart may be mid-tip while its wheels still report
		// "grounded". Judge by the chassis.
		if (Vector3.Dot(body.rotation * Vector3.up, Vector3.up) < 0.4f
			&& body.linearVelocity.sqrMagnitude < 4
			&& Mathf.Abs(body.linearVelocity.y) < 1
			&& Physics.Raycast(body.worldCenterOfMass + Vector3.up * 0.25f, Vector3.down, 2.4f,
				GameManager.LayerSettings.PlayerGroundableMask, QueryTriggerInteraction.Ignore)) {
			if (tippedSince < 0)
				tippedSince = now;
			else if (now - tippedSince >= 1) {
				FenviTec.SetUpright(cart);
				reverseUntil = 0;
				recoveringFromReverse = false;
				samplePosition = body.position;
				// After righting, progress is not judged for 1.35 s.
				sampleAt = now + 1.35f;
				tippedSince = -1;
			}
		} else
			tippedSince = -1;
		// No grounded wheels means a lifted or airborne cart, never a normal driving state.
		if (cart.Movement.GetGroundedWheelCount() == 0) {
			VehicleGuidance.Stop(cart.netId);
			return;
		}
		// Once a reverse ends, resume progress sampling only after a settling delay.
		if (recoveringFromReverse && now >= reverseUntil) {
			recoveringFromReverse = false;
			samplePosition = body.position;
			sampleAt = now + 1.35f;
		}
		var direction = Vector3.ProjectOnPlane(body.rotation * Vector3.forward, Vector3.up).normalized;
		// A cart standing on its nose or tail has no horizontal forward to steer along.
		if (direction.sqrMagnitude < 0.01f) {
			VehicleGuidance.Stop(guidedCartId);
			return;
		}
		bool noTarget = hunting && chaseTarget == null;
		float relative = 0;
		if (hunting && !noTarget) {
			var toTarget = Vector3.ProjectOnPlane(chaseTarget.transform.position - body.position, Vector3.up);
			relative = Vector3.SignedAngle(direction, toTarget, Vector3.up);
		}
		// Losing its target is an immediate stop and idle state; a running reverse recovery is cancelled too.
		if (noTarget) {
			reverseUntil = 0;
			recoveringFromReverse = false;
			samplePosition = body.position;
			sampleAt = now + 0.65f;
		}
		// A cart roughly facing ahead that has neither moved nor kept its speed is stuck; a cart still
		// turning toward a wide bearing is not, and a reverse still in progress is excluded.
		if (!noTarget && !recoveringFromReverse && now >= sampleAt) {
			var travel = Vector3.ProjectOnPlane(body.position - samplePosition, Vector3.up);
			if (Mathf.Abs(relative) < 65f && travel.sqrMagnitude < 0.16f
				&& Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up).sqrMagnitude < 2.25f) {
				recoveringFromReverse = true;
				reverseUntil = now + UnityEngine.Random.Range(0.85f, 1.45f);
				turn = turn >= 0 ? -1 : 1;
				nextSwerve = reverseUntil + 0.45f;
			}
			samplePosition = body.position;
			sampleAt = Mathf.Max(now, reverseUntil) + 0.55f;
		}

		bool reversing = now < reverseUntil;

		// A seeking cart turns to close the bearing within its fixed rate, in either steering direction.
		// While reversing, the turn chosen at the start of the recovery is kept.
		float rate = reversing ? -85f : 95f, driveScale = 1;
		if (hunting) {
			var chaosHunt = CourseEffectNetwork.Tagged(cart);
			var limit = chaosHunt ? ChaosRules.Value(ChaosKey.DriverHuntTurn) : NeedARide.TurnSpeed;
			rate = reversing ? -limit : limit;
			if (noTarget) {
				turn = 0;
				driveScale = 0;
			} else if (!reversing) {
				// Turn is the share of this step's maximum rotation needed to close the bearing.
				// Example: bearing 1°, rate 100, step 0.02 s gives 1 / 2 = 0.5; any bearing of 2°
				// or more clamps to 1. Speed scale falls from 1 at 0° to 0.5 at 45° and 0 at 90°
				// or more.
				turn = Mathf.Clamp(relative / (rate * Time.fixedDeltaTime), -1, 1);
				driveScale = Mathf.Clamp01(1 - Mathf.Abs(relative) / 90f);
			}
		} else if (now >= nextSwerve) {
			// A swerve flips the previous steering sign, or picks one at random when straight, at
			// 0.65 to 1 of full lock.
			turn = (turn == 0 ? (UnityEngine.Random.value < 0.5f ? -1 : 1) : -Mathf.Sign(turn)) * UnityEngine.Random.Range(0.65f, 1);
			nextSwerve = now + UnityEngine.Random.Range(0.55f, 1.1f);
		}

		var movement = MovementSettings(cart.Movement);
		float speedScale;
		if (CourseEffectNetwork.Tagged(cart))
			speedScale = ChaosRules.Value(ChaosKey.DriverHuntSpeed);
		else
			speedScale = hunting ? NeedARide.Speed : ChaosRules.Value(ChaosKey.BlindCartSpeedCap);
		// The forward limit is the actual driving speed. Reversing is capped by the forward limit,
		// the scaled backward speed and 10.
		var forwardCap = movement.MaxForwardSpeed * speedScale;
		// Example: MaxForwardSpeed 20, MaxBackwardSpeed 8 and scale 0.5 give a forward cap of 10
		// and a reverse speed of -4.
		var speed = reversing
			? -Mathf.Min(Mathf.Min(10f, forwardCap), movement.MaxBackwardSpeed * speedScale)
			: forwardCap * driveScale;
		var acceleration = 26f * (CourseEffectNetwork.Tagged(cart) ? ChaosRules.Value(ChaosKey.DriverHuntAccel)
			: hunting ? NeedARide.Acceleration
			: ChaosRules.Value(ChaosKey.BlindCartAcceleration));
		var input = new VehicleGuidance.Input {
			Id = cart.netId, Turn = turn, Rate = rate, Speed = speed,
			Acceleration = acceleration, Cap = forwardCap
		};
		guidedCartId = cart.netId;
		ApplyDrive(cart, body, direction, input);
		VehicleGuidance.Publish(input);
		// Validation is requested at most every 0.15 s.
		if (now >= nextSnapshot && cart.AsEntity.PredictedRigidbody != null) {
			cart.AsEntity.PredictedRigidbody.ServerRequestValidation();
			nextSnapshot = Time.time + 0.15f;
		}
	}

	internal static void ApplyDrive(GolfCartInfo owner, Rigidbody body, Vector3 forward, VehicleGuidance.Input input) {
		// The body turns by Turn × Rate × step degrees, e.g. 1 × 95 × 0.02 = 1.9° per tick.
		var turnRotation = Quaternion.AngleAxis(input.Turn * input.Rate * Time.fixedDeltaTime, Vector3.up);
		body.WakeUp();
		// ApplySteering is what moves the front wheel colliders. MoveRotation only rotates the body, so the
		// wheels would lag the turn. Motor and brake torque stay zero; the velocity is set directly.
		Steer(owner.Movement, input.Turn);
		Motor(owner.Movement, 0);
		Brake(owner.Movement, 0);
		body.MoveRotation(turnRotation * body.rotation);
		var velocity = body.linearVelocity;
		// The planar velocity changes by at most Acceleration × step per tick and is clamped to
		// Cap, so reversing is capped too. The vertical part is kept, so gravity and bumps still
		// act.
		var planar = Vector3.MoveTowards(Vector3.ProjectOnPlane(velocity, Vector3.up),
			turnRotation * forward * input.Speed, input.Acceleration * Time.fixedDeltaTime);
		body.linearVelocity = Vector3.ClampMagnitude(planar, input.Cap) + Vector3.up * velocity.y;
	}

	void OnDisable() {
		// Release guidance and hand the wheels back to normal steering.
		if (guidedCartId != 0)
			VehicleGuidance.Stop(guidedCartId);
		if (cart != null && cart.Movement != null && !cart.AsEntity.IsDestroyed)
			Steer(cart.Movement, cart.Movement.SmoothedSteering);
	}

	/// <summary>
	/// -1 means not tipped.
	/// </summary>
	float tippedSince = -1;
}
