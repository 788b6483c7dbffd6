/*
 * Changes golf gameplay through Harmony patches: swing and ball speed, a simulated trajectory
 * preview, swing hit boxes and reach, orbit camera framing for resized golfers, giant-burger
 * rules, spreading ice, shield effects, extra lightning, coffee speed and railgun beam width.
 * Install runs the helper installers and then every patch class nested here. Per-object state
 * lives in ConditionalWeakTables keyed by golfer, movement or line renderer, so entries go away
 * with their objects. The horn boost shows the usual flow: a horn patch opens a 1.5 second window,
 * SwingSpeed.Scale consumes it on the next ball hit, and SwingSpeed's postfix sees the boosted
 * ball through a thread-static marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Brimstone.Geometry;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using CodeInstruction = HarmonyLib.CodeInstruction;

static class ChaosGameplay
{
    /// <summary>
    /// Helper installers run first and the nested patch classes after them. A new nested patch
    /// class needs no registration here, because the reflection loop below finds it.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        ChaosTuning.Install(harmony);
        harmony.PatchAll(typeof(GeneralWind));
        OrbitalTiming.Install(harmony);
        ShieldLightning.Install(harmony);

        // GetNestedTypes(NonPublic) returns the private nested classes. Only those with a
        // class-level HarmonyPatch attribute are patched, so holder types such as HornSwing or
        // ClubAddress are skipped, and so are types carrying only method-level attributes.
        foreach (var type in typeof(ChaosGameplay).GetNestedTypes(BindingFlags.NonPublic))
            if (type.IsDefined(typeof(HarmonyPatch), false))
                harmony.PatchAll(type);
        ChaosProjectiles.Install(harmony);
        RailBall.Install(harmony);
        ChaosCoffee.Install(harmony);
        ChaosWorldItems.Install(harmony);
        ItemVariants.Install(harmony);
    }

    /// <summary>
    /// Scales only upward, because Mathf.Max(1, SwingSize) keeps the factor at 1 or more. With
    /// SwingSize 2, a speed of 40 becomes 80. With SwingSize 0.5 the factor stays 1 and 40 stays
    /// 40. The speed passes through unchanged when the mod is off, the golfer is null, the golfer
    /// is in giant form or the SizeSwing rule is false.
    /// </summary>
    internal static float PersonalSwingPower(float speed, PlayerGolfer golfer) =>
        FenviTec.ModActive && golfer != null && !golfer.PlayerInfo.IsInJumboBurgerGiantForm &&
               MatchSetupRules.GetValueAsBool((MatchSetupRules.Rule)ChaosKey.SizeSwing) ?
            speed * Mathf.Max(1f, SizeEvents.SwingSize(golfer.PlayerInfo.Movement)) :
            speed;

    /// <summary>
    /// Ball hits and the preview both call this, so the drawn arc and the real launch use the same
    /// size scaling.
    /// </summary>
    internal static float BallLaunchPower(float speed, PlayerGolfer golfer) =>
        PersonalSwingPower(speed, golfer);

    /// <summary>
    /// Global size multiplier from the PlayerSize rule. It is 1 when the mod is off or the rules
    /// are HostOnly, so in those cases only per-player effects resize anyone.
    /// </summary>
    static float SizeFactor() =>
        FenviTec.ModActive && !ChaosRules.HostOnly ? ChaosEvents.Size(ChaosRules.Value(ChaosKey.PlayerSize)) : 1f;

    /// <summary>
    /// Holds the Time.time at which a golfer's horn boost window closes.
    /// </summary>
    sealed class HornSwing { internal float Until; }

    static readonly ConditionalWeakTable<PlayerGolfer, HornSwing> horn = new();

    [HarmonyPatch(typeof(PlayerGolfer), "TryReactToBlownAirhorn")]
    static class HornReaction
    {
        /// <summary>
        /// The window opens only while the HornPower rule is on and the golfer is aiming or
        /// charging. The condition leans on &amp;&amp; binding tighter than ||, so it returns when
        /// the rule is off or when both flags are false.
        /// </summary>
        static void Prefix(PlayerGolfer __instance)
        {
            if (!ChaosRules.On(ChaosKey.HornPower) || !__instance.IsAimingSwing && !__instance.IsChargingSwing) return;
            horn.GetOrCreateValue(__instance).Until = Time.time + 1.5f;
        }

        /// <summary>
        /// A reaction that the original method rejects drops the window at once, so only successful
        /// reactions can boost a swing.
        /// </summary>
        static void Postfix(PlayerGolfer __instance, bool __result)
        {
            if (!__result) horn.Remove(__instance);
        }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithGolfSwingInternal")]
    static class SwingSpeed
    {
        /// <summary>
        /// Set by Scale inside the patched method and read by Postfix on the same thread in the
        /// same call. This is how the postfix learns that the horn boost was applied to this
        /// object.
        /// </summary>
        [ThreadStatic] static Hittable hornBoostedBall;

        /// <summary>
        /// After each call to GetSwingHitSpeed, its float result stays on the stack. The inserted
        /// code pushes argument slots 7 and 8 (the swing type and golfer that Postfix names __6 and
        /// __7) and this, then calls Scale, which returns the adjusted speed in place of the
        /// original value.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var speed = AccessTools.Method(typeof(Hittable), "GetSwingHitSpeed");
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (!instruction.Calls(speed)) continue;
                yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)7);
                yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)8);
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SwingSpeed), nameof(Scale)));
            }
        }

        /// <summary>
        /// Order matters. The horn multiplier is applied and consumed first, then the
        /// driver-versus-player multiplier. Items keep that speed, balls go through BallLaunchPower
        /// and everything else through PersonalSwingPower. Example: a base speed of 30, HornPower 2
        /// and a ball size factor of 1.5 gives 30 × 2 × 1.5 = 90.
        /// </summary>
        static float Scale(float speed, SwingType type, PlayerGolfer golfer, Hittable target)
        {
            // The window must still be open (Until at or after now). It is removed on use, so a
            // single horn blast boosts at most one ball hit.
            if (golfer && ChaosRules.Configured(ChaosKey.HornPower) && target.AsEntity.IsGolfBall &&
                horn.TryGetValue(golfer, out var swing) && swing.Until >= Time.time)
            {
                speed *= ChaosRules.Value(ChaosKey.HornPower);
                horn.Remove(golfer);
                hornBoostedBall = target;
            }
            // Applies only when a driver hits a player and the golfer's inventory has the Driver
            // variant enabled.
            if (type == SwingType.DRIVER && target.AsEntity.IsPlayer && golfer && ItemVariants.Enabled(golfer.PlayerInfo.Inventory, ChaosKey.Driver))
                speed *= ChaosRules.Value(ChaosKey.DriverPlayer);
            if (target.AsEntity.IsItem) return speed;
            return target.AsEntity.IsGolfBall ? BallLaunchPower(speed, golfer) : PersonalSwingPower(speed, golfer);
        }

        /// <summary>
        /// __6 and __7 are the swing type and golfer, the same parameters the transpiler loads from
        /// argument slots 7 and 8.
        /// </summary>
        static void Postfix(Hittable __instance, SwingType __6, PlayerGolfer __7)
        {
            // On the server, a golf cart hit by a driver with the Driver variant enabled is tagged
            // with the hitting player through NeedARide.
            if (NetworkServer.active && __6 == SwingType.DRIVER && __7 && __instance.AsEntity.IsGolfCart && ItemVariants.Enabled(__7.PlayerInfo.Inventory, ChaosKey.Driver))
                NeedARide.Tag(__instance.AsEntity.AsGolfCart, __7.PlayerInfo);
            // The marker is cleared on every matching call, so a stale boost cannot carry over to
            // a later hit on the same object.
            var boost = hornBoostedBall == __instance;
            if (boost) hornBoostedBall = null;
            // Continues only on the server, and only when the hit was horn-boosted or was a driver
            // swing with the Driver rule on. Otherwise no validation request is sent.
            if (!NetworkServer.active || !boost && (__6 != SwingType.DRIVER || !ChaosRules.On(ChaosKey.Driver))) return;
            if (__instance.AsEntity.IsGolfBall && __instance.AsEntity.PredictedRigidbody)
                __instance.AsEntity.PredictedRigidbody.ServerRequestValidation();
        }
    }

    [HarmonyPatch(typeof(Hittable), "GetSwingHitSpeed")]
    static class DriverLaunchPower
    {
        /// <summary>
        /// __2 is the normalized charge. With the Driver rule on, a driver swing never launches
        /// below the rocket driver's base power: with a base of 0.6, a charge of 0.3 becomes 0.6,
        /// while a charge of 0.8 stays 0.8.
        /// </summary>
        static void Prefix(SwingType __1, ref float __2)
        {
            if (__1 == SwingType.DRIVER && ChaosRules.On(ChaosKey.Driver))
                __2 = Mathf.Max(__2, GameManager.ItemSettings.RocketDriverBaseNormalizedSwingPower);
        }
    }

    [HarmonyPatch(typeof(Hittable), "ApplyAirDamping")]
    static class DriverAirDrag
    {
        /// <summary>
        /// Caps the air damping fraction at 0.95 for rule-driven driver shots on golf balls. Other
        /// cases pass through unchanged.
        /// </summary>
        static float Bound(float fraction, Hittable hit, SwingType club) =>
            club == SwingType.DRIVER && hit.AsEntity.IsGolfBall && ChaosRules.On(ChaosKey.Driver) ?
                Mathf.Min(fraction, 0.95f) : fraction;

        /// <summary>
        /// Matches any call to a method named Max on a type named BMath. Each result is immediately
        /// passed, together with this and the current swing type field, through Bound, so the
        /// capped value is the one the original code uses.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.operand is MethodInfo { DeclaringType.Name: "BMath", Name: "Max" })
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(Hittable), "currentlySwungSwingType"));
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DriverAirDrag), nameof(Bound)));
                }
            }
        }
    }

    [HarmonyPatch(typeof(SwingTrajectoryPreview), "OnPostPostLateBUpdate")]
    static class BallArc
    {
        /// <summary>
        /// Delegates and field refs bound once to private members, so the per-frame preview avoids
        /// reflection lookups.
        /// </summary>
        static readonly Func<PlayerGolfer, SwingType> Club =
            AccessTools.MethodDelegate<Func<PlayerGolfer, SwingType>>(AccessTools.Method(typeof(PlayerGolfer), "GetSwingType"));
        static readonly Func<Hittable, bool, SwingType, float, float> LaunchSpeed =
            AccessTools.MethodDelegate<Func<Hittable, bool, SwingType, float, float>>(
                AccessTools.Method(typeof(Hittable), "GetSwingHitSpeed"));
        static readonly AccessTools.FieldRef<Hittable, HittableSettings> BallSettings =
            AccessTools.FieldRefAccess<Hittable, HittableSettings>("settings");
        static readonly AccessTools.FieldRef<GolfBall, bool> WindAffected =
            AccessTools.FieldRefAccess<GolfBall, bool>("canBeAffectedByWind");
        /// <summary>
        /// Shared point buffer. Its 257 slots are the largest limit Trace is given, so writes never
        /// exceed it.
        /// </summary>
        static readonly Vector3[] path = new Vector3[257];
        /// <summary>
        /// Local player's effective scale, or 1 when the mod is off or there is no local movement.
        /// Both the vanilla-length scaling and the custom trace use this value.
        /// </summary>
        static float PreviewScale() =>
            FenviTec.ModActive && GameManager.LocalPlayerMovement != null ?
                GameManager.LocalPlayerMovement.GetEffectiveCharacterScale() : 1f;

        static float PreviewLength(float length) => length * PreviewScale();

        /// <summary>
        /// When the vanilla preview runs, every load of its 0.025 lift constant or of its distance
        /// field is multiplied by the player scale. A golfer at half size then gets half the lift
        /// and half the length.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var distance = AccessTools.Field(typeof(SwingTrajectoryPreview), "distance");
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.LoadsConstant(0.025000000372529030) || instruction.LoadsField(distance))
                    yield return CodeInstruction.Call(typeof(BallArc), nameof(PreviewLength));
            }
        }

        /// <summary>
        /// Returning true lets the vanilla preview draw. Returning false means the line has been
        /// filled here from Trace. The line's width and texture are rescaled on every call,
        /// whichever path draws.
        /// </summary>
        static bool Prefix(LineRenderer ___lineRenderer, Vector3 ___worldOrigin, Vector3 ___direction, bool ___isLockedOn,
            Vector3[] ___points, float ___distance)
        {
            // GetValue runs the factory only once per renderer, storing its unscaled width and
            // texture scale. Later frames multiply from those stored values, so the scaling never
            // compounds frame after frame.
            var stock = lines.GetValue(___lineRenderer, line =>
                new LineWidth { Initial = line.widthMultiplier, TextureScale = line.textureScale });
            var scale = PreviewScale();
            ___lineRenderer.widthMultiplier = stock.Initial * scale;
            // Texture x is divided by the scale as the width is multiplied. At scale 0.5 the line
            // is half as wide and its texture repeats twice as densely along x.
            ___lineRenderer.textureScale = new Vector2(stock.TextureScale.x / scale, stock.TextureScale.y);
            var player = GameManager.LocalPlayerInfo?.AsGolfer;
            var backwards = ChaosEvents.Active(ChaosEvent.Backwards);
            // True whenever size scaling would change a unit launch speed, meaning the vanilla arc
            // would not match the real shot.
            var resized = !Mathf.Approximately(BallLaunchPower(1f, player), 1f);
            // SwingPower rule value, or 1 when no MatchSetupRules instance exists yet.
            var vanillaSwing = SingletonNetworkBehaviour<MatchSetupRules>.HasInstance ?
                MatchSetupRules.GetValue(MatchSetupRules.Rule.SwingPower) : 1f;
            var customPreview = resized || backwards || ChaosEvents.Active(ChaosEvent.Moon) ||
                                ChaosEvents.Active(ChaosEvent.Swing) ||
                                (FenviTec.ModActive && !Mathf.Approximately(vanillaSwing, 1f));
            var ball = EventPhysics.PreviewBall;
            var driver = ChaosRules.On(ChaosKey.Driver);
            // The club is only queried when a custom or driver preview could be used. Otherwise
            // FULL stands in, which can never make tunedDriver true.
            var swing = player != null && ball != null && (customPreview || driver) ?
                Club(player) : SwingType.FULL;
            var tunedDriver = swing == SwingType.DRIVER && driver;
            if (player == null || ball == null || (!customPreview && !tunedDriver) || (___isLockedOn && !backwards) ||
                player.SwingPitch <= 0f)
            {
                // Restores the vanilla point count, which an earlier custom trace may have
                // changed, before handing drawing back to the original.
                if (___points is not null && ___lineRenderer.positionCount != ___points.Length)
                    ___lineRenderer.positionCount = ___points.Length;
                return true;
            }

            var entity = ball.AsEntity;
            // In custom mode, when not charging, the preview shows a full-power shot. While
            // charging, it follows the live charge.
            var charge = customPreview && !player.IsChargingSwing ? 1f : player.SwingNormalizedPower;
            // Launch speed times the swing power rule and the size boost. For example, a base of
            // 40 with SwingPower 1.2 and a size factor of 1.5 gives 40 × 1.8 = 72.
            var speed = LaunchSpeed(entity.AsHittable, false, swing, charge) *
                        BallLaunchPower(vanillaSwing, player);
            // The aim direction's speed is added to the ball's current velocity after
            // EventPhysics.ShotDirection has processed it.
            var velocity = EventPhysics.ShotDirection(entity.Rigidbody.linearVelocity) +
                           ___direction.normalized * speed;
            var settings = GameManager.GolfBallSettings;
            var drag = settings.LinearAirDragFactor;
            if (swing == SwingType.JUMBO_BURGER_GIANT) drag = settings.JumboBurgerGiantSwingLinearAirDragFactor;
            // The rocket driver's drag is divided by the square of DriverPower, taken as at least
            // 1. DriverPower 2 leaves a quarter of the drag.
            if (swing == SwingType.DRIVER)
            {
                var power = tunedDriver ? Mathf.Max(1f, ChaosRules.Value(ChaosKey.DriverPower)) : 1f;
                drag = settings.RocketDriverSwingLinearAirDragFactor / (power * power);
            }
            drag *= EventPhysics.SwingDragScale(player);
            // Wind is zero for balls that the golf ball's flag marks as unaffected by wind.
            var wind = WindAffected(ball) ? WindManager.Wind : Vector3.zero;
            var factors = BallSettings(entity.AsHittable).Wind;
            var start = ball.transform.position;
            // The custom preview may use all 257 points, while the driver-only case uses 97.
            // Resized or moon shots use adaptive substeps and sphere casts. The length budget is
            // the vanilla distance times the player scale.
            var count = Trace(start, velocity, EventPhysics.ShotGravity(Physics.gravity, player),
                Time.fixedDeltaTime, drag, tunedDriver, wind, factors.WindFactor, factors.CrossWindFactor,
                (int)GameManager.LayerSettings.BallGroundableMask, customPreview ? path.Length : 97,
                resized || ChaosEvents.Active(ChaosEvent.Moon), ball.Collider.bounds.extents.y,
                ___distance * scale);
            ___lineRenderer.positionCount = count;
            // The trace is computed from the ball's position, then shifted so it starts at the
            // preview origin, plus the scaled 0.025 lift the vanilla preview uses.
            var offset = ___worldOrigin - start + Vector3.up * (0.025f * scale);
            for (var i = 0; i < count; i++)
                ___lineRenderer.SetPosition(i, path[i] + offset);
            return false;
        }

        /// <summary>
        /// Steps the ball forward in fixed steps and writes the points into path. It stops at a NaN
        /// or infinite position, at the first ground hit, or once the summed segment length reaches
        /// remaining. It returns how many points were written, and that count is at least 1 because
        /// the start point is always written.
        /// </summary>
        static int Trace(Vector3 position, Vector3 velocity, Vector3 gravity, float dt, float drag, bool tunedDriver,
            Vector3 wind, float windFactor, float crossWindFactor, int groundMask, int limit, bool moon, float radius,
            float remaining)
        {
            // Rough flight-time estimate. With velocity.y 20 and gravity 9.81 it gives (40 + 8) /
            // 9.81 ≈ 4.9 s. The 0.01 floor avoids dividing by zero or negative gravity.
            var arc = (2f * Mathf.Max(0f, velocity.y) + 8f) / Mathf.Max(0.01f, -gravity.y);
            // Spreads the estimated flight over the available points. With limit 257 and dt 0.02
            // there are 5.12 s of points: 4.9 s needs 1 substep per point, which is clamped up to
            // 4, while moon gravity of 1.62 gives 29.6 s, which needs 6 substeps.
            var substeps = moon ? Mathf.Clamp(Mathf.CeilToInt(arc / ((limit - 1) * dt)), 4, 256) : 4;
            var count = 1;
            path[0] = position;
            for (var i = 1; i < limit; i++)
            {
                for (var step = 0; step < substeps; step++)
                {
                    velocity += gravity * dt;
                    // Splits the wind into the part along the velocity and the part across it.
                    // Each part is weighted by its own factor, giving the velocity relative to the
                    // air.
                    var along = Vector3.Project(wind, velocity);
                    var relative = velocity - along * windFactor - (wind - along) * crossWindFactor;
                    var dragAccel = Mathf.Max(0f, drag * relative.sqrMagnitude * dt);
                    // Drag removes a fraction of the relative velocity that grows with its square.
                    // For a tuned driver the fraction is capped at 0.95, the same cap Bound
                    // applies in flight, so one substep cannot reverse the relative motion.
                    velocity -= relative * (tunedDriver ? Mathf.Min(0.95f, dragAccel) : dragAccel);
                    position += velocity * dt;
                }
                if (float.IsNaN(position.sqrMagnitude) || float.IsInfinity(position.sqrMagnitude)) break;
                var from = path[count - 1];
                var delta = position - from;
                var length = delta.magnitude;
                // The segment that reaches the remaining length is shortened to end exactly there.
                // With 3 units left and a segment of 5, delta is scaled by 0.6.
                var truncate = length >= remaining && length > 0f;
                if (truncate)
                {
                    delta *= remaining / length;
                    position = from + delta;
                }
                // For moon or resized shots while descending, the sphere cast uses the ball's half
                // height, so the stop point reflects the ball's body rather than its center line.
                // All other segments use a plain line cast.
                if (moon && radius > 0f && delta.y < 0f ?
                    Physics.SphereCast(from, radius, delta.normalized, out var hit, delta.magnitude, groundMask,
                        QueryTriggerInteraction.Ignore) :
                    Physics.Linecast(from, position, out hit, groundMask, QueryTriggerInteraction.Ignore))
                {
                    // Any hit ends the arc at the contact point, so the line never passes through
                    // ground.
                    path[count++] = hit.point;
                    break;
                }
                path[count++] = position;
                if (truncate) break;
                remaining -= length;
            }
            return count;
        }
    }

    [HarmonyPatch(typeof(PlayerInfo), "RpcInformOfBlownAirhorn")]
    static class HostHornReaction
    {
        /// <summary>
        /// On the server, if the inventory argument has the Horn variant enabled, the receiving
        /// player is aiming, has a golfer, and is not that inventory's player's teammate, the
        /// receiving golfer's boost window opens, just as the client-side reaction does.
        /// </summary>
        static void Prefix(PlayerInfo __instance, PlayerInventory __0)
        {
            if (NetworkServer.active && __0 != null && ItemVariants.Enabled(__0, ChaosKey.Horn) &&
                __instance.NetworkedIsAimingSwing && __instance.AsGolfer != null &&
                !__instance.IsTeammateOf(__0.PlayerInfo))
                horn.GetOrCreateValue(__instance.AsGolfer).Until = Time.time + 1.5f;
        }
    }

    /// <summary>
    /// Last scale that ApplyCharacterScale was run for. The default of 1 matches an unscaled
    /// player.
    /// </summary>
    sealed class EffectiveSize { internal float Factor = 1f; }
    /// <summary>
    /// Holds entries only while a player's scale differs from 1. UpdateCoffee adds and removes
    /// them.
    /// </summary>
    static readonly ConditionalWeakTable<PlayerMovement, EffectiveSize> sizes = new();
    static readonly MethodInfo ApplyScale =
        AccessTools.Method(typeof(PlayerMovement), "ApplyCharacterScale");

    [HarmonyPatch(typeof(PlayerMovement), "InformDrankCoffee")]
    static class Drink
    {
        /// <summary>
        /// Only the local player's movement starts the coffee effect here.
        /// </summary>
        static void Postfix(PlayerMovement __instance)
        {
            if (__instance.isLocalPlayer)
                ChaosCoffee.Start(__instance, false);
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.GetEffectiveCharacterScale))]
    static class PersonalSize
    {
        /// <summary>
        /// Every caller of GetEffectiveCharacterScale sees this result: the coffee size while
        /// coffee is active, times the global size factor, then passed through
        /// SizeEvents.PlayerSize. The hit box, camera and reach patches all depend on this one
        /// value.
        /// </summary>
        static void Postfix(PlayerMovement __instance, ref float __result)
        {
            var scale = ChaosCoffee.Active(__instance) ? ChaosRules.Value(ChaosKey.CoffeeSize) : 1f;
            __result = SizeEvents.PlayerSize(__instance, __result * SizeFactor(), scale);
        }
    }
    /// <summary>
    /// Per-golfer cache of the held club, its mesh renderer, the club tip in renderer space, the
    /// tip's offset in golfer space at scale 1, the giant form's finger transform, and whether that
    /// offset has been captured.
    /// </summary>
    sealed class ClubAddress
    { internal Equipment Equipment; internal MeshRenderer Renderer; internal Vector3 Tip, Offset; internal Transform Finger; internal bool HasAddress; }
    static readonly ConditionalWeakTable<PlayerGolfer, ClubAddress> addresses = new();

    /// <summary>
    /// Current scale relative to the stock giant-form scale, so the burger hit box settings apply
    /// unchanged at exactly that size. With a giant-form scale of 2, a current scale of 3 gives
    /// 1.5.
    /// </summary>
    static float BurgerBoxScale(float scale) =>
        scale / GameManager.ItemSettings.JumboBurgerGiantFormScale;

    /// <summary>
    /// Local center of the swing hit box. It scales the settings center by the player scale. While
    /// a club is held, x and z come from the club tip captured while aiming, so the hit box sits
    /// under the club head while y keeps the settings value.
    /// </summary>
    static Vector3 StrikeOffset(PlayerGolfer golfer)
    {
        var player = golfer.PlayerInfo;
        var scale = player.Movement.GetEffectiveCharacterScale();
        var settings = GameManager.GolfSettings;
        if (player.IsInJumboBurgerGiantForm)
            return GameManager.ItemSettings.JumboBurgerSwingHitBoxLocalCenter * BurgerBoxScale(scale);
        var offset = settings.SwingHitBoxLocalCenter * scale;
        var club = player.RightHandEquipmentSwitcher?.CurrentEquipment;
        if (club == null || club.Type is not (EquipmentType.GOLF_CLUB or EquipmentType.GOLF_CLUB_DRIVER)) return offset;
        var address = addresses.GetOrCreateValue(golfer);
        // The cache is rebuilt when the club changes or its renderer is missing or inactive.
        // Rebuilding clears HasAddress, so an old club's offset is never used.
        if (club != address.Equipment || address.Renderer == null || !address.Renderer.gameObject.activeInHierarchy)
        {
            address.Equipment = club;
            address.Renderer = club.GetComponentInChildren<MeshRenderer>();
            address.HasAddress = false;
            if (address.Renderer == null) return offset;
            var bounds = address.Renderer.localBounds;
            // Picks the longest axis of the mesh bounds. A size of (0.1, 1.2, 0.1) selects axis 1.
            var axis = bounds.size.x > bounds.size.y ? 0 : 1;
            if (bounds.size.z > bounds.size[axis]) axis = 2;
            var tip = bounds.center;
            // The club pivot is projected onto that axis, and the tip is the bounds end farther
            // from it. With the pivot at 0.05, min at -0.1 and max at 1.1, max is 1.05 away and
            // min is 0.15 away, so the tip is max.
            var local = address.Renderer.transform.InverseTransformPoint(club.transform.position)[axis];
            tip[axis] = Mathf.Abs(bounds.max[axis] - local) > Mathf.Abs(bounds.min[axis] - local)
                ? bounds.max[axis] : bounds.min[axis];
            address.Tip = tip;
        }
        // The offset is only captured while aiming and before charging or swinging, so it stays
        // fixed through the swing itself.
        if (golfer.IsAimingSwing && !golfer.IsChargingSwing && !golfer.IsSwinging)
        {
            var world = address.Renderer.transform.TransformPoint(address.Tip);
            var local = golfer.transform.InverseTransformPoint(world);
            // Stored at scale 1, so a later scale change multiplies it back correctly.
            address.Offset = local / scale;
            address.HasAddress = true;
        }
        if (address.HasAddress)
        {
            offset.x = address.Offset.x * scale;
            offset.z = address.Offset.z * scale;
        }
        return offset;
    }

    /// <summary>
    /// Moves the preview's start point. In giant form it uses the R_Index4 finger, or the strike
    /// point when that finger is missing. Otherwise it applies only when there is no target, a club
    /// offset has been captured and the player is resized. The y value is clamped to 0 or above,
    /// keeping the point at or above the golfer's origin.
    /// </summary>
    internal static Vector3 PreviewContact(Vector3 origin, PlayerGolfer golfer, Hittable target)
    {
        if (!FenviTec.ModActive) return origin;
        if (golfer.PlayerInfo.IsInJumboBurgerGiantForm)
        {
            var giant = addresses.GetOrCreateValue(golfer);
            // The finger lookup searches inactive children too and runs only until the finger is
            // found. Later calls reuse the cached transform.
            if (giant.Finger == null)
                giant.Finger = golfer.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "R_Index4");
            return giant.Finger != null ? giant.Finger.position : golfer.transform.TransformPoint(StrikeOffset(golfer));
        }
        if (target != null || !addresses.TryGetValue(golfer, out var address) || !address.HasAddress) return origin;
        var scale = golfer.PlayerInfo.Movement.GetEffectiveCharacterScale();
        if (Mathf.Approximately(scale, 1f)) return origin;
        var offset = address.Offset * scale;
        offset.y = Mathf.Max(0f, offset.y);
        return golfer.transform.TransformPoint(offset);
    }

    [HarmonyPatch(typeof(PlayerGolfer), "GetSwingHitBox")]
    static class ScaledSwing
    {
        /// <summary>
        /// Only resized players or giants are changed. The box center moves to the strike offset
        /// and its size follows the scale, but the original orientation is kept.
        /// </summary>
        static void Postfix(PlayerGolfer __instance, ref Box __result)
        {
            if (!FenviTec.ModActive) return;
            var scale = __instance.PlayerInfo.Movement.GetEffectiveCharacterScale();
            var burger = __instance.PlayerInfo.IsInJumboBurgerGiantForm;
            if (!burger && Mathf.Approximately(scale, 1f)) return;
            var size = burger ? GameManager.ItemSettings.JumboBurgerSwingHitBoxSize * BurgerBoxScale(scale) :
                GameManager.GolfSettings.SwingHitBoxSize * scale;
            __result = new Box(__instance.transform.TransformPoint(StrikeOffset(__instance)), size, __result.orientation);
        }
    }

    [HarmonyPatch]
    static class PlayerSwingReach
    {
        /// <summary>
        /// Patches the preview's local update function inside OnBUpdate and the MoveNext of the
        /// SwingRoutine iterator. Both run the box overlap that finds swing targets.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return Expansion.LocalFunction(typeof(PlayerGolfer), "OnBUpdate", "UpdateSwingTrajectoryPreview");
            yield return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PlayerGolfer), "SwingRoutine"));
        }

        /// <summary>
        /// Each OverlapBoxNonAlloc call is replaced by Overlap, which takes the same six arguments
        /// plus the golfer. In PlayerGolfer's own method, argument 0 is the golfer. In the iterator
        /// class the golfer is read from its single PlayerGolfer field, and Single throws if there
        /// is not exactly one.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase original)
        {
            var overlap = AccessTools.Method(typeof(Physics), nameof(Physics.OverlapBoxNonAlloc),
                [typeof(Vector3), typeof(Vector3), typeof(Collider[]), typeof(Quaternion), typeof(int), typeof(QueryTriggerInteraction)]);
            var golfer = original.DeclaringType == typeof(PlayerGolfer) ? null :
                original.DeclaringType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Single(f => f.FieldType == typeof(PlayerGolfer));
            foreach (var instruction in code)
            {
                if (!instruction.Calls(overlap)) { yield return instruction; continue; }
                // The labels move onto the first inserted instruction, so branches that targeted
                // the removed call still land on the replacement.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                if (golfer != null) yield return new CodeInstruction(OpCodes.Ldfld, golfer);
                yield return CodeInstruction.Call(typeof(PlayerSwingReach), nameof(Overlap));
            }
        }

        /// <summary>
        /// Shared buffer that doubles whenever a query fills it, so every candidate is returned.
        /// </summary>
        static Collider[] candidates = new Collider[16];

        /// <summary>
        /// The vanilla results come first. When player collision is on and the buffer has room, the
        /// box is widened toward the golfer's centerline and forward to reach front. Smaller
        /// players whose hittable collider lies within front horizontally are appended. Example:
        /// local x 0.6, half x 0.4, local z 0.5, half z 0.3 gives front 1.0 and behind 0.2, so x
        /// spans -0.4 to 1.0 and z spans 0.2 to 1.0.
        /// </summary>
        static int Overlap(Vector3 center, Vector3 half, Collider[] hits, Quaternion rotation, int mask,
            QueryTriggerInteraction triggers, PlayerGolfer golfer)
        {
            var vanilla = Physics.OverlapBoxNonAlloc(center, half, hits, rotation, mask, triggers);
            if (!FenviTec.ModActive || !MatchSetupRules.GetValueAsBool(MatchSetupRules.Rule.PLAYER_COLLISION) ||
                vanilla == hits.Length)
                return vanilla;
            var scale = golfer.PlayerInfo.Movement.GetEffectiveCharacterScale();
            var local = Quaternion.Inverse(rotation) * (center - golfer.transform.position);
            var sideways = Mathf.Abs(local.x);
            var front = Mathf.Abs(local.x) + half.x;
            var behind = Mathf.Max(0f, front - local.z - half.z);
            // A box already centered on the golfer's line and reaching front needs no widening, so
            // the vanilla result stands.
            if (sideways <= 0f && behind <= 0f) return vanilla;
            center -= rotation * Vector3.right * (Mathf.Sign(local.x) * sideways * 0.5f);
            center += rotation * Vector3.forward * (behind * 0.5f);
            half.x += sideways * 0.5f;
            half.z += behind * 0.5f;
            int count;
            // The mask keeps only the layer of the golfer's own hittable collider, so the wider
            // query looks only at player colliders that were already allowed.
            var players = mask & (1 << golfer.PlayerInfo.Movement.HittableCollider.gameObject.layer);
            while ((count = Physics.OverlapBoxNonAlloc(center, half, candidates, rotation, players, triggers)) == candidates.Length)
                Array.Resize(ref candidates, candidates.Length * 2);
            for (var i = 0; i < count && vanilla < hits.Length; i++)
            {
                var collider = candidates[i];
                var other = collider.GetComponentInParent<PlayerMovement>();
                // Rejects non-players, the golfer itself, colliders other than a player's hittable
                // collider, players as large as or larger than the golfer, and colliders the
                // vanilla query already found.
                if (!other || other == golfer.PlayerInfo.Movement || collider != other.HittableCollider ||
                    other.GetEffectiveCharacterScale() >= scale || Array.IndexOf(hits, collider, 0, vanilla) >= 0)
                    continue;
                var nearest = collider.ClosestPoint(golfer.transform.position);
                var horizontal = Vector3.ProjectOnPlane(nearest - golfer.transform.position, golfer.transform.up);
                if (horizontal.sqrMagnitude <= front * front)
                    hits[vanilla++] = collider;
            }
            // Clears the used slots so the static buffer does not keep colliders alive between
            // calls.
            Array.Clear(candidates, 0, count);
            return vanilla;
        }
    }

    [HarmonyPatch(typeof(PlayerGolfer), nameof(PlayerGolfer.ServerReturnBallToPlayer))]
    static class ReturnBallAtClub
    {
        /// <summary>
        /// When resized, the returned ball is placed under the club's strike point, keeping the
        /// vanilla height. PersonalEquipment.ClearGround then adjusts it for the golfer's own ball.
        /// </summary>
        static Vector3 Position(Vector3 vanilla, PlayerGolfer golfer)
        {
            if (!FenviTec.ModActive || Mathf.Approximately(golfer.PlayerInfo.Movement.GetEffectiveCharacterScale(), 1f))
                return vanilla;
            var offset = StrikeOffset(golfer);
            offset.y = 0f;
            var position = golfer.transform.TransformPoint(offset);
            position.y = vanilla.y;
            return PersonalEquipment.ClearGround(golfer.OwnBall, position);
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Inserts right before the first store to local 0, so the value being stored passes
            // through Position with the golfer. If the match fails, ThrowIfInvalid raises an error
            // at patch time.
            return new CodeMatcher(code)
                .MatchForward(false, new CodeMatch(OpCodes.Stloc_0))
                .ThrowIfInvalid("Returned ball position not found")
                .Insert(new CodeInstruction(OpCodes.Ldarg_0),
                    CodeInstruction.Call(typeof(ReturnBallAtClub), nameof(Position)))
                .InstructionEnumeration();
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.GetOrbitCameraSubjectLocalBounds))]
    static class GolferCameraBounds
    {
        /// <summary>
        /// With the mod on, the orbit camera bounds come from the default upright collider scaled
        /// to the effective size, in place of the original calculation.
        /// </summary>
        static bool Prefix(PlayerMovement __instance, CapsuleColliderSettings ___uprightColliderDefaultSettings,
            ref Bounds __result)
        {
            if (!FenviTec.ModActive) return true;
            __result = ___uprightColliderDefaultSettings.Scale(__instance.GetEffectiveCharacterScale()).ToLocalBounds();
            return false;
        }
    }

    /// <summary>
    /// GolferBody for each player that has been seen at a scale other than 1. It stays after the
    /// scale returns to 1, so Postfix can apply 1 to restore it.
    /// </summary>
    static readonly ConditionalWeakTable<PlayerMovement, GolferPhysicsScale.GolferBody> bodies = new();

    [HarmonyPatch(typeof(PlayerMovement), "ApplyCharacterScale")]
    static class RefreshGolferCamera
    {
        /// <summary>
        /// Registers the body once, on the first ApplyCharacterScale call where the scale differs
        /// from 1, and only when both colliders and a rigidbody are present.
        /// </summary>
        static void Prefix(PlayerMovement __instance, CapsuleCollider ___uprightCollider, CapsuleCollider ___divingCollider)
        {
            if (FenviTec.ModActive && ___uprightCollider && ___divingCollider &&
                ___uprightCollider.attachedRigidbody && __instance.GetEffectiveCharacterScale() != 1f &&
                !bodies.TryGetValue(__instance, out _))
                bodies.Add(__instance, new(___uprightCollider.attachedRigidbody, [___uprightCollider, ___divingCollider]));
        }

        static void Postfix(PlayerMovement __instance)
        {
            // Uses 1 when the mod is off, so a registered body and any ice block return to their
            // normal size.
            var scale = FenviTec.ModActive ? __instance.GetEffectiveCharacterScale() : 1f;
            if (bodies.TryGetValue(__instance, out var body))
                body.Apply(scale);
            var hit = __instance.PlayerInfo?.AsHittable;
            if (hit != null && hit.IceBlock != null) IceVolume.Resize(hit.IceBlock, hit, scale);
            // The orbit camera is refreshed only when it is tracking this player, so its framing
            // follows the new size.
            if (CameraModuleController.TryGetOrbitModule(out var orbit) && orbit.Subject == __instance.transform)
                orbit.SetSubjectLocalBounds(__instance.GetOrbitCameraSubjectLocalBounds());
        }
    }

    /// <summary>
    /// The scale used by the camera patches: a player's effective scale, a cart's dimension factor,
    /// or 1 for any other subject.
    /// </summary>
    internal static float OrbitGolferScale(OrbitCameraModule orbit)
    {
        if (FenviTec.ModActive && orbit.Subject != null && orbit.Subject.TryGetComponent(out PlayerMovement golfer))
            return golfer.GetEffectiveCharacterScale();
        if (FenviTec.ModActive && orbit.Subject != null && orbit.Subject.GetComponentInParent<GolfCartMovement>() is { } cart)
            return CartDimensions.Factor(cart);
        return 1f;
    }

    [HarmonyPatch(typeof(OrbitCameraModule), nameof(OrbitCameraModule.GetFovCorrectedDistance))]
    static class GolferOrbitDistance
    {
        /// <summary>
        /// Only the distance beyond targetDistanceRaw is scaled. For example, raw 5, requested 8
        /// and scale 0.5 give 5 + 1.5 = 6.5. For a small local golfer aiming with a ball, the
        /// distance is kept at least four times the ball's bounds half-diagonal.
        /// </summary>
        static void Prefix(OrbitCameraModule __instance, ref float __0, float ___targetDistanceRaw)
        {
            var scale = OrbitGolferScale(__instance);
            if (scale == 1f) return;
            __0 = ___targetDistanceRaw + (__0 - ___targetDistanceRaw) * scale;
            var golfer = GameManager.LocalPlayerAsGolfer;
            if (scale < 1f && golfer && golfer.transform == __instance.Subject && golfer.IsAimingSwing &&
                golfer.OwnBall != null)
                __0 = Mathf.Max(__0, golfer.OwnBall.Collider.bounds.extents.magnitude * 4f);
        }
    }

    [HarmonyPatch(typeof(OrbitCameraModule), nameof(OrbitCameraModule.GetCurrentTargetTrackedPoint))]
    static class AimOffset
    {
        /// <summary>
        /// Scales the camera-space tracking offset each time it is loaded, so the aim point follows
        /// the golfer's size.
        /// </summary>
        static Vector3 Scaled(Vector3 offset, OrbitCameraModule orbit) => offset * OrbitGolferScale(orbit);

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var offset = AccessTools.Field(typeof(OrbitCameraModule), "cameraSpaceTrackingOffset");
            foreach (var instruction in code)
            {
                yield return instruction;
                if (instruction.LoadsField(offset))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(AimOffset), nameof(Scaled));
                }
            }
        }
    }

    [HarmonyPatch(typeof(CameraModuleController), "UpdateCamera")]
    static class CameraClip
    {
        /// <summary>
        /// previous is the camera whose near plane was changed, native is its original value, and
        /// applied is the value that was set.
        /// </summary>
        static Camera previous;
        static float native, applied;

        static void Prefix(Camera ___camera)
        {
            var scale = CameraModuleController.CurrentModule is OrbitCameraModule orbit ?
                OrbitGolferScale(orbit) : 1f;
            // Restores the plane when the camera changes or the subject is no longer small, but
            // only if it still holds the applied value, so a value set elsewhere is kept.
            if (previous != null && (previous != ___camera || scale >= 1f))
            {
                if (Mathf.Approximately(previous.nearClipPlane, applied)) previous.nearClipPlane = native;
                previous = null;
            }
            if (scale >= 1f || ___camera == null) return;
            // native is read again on first use, or whenever the plane no longer equals applied,
            // which means something else has set it.
            if (previous == null || !Mathf.Approximately(___camera.nearClipPlane, applied)) native = ___camera.nearClipPlane;
            previous = ___camera;
            // The near plane scales with the subject, with a floor of 0.0001. A native of 0.3 at
            // scale 0.1 gives 0.03.
            applied = Mathf.Max(0.0001f, native * scale);
            ___camera.nearClipPlane = applied;
        }
    }

    [HarmonyPatch]
    static class OrbitCollisionPadding
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(OrbitCameraModule), "PhysicsCorrectTargetDistance");
            yield return AccessTools.Method(typeof(OrbitCameraModule), "PhysicsCorrectViewPlaneOffset");
        }

        /// <summary>
        /// Uses min(1, scale), so collision padding shrinks for small subjects and never grows for
        /// large ones.
        /// </summary>
        static float Padding(float padding, OrbitCameraModule orbit) =>
            padding * Mathf.Min(1f, OrbitGolferScale(orbit));

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            foreach (var instruction in code)
            {
                yield return instruction;
                // Every float constant equal to 0.3 in the two target methods is treated as the
                // padding and multiplied through Padding.
                if (instruction.opcode == OpCodes.Ldc_R4 && (float)instruction.operand == 0.3f)
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(OrbitCollisionPadding), nameof(Padding));
                }
            }
        }
    }

    [HarmonyPatch(typeof(OrbitCameraModule), "GetCurrentTargetTrackedPoint")]
    static class GolferOrbitHeight
    {
        static float PitchOffset(AnimationCurve curve, float pitch, OrbitCameraModule orbit) =>
            curve.Evaluate(pitch) * OrbitGolferScale(orbit);

        /// <summary>
        /// Finds the first load of the pitch curve, then the next Evaluate call, and replaces that
        /// call with PitchOffset. The this argument is inserted just before it, so the curve and
        /// pitch already on the stack are passed along with the orbit module.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var curve = AccessTools.Field(typeof(OrbitCameraModule), "subjectYOffsetPitchCurve");
            var evaluate = AccessTools.Method(typeof(AnimationCurve), nameof(AnimationCurve.Evaluate));
            return new CodeMatcher(code)
                .MatchForward(false, new CodeMatch(i => i.LoadsField(curve)))
                .ThrowIfInvalid("Orbit camera height curve was not found")
                .MatchForward(false, new CodeMatch(i => i.Calls(evaluate)))
                .ThrowIfInvalid("Orbit camera height evaluation was not found")
                .SetInstruction(CodeInstruction.Call(typeof(GolferOrbitHeight), nameof(PitchOffset)))
                .Insert(new CodeInstruction(OpCodes.Ldarg_0))
                .InstructionEnumeration();
        }
    }

    [HarmonyPatch(typeof(PlayerShaderDataManager), "Update")]
    static class GolferFade
    {
        /// <summary>
        /// For a player between 0 and 1 in scale, the fade marker is pushed along the camera ray so
        /// its distance from the camera is divided by the scale. At scale 0.5, a point 2 m away
        /// moves to 4 m. The w component is kept.
        /// </summary>
        static Vector4 FadePosition(Vector4 position, PlayerInfo player)
        {
            if (!FenviTec.ModActive || !player || !GameManager.Camera) return position;
            var scale = player.Movement.GetEffectiveCharacterScale();
            if (scale >= 1f || scale <= 0f) return position;
            var camera = GameManager.Camera.transform.position;
            var subject = player.transform.position + Vector3.up * (0.5f * scale);
            var marker = camera + (subject - camera) / scale;
            return new Vector4(marker.x, marker.y, marker.z, position.w);
        }

        /// <summary>
        /// Before each store of a Vector4 into an array, a player is pushed and the value is passed
        /// through FadePosition. The first store uses the local player and later ones use local
        /// slot 5. It throws unless exactly two stores were found.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var stores = 0;
            foreach (var instruction in code)
            {
                if (instruction.opcode == OpCodes.Stelem && Equals(instruction.operand, typeof(Vector4)))
                {
                    if (stores++ == 0) yield return CodeInstruction.Call(typeof(GameManager), "get_LocalPlayerInfo");
                    else yield return new CodeInstruction(OpCodes.Ldloc_S, (byte)5);
                    yield return CodeInstruction.Call(typeof(GolferFade), nameof(FadePosition));
                }
                yield return instruction;
            }
            if (stores != 2) throw new InvalidOperationException("Unexpected player shader position stores.");
        }
    }

    [HarmonyPatch(typeof(GameplayCameraManager), "UpdateCameraDistanceAddition")]
    static class BurgerCameraDistance
    {
        /// <summary>
        /// Removes the giant form's extra camera distance whenever the orbit subject is a player,
        /// leaving vanilla for other subjects.
        /// </summary>
        static float BurgerOffset(float vanilla, OrbitCameraModule orbit)
        {
            return FenviTec.ModActive && orbit.Subject != null && orbit.Subject.TryGetComponent<PlayerMovement>(out _) ? 0f : vanilla;
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var offset = AccessTools.Field(typeof(GameplayCameraManager), "jumboBurgerGiantFormCameraDistanceAddition");
            foreach (var instruction in code)
            {
                yield return instruction;
                if (instruction.LoadsField(offset))
                {
                    // Argument 1 is passed as the orbit module after the field value.
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return CodeInstruction.Call(typeof(BurgerCameraDistance), nameof(BurgerOffset));
                }
            }
        }
    }

    /// <summary>
    /// Scale at which a player entered giant form. The entry is removed once growth is complete or
    /// when the form changes.
    /// </summary>
    static readonly ConditionalWeakTable<PlayerMovement, BurgerGrowth> burgerGrowth = new();

    sealed class BurgerGrowth { internal float Start; }

    /// <summary>
    /// Returns 1 when Burger is not configured. Otherwise it ramps from 1 to the configured speed
    /// as growth progresses on a log scale. With start 1, target 4 and current 2, progress is
    /// ln2/ln4 = 0.5, so a speed of 1.5 gives 1.5^0.5 ≈ 1.22.
    /// </summary>
    internal static float BurgerSpeed(float vanilla, PlayerMovement movement)
    {
        if (!FenviTec.ModActive) return vanilla;
        if (!ChaosRules.Configured(ChaosKey.Burger)) return 1f;
        var affected = ItemVariants.ForUse(ChaosKey.Burger, movement.PlayerInfo.JumboBurgerGiantFormItemUseId);
        var speed = ChaosRules.Value(affected ? ChaosKey.GiantSpeed : ChaosKey.RegularBurgerSpeed);
        if (!burgerGrowth.TryGetValue(movement, out var growth)) return speed;
        var target = GameManager.ItemSettings.JumboBurgerGiantFormScale *
                     (affected ? ChaosRules.Value(ChaosKey.GiantSize) : 1f);
        var current = movement.GetEffectiveCharacterScale();
        // A missing start scale or a target of 1 would leave the logarithm undefined or zero, so
        // full speed is returned.
        if (growth.Start <= 0f || Mathf.Approximately(target, 1f)) return speed;
        var progress = Mathf.Clamp01(Mathf.Log(current / growth.Start) / Mathf.Log(target));
        if (progress >= 0.9999f)
        {
            burgerGrowth.Remove(movement);
            return speed;
        }
        return Mathf.Pow(speed, progress);
    }

    [HarmonyPatch(typeof(PlayerInfo), nameof(PlayerInfo.LocalPlayerActivateJumboBurgerGiantForm))]
    static class RefillBurger
    {
        /// <summary>
        /// Re-activating while already a visible giant only resets the remaining time, to the
        /// duration times GiantDuration when that variant applies. The original method is skipped.
        /// </summary>
        static bool Prefix(PlayerInfo __instance)
        {
            if (!__instance.IsInJumboBurgerGiantForm || !__instance.Movement.IsVisible || !ChaosRules.Configured(ChaosKey.Burger))
                return true;
            var duration = GameManager.ItemSettings.JumboBurgerGiantFormDuration;
            if (ItemVariants.ForUse(ChaosKey.GiantDuration, __instance.JumboBurgerGiantFormItemUseId))
                duration *= ChaosRules.Value(ChaosKey.GiantDuration);
            __instance.NetworkjumboBurgerGiantFormRemainingTime = duration;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerInfo), "OnIsInJumboBurgerGiantFormChanged")]
    static class BurgerGrowthStart
    {
        /// <summary>
        /// __1 is the new form value. The old entry is always cleared, so leaving the form ends the
        /// ramp and entering it starts from the current scale.
        /// </summary>
        static void Prefix(PlayerInfo __instance, bool __1)
        {
            var movement = __instance.Movement;
            if (!movement) return;
            burgerGrowth.Remove(movement);
            if (__1 && FenviTec.ModActive)
                burgerGrowth.GetOrCreateValue(movement).Start = movement.GetEffectiveCharacterScale();
        }
    }

    [HarmonyPatch(typeof(EquipmentSwitcher), nameof(EquipmentSwitcher.SetEquipment))]
    static class BurgerHandEquipment
    {
        static void Prefix(ref EquipmentType __0, PlayerInfo ___owner)
        {
            // With the mod on, a giant's golf club request is replaced with no equipment.
            if (__0 == EquipmentType.GOLF_CLUB && ___owner != null && ___owner.IsInJumboBurgerGiantForm && FenviTec.ModActive)
                __0 = EquipmentType.None;
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "InformIsInJumboBurgerGiantFormChanged")]
    static class RefreshBurgerHands
    {
        static readonly Action<PlayerInventory> UpdateHands =
            AccessTools.MethodDelegate<Action<PlayerInventory>>(
                AccessTools.Method(typeof(PlayerInventory), "LocalPlayerUpdateEquipmentSwitchers"));

        static void Postfix(PlayerInventory __instance)
        {
            // For the local player, re-runs the inventory's private switcher update after the form
            // change.
            if (__instance.isLocalPlayer && FenviTec.ModActive) UpdateHands(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerInfo), "CanEnterGolfCart")]
    static class GiantCartEntry
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var giant = AccessTools.Field(typeof(PlayerInfo), "isInJumboBurgerGiantForm");
            foreach (var instruction in instructions)
            {
                // Every read of the giant-form field becomes a call to
                // ChaosTuning.BlockGiantSelection, which takes the PlayerInfo the field load would
                // have consumed. The instruction is changed in place, so its labels stay.
                if (instruction.LoadsField(giant))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(ChaosTuning), nameof(ChaosTuning.BlockGiantSelection));
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.CanSelectItemAt))]
    static class GiantSlotSelection
    {
        static void Postfix(PlayerInventory __instance, int __0, ref bool __result)
        {
            // Can only veto a selection the original allowed, and only for a player in giant form.
            if (__result && __instance.PlayerInfo.IsInJumboBurgerGiantForm)
                __result = !ChaosTuning.BlockGiantItem(__instance.PlayerInfo, ItemVariants.ItemAt(__instance, __0));
        }
    }

    [HarmonyPatch(typeof(PlayerInventory), "CanUseEquippedItem")]
    static class GiantEquippedItem
    {
        static void Postfix(PlayerInventory __instance, InventorySlot __2, ref bool __result)
        {
            // Narrows the original result in the same way for the equipped slot's item type.
            if (__result) __result = !ChaosTuning.BlockGiantItem(__instance.PlayerInfo, __2.itemType);
        }
    }

    /// <summary>
    /// Last size multiplier and item flag applied to a local giant, so changes can be detected.
    /// </summary>
    sealed class GiantEffect { internal float Multiplier; internal bool Items; }
    static readonly ConditionalWeakTable<PlayerMovement, GiantEffect> giants = new();
    static readonly Action<PlayerMovement, bool> ResizeGiant =
        AccessTools.MethodDelegate<Action<PlayerMovement, bool>>(
            AccessTools.Method(typeof(PlayerMovement), "ApplyJumboBurgerGiantModeScaleInstantly"));

    /// <summary>
    /// Called each frame from UpdateCoffee. Only the local giant is tracked. The first sighting
    /// just records values. A later change in GiantSize triggers an instant rescale, and a change
    /// in the item flag re-sends the form change to the inventory.
    /// </summary>
    static void RefreshGiant(PlayerMovement movement)
    {
        if (!movement.isLocalPlayer || !movement.PlayerInfo || !movement.PlayerInfo.IsInJumboBurgerGiantForm)
        {
            giants.Remove(movement);
            return;
        }
        var affected = ItemVariants.ForUse(ChaosKey.Burger, movement.PlayerInfo.JumboBurgerGiantFormItemUseId);
        var size = affected ? ChaosRules.Value(ChaosKey.GiantSize) : 1f;
        var item = affected && ChaosRules.Value(ChaosKey.GiantItems) != 0f;
        if (!giants.TryGetValue(movement, out var effect))
            giants.Add(movement, new GiantEffect { Multiplier = size, Items = item });
        else
        {
            if (effect.Multiplier != size)
            {
                effect.Multiplier = size;
                ResizeGiant(movement, true);
            }
            if (effect.Items != item)
            {
                effect.Items = item;
                movement.PlayerInfo.Inventory.InformIsInJumboBurgerGiantFormChanged();
            }
        }
    }

    [HarmonyPatch(typeof(Hittable), "OnCollisionEnter")]
    static class IceContact
    {
        static void Postfix(Hittable __instance, Collision __0)
        {
            // On the server, only when Freeze is configured and SpreadIce is nonzero.
            if (!NetworkServer.active || !ChaosRules.Configured(ChaosKey.Freeze) ||
                ChaosRules.Value(ChaosKey.SpreadIce) == 0f)
                return;
            var other = __0.collider.GetComponentInParent<Hittable>();
            if (!other || other == __instance) return;
            // If neither side is frozen, other becomes the source, and SpreadIce then returns
            // without effect.
            var source = __instance.FrozenState == FrozenState.Frozen ? __instance : other;
            var target = ReferenceEquals(source, __instance) ? other : __instance;
            // The first contact point is used, or the target's position when the collision reports
            // no contacts.
            SpreadIce(source, target, __0.contactCount > 0 ? __0.GetContact(0).point : target.transform.position);
        }
    }

    /// <summary>
    /// Converts the world origin and hit point into the target's local space and passes their
    /// distance, with fixed reflection, flag and time arguments.
    /// </summary>
    internal static void Hit(Hittable target, ItemType type, ItemUseId use, PlayerInventory owner,
        Vector3 origin, Vector3 point, Vector3 direction)
    {
        var local = target.transform;
        target.HitWithItem(type, use, local.InverseTransformPoint(point), direction,
            local.InverseTransformPoint(origin), Vector3.Distance(origin, point), owner,
            ProjectileReflectionData.NotReflected, false, true, NetworkTime.time, 0);
    }

    internal static void SpreadIce(Hittable source, Hittable target, Vector3 point)
    {
        // Spreads only from a frozen source to a different, unfrozen, freezable and living target.
        if (source == target || !target || source.FrozenState != FrozenState.Frozen ||
            target.FrozenState != FrozenState.NOT_FROZEN || !target.ItemSettings.IsAffectedByFreezeBomb ||
            target.AsEntity.IsDestroyed)
            return;
        var owner = GameManager.LocalPlayerInfo;
        // The freezer is looked up by GUID, first as the local player and then among the remote
        // players.
        if (!owner || owner.PlayerId.Guid != source.FreezerPlayerGuid)
            owner = GameManager.RemotePlayers?.FirstOrDefault(p => p && p.PlayerId.Guid == source.FreezerPlayerGuid);
        if (!owner || !ItemVariants.FrozenByStrongBomb(source))
            return;
        // Builds a fresh use ID from the freezer's GUID and the frame count, and passes it to
        // ItemVariants.CopyUse before hitting the target at the contact point with no direction.
        var use = new ItemUseId(source.FreezerPlayerGuid, Time.frameCount, ItemType.FreezeBomb);
        ItemVariants.CopyUse(use, true);
        Hit(target, ItemType.FreezeBomb, use, owner?.Inventory, point, point, Vector3.zero);
    }

    [HarmonyPatch(typeof(FreezeBombIceBlock), nameof(FreezeBombIceBlock.Initialize))]
    static class IceVolume
    {
        static readonly AccessTools.FieldRef<FreezeBombIceBlock, FrozenEntityVfx> Visual =
            AccessTools.FieldRefAccess<FreezeBombIceBlock, FrozenEntityVfx>("vfx");

        /// <summary>
        /// Sets the ice collider and its effect to the golfer's ice block size and center
        /// multiplied by scale.
        /// </summary>
        internal static void Resize(FreezeBombIceBlock ice, Hittable golfer, float scale)
        {
            var settings = golfer.ItemSettings;
            var size = settings.FreezeBombIceBlockSize * scale;
            var center = settings.FreezeBombIceBlockLocalCenter * scale;
            ice.Collider.transform.localScale = size;
            ice.Collider.transform.localPosition = center;
            var vfx = Visual(ice);
            vfx.SetScale(size);
            vfx.transform.localPosition = center;
        }

        /// <summary>
        /// A player's ice block matches the player's current scale. On the server, the block also
        /// gets a ChaosIceContact holding its source and collider, and an existing one is reused.
        /// </summary>
        static void Postfix(FreezeBombIceBlock __instance, Hittable __0)
        {
            if (FenviTec.ModActive && __0.AsEntity.IsPlayer)
                Resize(__instance, __0, __0.AsEntity.PlayerInfo.Movement.GetEffectiveCharacterScale());
            if (!NetworkServer.active) return;
            var contact = __instance.GetComponent<ChaosIceContact>() ?? __instance.gameObject.AddComponent<ChaosIceContact>();
            contact.Source = __0;
            contact.Box = __instance.Collider;
        }
    }

    [HarmonyPatch(typeof(Hittable), "HitWithItemInternal")]
    static class ElectromagnetHit
    {
        static bool Prefix(Hittable __instance, ItemType __0)
        {
            // Skips the original hit only for an ElectroMagnet hit with the Magnet rule on and a
            // target that MagnetTargets reports at rest.
            return __0 != ItemType.ElectroMagnet || !ChaosRules.On(ChaosKey.Magnet) || !MagnetTargets.AtRest(__instance.AsEntity);
        }
    }

    [HarmonyPatch(typeof(PlayerInfo), "OnIsElectromagnetShieldActiveChanged")]
    static class ShieldContact
    {
        /// <summary>
        /// When the shield turns active, an existing contact marker is restored first, so the
        /// binding that follows starts fresh.
        /// </summary>
        static void Prefix(PlayerInfo __instance)
        {
            if (__instance.IsElectromagnetShieldActive && __instance.ElectromagnetShieldCollider)
                __instance.ElectromagnetShieldCollider.GetComponent<ChaosShieldContact>()?.Restore();
        }

        static void Postfix(PlayerInfo __instance, PoolableParticleSystem ___electromagnetShieldVfx)
        {
            var collider = __instance.ElectromagnetShieldCollider;
            if (!collider) return;
            if (!__instance.IsElectromagnetShieldActive)
            {
                collider.GetComponent<ChaosShieldContact>()?.Restore();
                return;
            }
            // An active shield without its effect is still bound, with a null effect.
            if (!___electromagnetShieldVfx) Bind(__instance, null);
        }

        static void Bind(PlayerInfo owner, PoolableParticleSystem effect)
        {
            var collider = owner.ElectromagnetShieldCollider;
            var marker = collider.GetComponent<ChaosShieldContact>() ?? collider.gameObject.AddComponent<ChaosShieldContact>();
            marker.Bind(owner, collider, effect);
        }

        /// <summary>
        /// Replaces each effect Play in the change handler. While active, the effect is bound to
        /// the shield. Otherwise it is only fitted to the collider. Either way it then plays.
        /// </summary>
        static void Play(PoolableParticleSystem effect, bool autoReturn, PlayerInfo owner)
        {
            if (owner.IsElectromagnetShieldActive) Bind(owner, effect);
            else ChaosShieldContact.Fit(effect, owner.ElectromagnetShieldCollider);
            effect.Play(autoReturn);
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            return ReplaceShieldPlay(code, AccessTools.Method(typeof(ShieldContact), nameof(Play)));
        }
    }

    [HarmonyPatch]
    static class ShieldHit
    {
        /// <summary>
        /// Single throws unless exactly one declared method has this name prefix.
        /// </summary>
        static MethodBase TargetMethod()
        {
            return AccessTools.GetDeclaredMethods(typeof(PlayerInfo)).Single(m =>
                m.Name.StartsWith("<PlayElectromagnetShieldHitInternal>g__PlayHit|", StringComparison.Ordinal));
        }

        static void Play(PoolableParticleSystem effect, bool autoReturn, PlayerInfo owner)
        {
            ChaosShieldContact.Fit(effect, owner.ElectromagnetShieldCollider);
            effect.Play(autoReturn);
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            return ReplaceShieldPlay(code, AccessTools.Method(typeof(ShieldHit), nameof(Play)));
        }
    }

    /// <summary>
    /// Each Play(bool) call is replaced by pushing argument 0 and calling the replacement, which
    /// takes the effect, autoReturn and that argument. The labels move to the inserted load.
    /// </summary>
    static IEnumerable<CodeInstruction> ReplaceShieldPlay(IEnumerable<CodeInstruction> code, MethodInfo replacement)
    {
        var play = AccessTools.Method(typeof(PoolableParticleSystem), nameof(PoolableParticleSystem.Play),
            [typeof(bool)]);
        foreach (var instruction in code)
        {
            if (!instruction.Calls(play)) { yield return instruction; continue; }
            yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
            yield return new CodeInstruction(OpCodes.Call, replacement);
        }
    }

    [HarmonyPatch]
    static class DoubleLightning
    {
        /// <summary>
        /// Calling Strike goes back through this patch. The flag makes those inner postfixes return
        /// at once, so extra strikes never trigger more strikes.
        /// </summary>
        [ThreadStatic] static bool extra;

        static MethodBase TargetMethod()
        {
            return AccessTools.GetDeclaredMethods(typeof(Thunderstorm)).Single(m =>
                m.Name.StartsWith("<OnBUpdate>g__LightningStrike|", StringComparison.Ordinal));
        }

        static readonly Action<Thunderstorm> Strike =
            AccessTools.MethodDelegate<Action<Thunderstorm>>((MethodInfo)TargetMethod());

        static void Postfix(Thunderstorm __instance)
        {
            if (extra || !NetworkServer.active || !ChaosRules.On(ChaosKey.Storm)) return;
            extra = true;
            try
            {
                // Strikes is truncated: 3 adds two strikes for three in total, and 1 or less adds
                // none.
                for (var strike = 1; strike < (int)ChaosRules.Value(ChaosKey.Strikes); strike++) Strike(__instance);
            }
            finally
            {
                // finally clears the flag even if a strike throws, so later storms still get their
                // extras.
                extra = false;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerMovement), "Update")]
    static class UpdateCoffee
    {
        /// <summary>
        /// Runs ApplyCharacterScale only when the scale changes. Scale 1 → 1.5 adds an entry and
        /// applies it, a steady 1.5 does nothing, and 1.5 → 1 applies once more and then removes
        /// the entry.
        /// </summary>
        static void Postfix(PlayerMovement __instance)
        {
            RefreshGiant(__instance);
            var tracked = sizes.TryGetValue(__instance, out var size);
            var factor = __instance.GetEffectiveCharacterScale();
            if (!tracked && factor == 1f) return;
            if (!tracked) sizes.Add(__instance, size = new EffectiveSize());
            if (size.Factor != factor)
            {
                size.Factor = factor;
                ApplyScale.Invoke(__instance, null);
            }
            if (factor == 1f) sizes.Remove(__instance);
        }
    }

    [HarmonyPatch]
    static class CoffeeRun
    {
        /// <summary>
        /// Patches every declared method whose name has this prefix, whatever their number.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() =>
            AccessTools.GetDeclaredMethods(typeof(PlayerMovement))
                .Where(m => m.Name.StartsWith("<UpdateMovementSpeed>g__GetTargetSpeed", StringComparison.Ordinal));

        static void Postfix(PlayerMovement __instance, ref float __result)
        {
            // Size-based travel speed first, then the mess slowdown for a slowed carrier, then the
            // coffee multiplier, but only while the speed boost time remains.
            __result = GolferPhysicsScale.TravelSpeed(__result, __instance);
            if (__instance.TryGetComponent(out CoffeeCarrier carrier) && carrier.Slowed)
                __result *= ChaosRules.Value(ChaosKey.MessSpeed);
            if (ChaosCoffee.Active(__instance) && __instance.SpeedBoostRemainingTime > 0f)
                __result *= ChaosRules.Value(ChaosKey.CoffeeSpeed);
        }
    }

    [HarmonyPatch(typeof(RailgunShootVfx), "SetPoints")]
    static class Beam
    {
        static void Postfix(ParticleSystem[] ___beams, Vector3 __0, Vector3 __1)
        {
            // The afterglow and beam widening apply only while BeamFade is on. Its value is
            // divided by 1000 before being passed, so 500 becomes 0.5.
            if (!ChaosRules.On(ChaosKey.BeamFade)) return;
            var width = ChaosRules.Value(ChaosKey.BeamWidth);
            RailAfterglow.Draw(__0, __1, GameManager.ItemSettings.RailgunShotRadius * width, ChaosRules.Value(ChaosKey.BeamFade) / 1000f);
            foreach (var beam in ___beams)
            {
                var transform = beam.transform;
                // Widens each beam across x and y and keeps its length along z.
                transform.localScale = new Vector3(width, width, transform.localScale.z);
            }
        }
    }

    /// <summary>
    /// Unscaled width and texture scale per line renderer, shared by the preview and the railgun
    /// aim line. AimBeam stores only the width.
    /// </summary>
    sealed class LineWidth { internal float Initial; internal Vector2 TextureScale; }
    static readonly ConditionalWeakTable<LineRenderer, LineWidth> lines = new();

    [HarmonyPatch(typeof(RailgunAimVfx), "SetPoints")]
    static class AimBeam
    {
        static void Postfix(LineRenderer ___line)
        {
            // The first-seen width is cached, so repeated SetPoints calls multiply from the
            // original and do not compound.
            var original = lines.GetValue(___line, line => new LineWidth { Initial = line.widthMultiplier });
            ___line.widthMultiplier = original.Initial *
                (ChaosRules.On(ChaosKey.BeamWidth) ? ChaosRules.Value(ChaosKey.BeamWidth) : 1f);
        }
    }
}
