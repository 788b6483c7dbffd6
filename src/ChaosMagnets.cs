/*
 * Implements the magnet shield. ChaosShieldContact, bound to a player's shield sphere, rescales
 * that sphere every physics step; on the server, when the magnet variant applies, it pulses every
 * 0.18 s to push nearby bodies outward, hit nearby players and, now and then, call down a bolt.
 * MagnetTargets decides which entities a pulse may move. ShieldLightning spawns thunderstorm
 * strikes tagged with its own component, and Harmony patches on the strike swap the vanilla impact
 * for a shield bolt's own broadcast and single-target hit, or push balls after a hole-protection
 * strike. Install must run to register the message serializers and patches, and StartClient
 * registers the client sound handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

internal static class MagnetTargets
{
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a null entity (a bare rigidbody) always passes, carts
    /// pass only with pushCarts, items only with pushItems, and every other entity passes.
    /// </summary>
    internal static bool PulseEnabled(Entity entity,
        bool pushCarts, bool pushItems) =>
        entity == null || (!entity.IsGolfCart || pushCarts)
        && (!entity.IsItem || pushItems);

    internal static bool BallAtRest(GolfBall ball) =>
        ball.IsStationary || ball.Rigidbody.IsSleeping();

    /// <summary>
    /// False for null or bodiless entities and for anything that is neither a golf ball nor an
    /// item; armed landmines never count as resting. Other items rest when asleep or when slower
    /// than 0.05 linear and 0.5 angular (the squared limits 0.0025 and 0.25).
    /// </summary>
    internal static bool AtRest(Entity entity)
    {
        if (entity == null || !entity.HasRigidbody) return false;
        if (entity.IsGolfBall)
            return BallAtRest(entity.AsGolfBall);
        if (!entity.IsItem) return false;
        var item = entity.AsItem;
        if (item.IsLandmine && item.AsLandmine.ArmingState
            == LandmineArmState.Armed) return false;
        var body = entity.Rigidbody;
        return body.IsSleeping() || body.linearVelocity
            .sqrMagnitude < 0.0025f
            && body.angularVelocity.sqrMagnitude < 0.25f;
    }
}

internal sealed class ChaosShieldContact : MonoBehaviour
{

    /// <summary>
    /// Bound once through AccessTools; used on each cart push so the cart's movement is marked
    /// awake along with its rigidbody.
    /// </summary>
    private static readonly Action<GolfCartMovement, bool> SetCartSleeping
        = AccessTools.MethodDelegate
        <Action<GolfCartMovement, bool>>(AccessTools.Method(
            typeof(GolfCartMovement),
            nameof(GolfCartMovement.SetIsRigidbodySleeping)));

    /// <summary>
    /// Feeds BodySize with the player's current effective scale.
    /// </summary>
    private static readonly Func<PlayerMovement, float> CharacterSize
        = AccessTools.MethodDelegate<Func<PlayerMovement, float>>
        (AccessTools.Method(typeof(PlayerMovement),
        nameof(PlayerMovement.GetEffectiveCharacterScale)));

    private PlayerInfo owner;
    private SphereCollider sphere;
    private Collider[] colliders = new Collider[32];
    private MagnetShell visual;
    /// <summary>
    /// Bodies already handled in the current pulse, so an object with several colliders is pushed
    /// only once.
    /// </summary>
    private readonly HashSet<Component> pushed = new();
    /// <summary>
    /// radius and center hold the sphere's values at Bind; Resize always scales from them, so
    /// repeated resizing never compounds and Restore can put them back.
    /// </summary>
    private float radius;
    private float nextPulse;
    private float nextBolt;
    private Vector3 center;
    /// <summary>
    /// True when the sphere sits under the player's bones and so already scales with the body.
    /// </summary>
    private bool inheritsBodySize;

    private float BodySize => owner.Movement == null ? 1
        : CharacterSize(owner.Movement);

    /// <summary>
    /// Must run before FixedUpdate does anything. visual is cleared before Resize so no earlier
    /// shell is resized, and Fit runs after Resize so the new shell matches the scaled sphere;
    /// nextPulse reset lets the first pulse fire at once.
    /// </summary>
    internal void Bind(PlayerInfo player, SphereCollider field,
        PoolableParticleSystem effect)
    {
        owner = player;
        sphere = field;
        radius = sphere.radius;
        center = sphere.center;
        inheritsBodySize = owner.BonesParent != null
            && sphere.transform.IsChildOf(owner.BonesParent);
        visual = null;
        nextPulse = 0;
        Resize();
        if (effect != null) visual = Fit(effect, sphere);
    }

    /// <summary>
    /// Uses the largest absolute scale axis, e.g. radius 2 with lossyScale (1, -3, 2) gives 6.
    /// </summary>
    private static float WorldRadius(SphereCollider field)
    {
        var scale = field.transform.lossyScale;
        return field.radius * Mathf.Max(Mathf.Abs(scale.x),
            Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
    }


    internal static MagnetShell Fit(PoolableParticleSystem effect,
        SphereCollider field) => MagnetShell.Fit(effect,
            field.transform.TransformPoint(field.center),
            WorldRadius(field));

    /// <summary>
    /// Example: base radius 1.5, strong variant, MagnetRange 2 and BodySize 1.2 on a non-descendant
    /// field gives 1.5 × 2 × 1.2 = 3.6.
    /// </summary>
    private void Resize()
    {
        var strong = ItemVariants.ForUse(ChaosKey.MagnetRange,
            owner.ElectromagnetShieldItemUseId);
        var scale = strong ? ChaosRules.Value(ChaosKey.MagnetRange) : 1;
        // A descendant field inherits body scale; direct strong fields grow here.
        var body = strong && !inheritsBodySize ? BodySize : 1;
        sphere.radius = radius * scale * body;
        var tr = sphere.transform;
        // Grow body-local offsets from the player origin with the body scale.
        var root = owner.transform.position;
        // The center's world offset from the player root is multiplied by body: a center 0.5 above
        // the root with body 2 moves to 1.0 above; with body 1 the stored center is reused
        // unchanged.
        sphere.center = body == 1 ? center :
            tr.InverseTransformPoint(root + (tr.TransformPoint(center)
                - root) * body);
        if (visual != null) visual.Resize(tr.TransformPoint(sphere.center),
            WorldRadius(sphere));
    }

    /// <summary>
    /// After this, FixedUpdate returns at once until Bind runs again.
    /// </summary>
    internal void Restore()
    {
        if (sphere != null)
        {
            sphere.radius = radius;
            sphere.center = center;
        }

        visual = null;
        sphere = null;
        owner = null;
    }

    private void OnDestroy() => Restore();

    /// <summary>
    /// Resizing runs on every instance while the shield is active; pulses, pushes and bolts run
    /// only on the server.
    /// </summary>
    private void FixedUpdate()
    {
        if (sphere == null || owner == null
            || !owner.IsElectromagnetShieldActive)
            return;
        Resize();
        if (!NetworkServer.active || !ItemVariants.ForUse(
            ChaosKey.Magnet, owner.ElectromagnetShieldItemUseId)
            || Time.time < nextPulse) return;
        nextPulse = Time.time + 0.18f;
        pushed.Clear();
        var center = sphere.transform.TransformPoint(sphere.center);
        var scale = sphere.transform.lossyScale;
        // The world radius, taken as in WorldRadius after Resize has applied this step's scale.
        var range = sphere.radius * Mathf.Max(Mathf.Abs(scale.x),
            Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        // Bolts come every 0.6–1.5 s at random, searching at least 4 units or twice the field
        // radius.
        if (Time.time >= nextBolt
            && ChaosRules.Value(ChaosKey.MagnetBolts) != 0)
        {
            nextBolt = Time.time + Random.Range(0.6f, 1.5f);
            Zap(center, Mathf.Max(4, range * 2));
        }

        var carts = ChaosRules.Value(ChaosKey.MagnetPushCarts) != 0;
        var items = ChaosRules.Value(ChaosKey.MagnetPushItems) != 0;
        int count;
        // Layer mask -1 covers every layer and triggers are included; the buffer grows by doubling
        // while full, as the earlier overlap query does.
        while ((count = Physics.OverlapSphereNonAlloc(center, range,
            colliders, -1, QueryTriggerInteraction.Collide))
            == colliders.Length)
            Array.Resize(ref colliders, colliders.Length * 2);
        for (var i = 0; i < count; i++)
        {
            // The slot is cleared at once so the buffer keeps no references between pulses.
            var collider = colliders[i]; colliders[i] = null;
            var target = collider.GetComponentInParent<Hittable>();
            // An entity's own rigidbody replaces the collider's attached body, so compound objects
            // resolve to one body.
            var body = collider.attachedRigidbody;
            if (target != null && target.AsEntity != null
                && target.AsEntity.HasRigidbody)
                body = target.AsEntity.Rigidbody;
            // Skips bodies already pushed this pulse and anything parented under the owner.
            if (body == null || !pushed.Add(body)
                || body.transform.IsChildOf(owner.transform)) continue;
            if (target != null && (target == owner.AsHittable
                || target.AsEntity != null && (target.AsEntity.IsDestroyed || target.AsEntity.IsGolfCart
                && owner.ActiveGolfCartSeat.golfCart  // the cart you ride in
                    == target.AsEntity.AsGolfCart))) continue;
            var entity = target != null && target.AsEntity != null
                ? target.AsEntity : body.GetComponentInParent<Entity>();
            if (!MagnetTargets.PulseEnabled(entity, carts, items)) continue;
            // Balls at rest are left alone.
            if (entity != null && entity.IsGolfBall
                && MagnetTargets.BallAtRest(entity.AsGolfBall)) continue;
            var point = body.worldCenterOfMass;
            var away = point - center;
            // Outward with a small lift, renormalized: away (1, 0, 0) gives about (0.98, 0.2, 0).
            // A zero offset normalizes to zero, leaving a straight-up push.
            var push = (away.normalized + Vector3.up * .2f).normalized;
            // Players are not moved directly; they take a Plunger hit from the owner instead.
            if (target != null && target.AsEntity != null && target.AsEntity.IsPlayer)
            {
                ChaosGameplay.Hit(target, ItemType.Plunger,
                    owner.ElectromagnetShieldItemUseId,
                    owner.Inventory, center, point, push);
                continue;
            }
            if (body.isKinematic) continue;
            // Top up the speed along the push to 5 units, scaled by the modifier.
            var power = 5 * (ChaosRules.Configured(ChaosKey.MagnetPush)
                ? ChaosRules.Value(ChaosKey.MagnetPush) : 1)
                - Vector3.Dot(body.linearVelocity, push);
            if (power <= 0) continue;
            body.WakeUp();
            // Carts also have their movement's sleeping flag cleared, besides WakeUp.
            if (entity != null && entity.IsGolfCart)
                SetCartSleeping(entity.AsGolfCart.Movement, false);
            body.linearVelocity += EventPhysics.ScaleImpulse(push * power);
            var predicted = entity != null ? entity.PredictedRigidbody
                : body.GetComponent<BPredictedRigidbody>();
            // After the server changes the velocity, the predicted body is asked to validate.
            if (predicted != null) predicted.ServerRequestValidation();
        }
    }

    /// <summary>
    /// Picks one eligible player by reservoir sampling: the k-th eligible player replaces the
    /// choice with chance 1/k, so with three players each ends up chosen with chance 1/3 and no
    /// list is built.
    /// </summary>
    private void Zap(Vector3 origin, float range)
    {
        PlayerInfo target = null;
        var seen = 0;
        foreach (var player in UnityEngine.Object
            .FindObjectsByType<PlayerInfo>(FindObjectsSortMode.None))
        {
            if (player == owner || player.AsEntity == null
                || player.AsEntity.IsDestroyed || player.AsSpectator.IsSpectating
                || player.IsElectromagnetShieldActive
                || (player.transform.position - origin).sqrMagnitude
                > range * range) continue;
            // Every eligible target gets an equal random-acquisition turn.
            if (Random.Range(0, ++seen) == 0) target = player;
        }
        // With no target, a random spot within range on the horizontal plane is dropped to the
        // ground by a ray cast from 4 up, 12 long; if nothing is hit the spot stays at origin
        // height.
        var offset = Random.insideUnitCircle * range;
        var point = origin + new Vector3(offset.x, 0, offset.y);
        if (target != null) point = target.transform.position;
        else if (Physics.Raycast(point + Vector3.up * 4, Vector3.down,
            out var ground, 12, GameManager.LayerSettings.PlayerGroundableMask,
            QueryTriggerInteraction.Ignore)) point = ground.point;
        ShieldLightning.Spawn(owner, target, point);
    }
}

/// <summary>
/// Holds the owner and target of a shield bolt, or marks a hole-protection strike, on a spawned
/// thunderstorm strike.
/// </summary>
[HarmonyPatch]
internal sealed class ShieldLightning : MonoBehaviour
{
    /// <summary>
    /// Only ready remote connections in this set receive the sound message in ShowImpact.
    /// </summary>
    internal static readonly HashSet<NetworkConnectionToClient> AudioPeers = new();
    /// <summary>
    /// Reads the prefab from ThunderstormManager's lightningStrikePrefab field.
    /// </summary>
    private static readonly AccessTools.FieldRef
        <ThunderstormManager, ThunderstormLightningStrike> Prefab
        = AccessTools.FieldRefAccess<ThunderstormManager,
        ThunderstormLightningStrike>("lightningStrikePrefab");

    private PlayerInfo owner;
    private PlayerInfo target;
    private bool holeProtection;

    /// <summary>
    /// The message carries only Position on the wire; PatchAll applies this class's TargetMethod,
    /// Prefix and Postfix.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        Writer<ImpactSound>.write = (writer, sound)
            => writer.WriteVector3(sound.Position);
        Reader<ImpactSound>.read =
            reader => new ImpactSound { Position = reader.ReadVector3() };
        harmony.PatchAll(typeof(ShieldLightning));
    }

    internal static void StartClient() =>
        NetworkClient.RegisterHandler<ImpactSound>(
            sound => PlaySound(sound.Position));


    private static void PlaySound(Vector3 point) => RuntimeManager
        .PlayOneShot(GameManager.AudioSettings
            .ThunderstormLightningStrikeEvent, point);

    /// <summary>
    /// Returns without a ThunderstormManager. The component is added before ServerInitialize and
    /// Spawn so the prefix can recognize the strike.
    /// </summary>
    internal static void Spawn(PlayerInfo owner,
        PlayerInfo target, Vector3 point)
    {
        // A regular thunderstorm strike that carries the shield's owner and target.
        if (!SingletonBehaviour<ThunderstormManager>.HasInstance) return;
        var strike = UnityEngine.Object.Instantiate
        (Prefab(SingletonBehaviour<ThunderstormManager>.Instance),
        point, Quaternion.identity,
        SingletonBehaviour<ThunderstormManager>.Instance.transform);
        // The patch handles only strikes carrying this component.
        var chaos = strike.gameObject.AddComponent<ShieldLightning>();
        chaos.owner = owner; chaos.target = target;
        strike.ServerInitialize(null, owner.Inventory,
            owner.ElectromagnetShieldItemUseId);
        NetworkServer.Spawn(strike.gameObject);
    }

    /// <summary>
    /// Falls back to PracticeImpact when the manager has no prefab; strikes made here carry no
    /// inventory and an invalid use id.
    /// </summary>
    internal static void SpawnProtection(Vector3 point)
    {
        var stormManager = SingletonBehaviour<ThunderstormManager>.Instance;
        var prefab = Prefab(stormManager);
        if (prefab == null) { PracticeImpact(point); return; }
        var strike = UnityEngine.Object.Instantiate(prefab, point,
            Quaternion.identity, stormManager.transform);
        strike.gameObject.AddComponent<ShieldLightning>()
            .holeProtection = true;
        strike.ServerInitialize(null, null, ItemUseId.Invalid);
        NetworkServer.Spawn(strike.gameObject);
    }
    /// <summary>
    /// Single throws unless exactly one declared method name starts with this prefix.
    /// </summary>
    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.GetDeclaredMethods(typeof(ThunderstormLightningStrike))
        .Single(m => m.Name.StartsWith(
            "<OnBUpdate>g__Strike|", StringComparison.Ordinal));

    /// <summary>
    /// Returning false skips the original strike method, so a shield bolt shows its impact only to
    /// the strike's observers and hits only its chosen target.
    /// </summary>
    private static bool Prefix(ThunderstormLightningStrike __instance)
    {
        // Normal storm strikes remain on the vanilla path.
        if (!__instance.TryGetComponent<ShieldLightning>(out var chaos))
            return true;
        if (chaos.holeProtection) return true;
        // Match the vanilla impact state before broadcasting the visual.
        __instance.NetworkcurrentState = LightningStrikeState.ImpactVfx;
        var point = __instance.transform.position;
        ShowImpact(point, __instance.netIdentity.observers.Values);
        chaos.HitTarget(point);
        return false;
    }

    /// <summary>
    /// Runs after the vanilla strike; acts only on the server and only for hole-protection strikes.
    /// </summary>
    private static void Postfix(ThunderstormLightningStrike __instance)
    {
        if (__instance.isServer && __instance.TryGetComponent<ShieldLightning>(out var chaos)
            && chaos.holeProtection) PushProtectionBalls(__instance.transform.position);
    }

    /// <summary>
    /// Each server-side, movable ball on the stationary or dynamic ball layers within the hit
    /// radius is pushed once, outward and upward, and its predicted body validated.
    /// </summary>
    private static void PushProtectionBalls(Vector3 point)
    {
        var range = GameManager.ItemSettings
            .ThunderstormLightningStrikeHitRadius;
        var layers = GameManager.LayerSettings;
        var mask = 1 << layers.StationaryBallLayer
            | 1 << layers.DynamicBallLayer;
        var seen = new HashSet<GolfBall>();
        foreach (var collider in Physics.OverlapSphere(point, range, mask,
            QueryTriggerInteraction.Collide))
        {
            var ball = collider.GetComponentInParent<GolfBall>();
            if (ball == null || !ball.isServer || !seen.Add(ball)
                || !CourseEffects.Movable(ball)) continue;
            var body = ball.Rigidbody;
            var away = body.worldCenterOfMass - point;
            var flat = Vector3.ProjectOnPlane(away, Vector3.up);
            // A ball almost straight above or below the strike has no horizontal offset, so the
            // direction from the cup to the strike is used.
            if (flat.sqrMagnitude < .0001f)
                flat = Vector3.ProjectOnPlane(point - EventWorld.Cup, Vector3.up);
            var push = (flat.normalized + Vector3.up * .5f).normalized;
            CourseEffects.Unground(ball);
            body.WakeUp(); body.linearVelocity = ProtectionStrikeVelocity(body.linearVelocity, push,
                away.magnitude / range);
            ball.AsEntity.PredictedRigidbody?
                .ServerRequestValidation();
        }
    }

    /// <summary>
    /// Target speed along the direction falls from 14 at the center to 7 at the edge, and at least
    /// 2 is always added. Example: fraction 0.5 gives 10.5; a ball moving 4 that way gains 6.5, one
    /// moving 12 gains 2.
    /// </summary>
    internal static Vector3 ProtectionStrikeVelocity(Vector3 velocity,
        Vector3 direction, float distanceFraction)
    {
        var target = Mathf.Lerp(14, 7, Mathf.Clamp01(distanceFraction));
        return velocity + direction * Mathf.Max(2,
            target - Vector3.Dot(velocity, direction));
    }

    /// <summary>
    /// The local connection is skipped because the host already played the sound directly.
    /// </summary>
    private static void ShowImpact(Vector3 point,
        IEnumerable<NetworkConnectionToClient> observers)
    {
        // The flash is a visible effect; keep it for everyone.
        VfxManager.ServerPlayPooledVfxForAllClients(VfxType
            .ThunderstormLightningStrike, point, Quaternion.identity,
            Vector3.one, 0, false);
        // NetworkClient.active excludes a pure dedicated server.
        if (NetworkClient.active) PlaySound(point);
        // Remote observers that registered for the sound get it as a message.
        foreach (var peer in observers)
            if (peer != NetworkServer.localConnection && peer.isReady
                && AudioPeers.Contains(peer))
                peer.Send(new ImpactSound { Position = point });
    }

    /// <summary>
    /// Shows the impact to all connections, pushes balls, then hits every player not respawning or
    /// drowning whose collider's closest point is within the hit radius, with no owner or
    /// inventory.
    /// </summary>
    internal static void PracticeImpact(Vector3 point)
    {
        ShowImpact(point, NetworkServer.connections.Values);
        PushProtectionBalls(point);
        var range = GameManager.ItemSettings
            .ThunderstormLightningStrikeHitRadius;
        foreach (var player in EventWorld.Players())
        {
            if (player.Movement.IsRespawningOrDrowning) continue;
            var character = ComingHome.Target(player.Movement);
            if (character == null || !character.enabled) continue;
            var contact = character.ClosestPoint(point);
            if ((contact - point).sqrMagnitude > range * range)
                continue;
            // Aims from the strike toward the collider's center, lifted half a unit.
            var push = (character.bounds.center - point
                + Vector3.up * .5f).normalized;
            ChaosGameplay.Hit(player.AsHittable, ItemType.Well,
                ItemUseId.Invalid, null, point, contact, push);
        }
    }


    /// <summary>
    /// Rechecks everything at impact, since time passes after Zap: target alive and unshielded,
    /// owner's shield still active with the magnet variant, bolts still on, and the target within
    /// the hit radius of the strike point.
    /// </summary>
    private void HitTarget(Vector3 point)
    {
        var target = this.target;
        if (target == null || owner == null || target == owner
            || target.AsEntity.IsDestroyed
            || target.IsElectromagnetShieldActive
            || !owner.IsElectromagnetShieldActive
            || !ItemVariants.ForUse(ChaosKey.Magnet,
                owner.ElectromagnetShieldItemUseId)
            || ChaosRules.Value(ChaosKey.MagnetBolts) == 0) return;
        if ((point - target.transform.position).sqrMagnitude
            > Mathf.Pow(GameManager.ItemSettings
                .ThunderstormLightningStrikeHitRadius, 2)) return;
        ChaosGameplay.Hit(target.AsHittable, ItemType.Well,
            owner.ElectromagnetShieldItemUseId, owner.Inventory,
            owner.transform.position, point,
            (point - owner.transform.position + Vector3.up).normalized);
    }

    // Carries the strike position to clients that play its sound.
    private struct ImpactSound : NetworkMessage
    {
        /// <summary>
        /// Set by the server in ShowImpact and read by the client handler to place the one-shot
        /// sound.
        /// </summary>
        public Vector3 Position;
    }
}
