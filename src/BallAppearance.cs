using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Swaps a golf ball's look for a chaos-event stand-in: a plain white copy when
/// anonymous, or a cube or egg shape whose own collider takes over the ball's contacts.
/// </summary>
internal static class BallAppearance
{
	private static Mesh egg;
	private static Material white;
	private static readonly Dictionary<GolfBall, Skin> skins = new();
	private static readonly AccessTools.FieldRef<GolfBall, List<MeshRenderer>> Meshes =
		AccessTools.FieldRefAccess<GolfBall, List<MeshRenderer>>("meshRenderers");
	private static readonly AccessTools.FieldRef<GolfBall, HashSet<Collider>> Ignored =
		AccessTools.FieldRefAccess<GolfBall, HashSet<Collider>>("temporarilyIgnoredColliders");
	private static readonly List<Collider> expired = new();
	private static readonly Action<GolfBall>[] Refresh = new[]
	{
		"UpdateNameTagEnabled", "UpdateTeamColorIndicator", "UpdateWorldspaceIconEnabled",
	}.Select(name => AccessTools.MethodDelegate<Action<GolfBall>>(
		AccessTools.Method(typeof(GolfBall), name))).ToArray();

	private sealed class Skin
	{
		internal int Shape;
		internal bool Anonymous, WasTrigger;
		internal MeshRenderer[] Originals;
		internal bool[] WasHidden;
		internal MeshRenderer Replacement;
		internal Collider PhysicsShape;
		internal GameObject Model;
		internal readonly HashSet<Collider> Ignored = new();
		internal double LastBounce = double.NegativeInfinity;
	}

	/// <summary>
	/// The collider the ball makes contact with: the shaped stand-in's solid collider
	/// when there is one, otherwise the ball's own collider.
	/// </summary>
	internal static Collider ContactShape(GolfBall ball)
		=> skins.TryGetValue(ball, out var skin) && skin.PhysicsShape != null
			? skin.PhysicsShape : ball.Collider;

	/// <summary>
	/// The ball's horizontal radius: the larger horizontal half-extent of the stand-in's
	/// solid collider when there is one, otherwise the radius of the ball's own collider.
	/// </summary>
	internal static float HorizontalRadius(GolfBall ball)
	{
		if (skins.TryGetValue(ball, out var skin) && skin.PhysicsShape != null)
		{
			// Bounds are world-space and axis-aligned, so a turning cube's radius varies: side 0.2
			// gives 0.1 square-on, about 0.14 at 45° about the vertical.
			var extents = skin.PhysicsShape.bounds.extents;
			return Mathf.Max(extents.x, extents.z);
		}
		return PersonalEquipment.WorldRadius(ball.Collider);
	}

	internal static void Update(GolfBall ball)
	{
		var anonymous = ChaosEvents.Active(ChaosEvent.Communist);
		var shape = ChaosEvents.Active(ChaosEvent.Shape)
			? (int)ChaosEvents.Read(Expansion.Shape) : 0;
		if (skins.TryGetValue(ball, out var skin))
		{
			if (skin.Shape == skin.Shape && skin.Shape == shape && skin.Anonymous == anonymous)
			{
				// The originals are hidden through forceRenderingOff, so their enabled flags still
				// show whether the ball should be drawn.
				skin.Replacement.enabled = !ball.IsHidden
					&& skin.Originals.Any(r => r != null && r.enabled);
				// without the anonymous look, keep the stand-in's material in step with the ball's
				if (!anonymous && skin.Originals[0] != null && skin.Replacement.sharedMaterial
						!= skin.Originals[0].sharedMaterial)
					skin.Replacement.sharedMaterial = skin.Originals[0].sharedMaterial;
				if (skin.PhysicsShape != null)
					SyncCollider(ball, skin);
				return;
			}
			// Forget runs first so the trigger flag is restored before WasTrigger is captured
			// again below.
			Forget(ball);
		}
		if (!anonymous && shape == 0) return;

		var collider = ball.Collider;
		var meshes = Meshes(ball).Where(renderer => renderer != null).ToArray();
		// With no renderers, no skin is stored and the next Update tries again.
		if (meshes.Length == 0) return;
		skin = new Skin
		{
			Originals = meshes,
			WasHidden = meshes.Select(renderer => renderer.forceRenderingOff).ToArray(),
			Shape = shape,
			Anonymous = anonymous,
			WasTrigger = collider.isTrigger,
		};
		skins[ball] = skin;
		// Shape 2 is a cube and 3 an egg; any other nonzero value builds a sphere.
		var model = skin.Model = GameObject.CreatePrimitive(shape == 2 ? PrimitiveType.Cube
			: PrimitiveType.Sphere);
		model.name = "Chaos ball shape";
		model.layer = collider.gameObject.layer;
		model.transform.SetParent(collider.transform, false);
		model.transform.localPosition = collider.center;
		// sized to the ball's collider; the egg is stretched along its vertical axis
		var squash = shape == 3 ? new Vector3(0.9f, 1.35f, 0.9f) : Vector3.one;
		// Unity's primitives are one unit across, so a radius of 0.1 gives a 0.2 cube, or an egg
		// 0.18 by 0.27 by 0.18.
		model.transform.localScale = 2f * collider.radius * squash;
		var shapeCollider = model.GetComponent<Collider>();
		if (shape == 3)
		{
			// An egg: the sphere mesh tapered toward its top, with a convex mesh
			// collider built from that mesh in place of the sphere collider.
			var filter = model.GetComponent<MeshFilter>();
			if (egg == null)
			{
				// Built once and shared by every egg until Reset. Sphere vertices span y -0.5 to
				// 0.5, so the taper runs from 1.225 at the bottom to 0.775 at the top.
				egg = UnityEngine.Object.Instantiate(filter.sharedMesh);
				var vertices = egg.vertices;
				for (var i = 0; i < vertices.Length; i++)
				{
					var taper = 1f - 0.45f * vertices[i].y;
					vertices[i].x *= taper;
					vertices[i].z *= taper;
				}
				egg.vertices = vertices;
				egg.RecalculateNormals();
				egg.RecalculateBounds();
			}
			filter.sharedMesh = egg;
			// Destroy is deferred, so disabling takes the sphere collider out of contacts at once.
			shapeCollider.enabled = false;
			UnityEngine.Object.Destroy(shapeCollider);
			var eggCollider = model.AddComponent<MeshCollider>();
			// A non-convex mesh collider can't serve a moving rigidbody.
			eggCollider.convex = true;
			eggCollider.sharedMesh = filter.sharedMesh;
			shapeCollider = eggCollider;
		}
		if (shape != 0)
		{
			// While shaped, the ball's own collider becomes a trigger and the stand-in's
			// collider, with the ball's physics material, takes over its contacts.
			shapeCollider.sharedMaterial = collider.sharedMaterial;
			skin.PhysicsShape = shapeCollider;
			collider.isTrigger = true;
			// Deregistered in Forget.
			PhysicsManager.RegisterBallColliderId(shapeCollider.GetInstanceID());
			SyncCollider(ball, skin);
		}
		else
		{
			shapeCollider.enabled = false;
			UnityEngine.Object.Destroy(shapeCollider);
		}

		var replacement = skin.Replacement = model.GetComponent<MeshRenderer>();
		// The anonymous look is plain white; otherwise the stand-in takes the ball's
		// own material and its per-instance properties.
		if (anonymous)
		{
			if (white == null)
			{
				// Copied from the primitive's default material once, shared by all anonymous balls
				// until Reset.
				white = new Material(replacement.sharedMaterial) { color = Color.white };
			}
			replacement.sharedMaterial = white;
		}
		else
		{
			replacement.sharedMaterial = meshes[0].sharedMaterial;
			var block = new MaterialPropertyBlock();
			meshes[0].GetPropertyBlock(block);
			replacement.SetPropertyBlock(block);
		}
		replacement.enabled = !ball.IsHidden;
		foreach (var renderer in meshes) renderer.forceRenderingOff = true;
		// refresh the name tag, team colour indicator and world-space icon for the anonymous look
		if (anonymous)
		{
			foreach (var refresh in Refresh) refresh(ball);
		}
	}

	/// <summary>
	/// Gives a cube-shaped ball an irregular bounce off groundable surfaces: on a hard
	/// enough contact its velocity is reflected with a sideways kick seeded by the ball
	/// and the face struck, and it is set tumbling. At most one bounce per 0.08 seconds.
	/// </summary>
	internal static void Bounce(GolfBall ball, Collision collision)
	{
		if (!ball.isServer && ChaosEvents.Read(ChaosEvents.PredictedBallEffects) < 3f) return;
		// Resimulated ticks don't bounce again; contacts with rigidbodies or non-groundable layers
		// are ignored.
		if (BPredictionManager.IsResimulating || !skins.TryGetValue(ball, out var skin)
				|| skin.Shape != 2 || !ChaosEvents.Active(ChaosEvent.Shape)
				|| !CourseEffects.Movable(ball) || collision.rigidbody != null
				|| (GameManager.LayerSettings.BallGroundableMask.value
					& (1 << collision.collider.gameObject.layer)) == 0
				|| Time.fixedTimeAsDouble - skin.LastBounce < 0.08) return;
		var body = ball.Rigidbody;
		for (var index = 0; index < collision.contactCount; index++)
		{
			var contact = collision.GetContact(index);
			// A normal.y of 0.35 admits surfaces up to about 69.5° from level.
			if (contact.thisCollider != skin.PhysicsShape || contact.normal.y < 0.35f) continue;
			var normal = contact.normal;
			var impact = Mathf.Abs(Vector3.Dot(collision.relativeVelocity, normal));
			if (impact < 2.5f) continue;
			// the direction of travel along the surface, else the ball's right axis laid
			// on the surface, else a fixed axis for a ball meeting the surface square
			var along = Vector3.ProjectOnPlane(body.linearVelocity, normal);
			// 0.04 is 0.2 m/s along the surface.
			var tangent = along.sqrMagnitude >= 0.04f ? along
				: Vector3.ProjectOnPlane(body.rotation * Vector3.right, normal);
			if (tangent.sqrMagnitude < 0.001f) tangent = Vector3.Cross(normal, Vector3.forward);
			var side = Vector3.Cross(normal, tangent.normalized);
			// the face struck: the ball's local axis closest to the contact normal and its sign
			var local = Quaternion.Inverse(body.rotation) * normal;
			var absLocal = new Vector3(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z));
			var axis = absLocal.x >= absLocal.y && absLocal.x >= absLocal.z ? 0 : absLocal.y >= absLocal.z ? 1 : 2;
			// Seeded only by netId and one of six faces, so server and client pick the same kick
			// for the same face. Bit 0 gives the direction; bits 8 to 15 scale the kick from 0.33
			// to 0.68.
			var seed = unchecked(ball.netId * 2654435761u + (uint)((axis * 2 + (local[axis] < 0f ? 1 : 0))
				* -2048144777));
			seed ^= seed >> 16;
			var kick = (seed & 1u) == 0u ? -1f : 1f;
			var kickSpeed = 0.33f + 0.35f * ((seed >> 8) & 255u) / 255f;
			CourseEffects.Unground(ball);
			body.WakeUp();
			body.linearVelocity = Rebound(along, normal, side, impact, kick * kickSpeed,
				collision.relativeVelocity.magnitude);
			body.angularVelocity += Vector3.Cross(normal, side) * (kick * Mathf.Min(12f, impact));
			skin.LastBounce = Time.fixedTimeAsDouble;
			// Only the first qualifying contact bounces.
			if (!ball.isServer) break;
			ball.AsEntity.PredictedRigidbody?.ServerRequestValidation();
			break;
		}
	}

	/// <summary>
	/// The rebound velocity: most of the along-surface part, three quarters of the impact
	/// speed back off the surface plus the sideways kick, capped just under the collision
	/// speed, with the outward speed then eased down.
	/// </summary>
	internal static Vector3 Rebound(Vector3 tangent, Vector3 normal, Vector3 side,
			float impact, float kick, float speed)
	{
		var velocity = Vector3.ClampMagnitude(tangent * 0.78f
			+ impact * (normal * 0.76f + side * kick),
			speed * 0.96f);
		// Before the clamp the outward part is 0.76 × impact, so inward is positive. Impact 4 and
		// kick 0.5 give 3.04 outward, eased to 12.16 / 11.04 ≈ 1.10; the eased speed stays below
		// 4.
		var inward = Vector3.Dot(velocity, normal);
		var concede = 4f * inward / (8f + inward);
		return velocity + normal * (concede - inward);
	}

	/// <summary>
	/// Keeps the stand-in's collider enabled with the ball's collider and ignoring the
	/// same colliders the ball currently ignores.
	/// </summary>
	private static void SyncCollider(GolfBall b, Skin skin)
	{
		var shapeCollider = skin.PhysicsShape;
		shapeCollider.enabled = b.Collider.enabled;
		// While disabled, the ignore list is left as it was.
		if (!shapeCollider.enabled) return;
		var own = Ignored(b);
		EventPhysics.IgnoreProtectedHitter(b, shapeCollider, skin.Ignored);
		foreach (var collider in own)
		{
			if (collider != null && skin.Ignored.Add(collider))
				Physics.IgnoreCollision(shapeCollider, collider, true);
		}
		// colliders the ball no longer ignores and isn't passing through come back into play
		expired.Clear();
		// Collected first because skin.Ignored can't change while it is enumerated; destroyed
		// colliders are dropped.
		foreach (var collider in skin.Ignored)
		{
			if (collider == null || !own.Contains(collider)
				&& !EventPhysics.PassingThrough(b, collider))
				expired.Add(collider);
		}
		foreach (var collider in expired)
		{
			if (collider != null) Physics.IgnoreCollision(shapeCollider, collider, false);
			skin.Ignored.Remove(collider);
		}
	}

	internal static void Forget(GolfBall b)
	{
		if (!skins.TryGetValue(b, out var skin)) return;
		skins.Remove(b);
		if (skin.PhysicsShape != null)
			PhysicsManager.DeregisterBallColliderId(skin.PhysicsShape.GetInstanceID());
		if (skin.Model != null)
		{
			skin.Model.SetActive(false); // out of play at once, before the deferred destroy
			UnityEngine.Object.Destroy(skin.Model);
		}
		// Only a shaped ball had its collider made a trigger.
		if (b != null && b.Collider != null && skin.Shape != 0) b.Collider.isTrigger = skin.WasTrigger;
		for (var i = 0; i < skin.Originals.Length; i++)
		{
			if (skin.Originals[i] != null) skin.Originals[i].forceRenderingOff = skin.WasHidden[i];
		}
		// restore the name tag, team colour indicator and world-space icon once anonymity ends
		if (skin.Anonymous && b != null && b.Owner != null && !ChaosEvents.Active(ChaosEvent.Communist))
		{
			foreach (var refresh in Refresh) refresh(b);
		}
	}

	internal static void Reset()
	{
		// Copied because Forget removes entries from skins.
		foreach (var ball in skins.Keys.ToArray()) Forget(ball);
		if (white != null) UnityEngine.Object.Destroy(white);
		if (egg != null) UnityEngine.Object.Destroy(egg);
		white = null;
		egg = null;
	}
}
