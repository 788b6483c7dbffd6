/*
 * Makes golf balls bounce while the Rubber chaos event is active by patching GolfBall's fixed
 * update, collision, damping, swing and destruction handlers through Harmony. A dictionary holds
 * per-ball flight data. FlightStep records the peak and fall speed each fixed step, and Impact
 * turns a landing on groundable terrain into a rebound whose height is a percentage of the drop.
 * AirDrag keeps damping from slowing the rebound's climb. Records are dropped when a ball cannot
 * bounce, on each Roll, and on client-side destruction.
 */
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

internal static class RubberBalls
{
    /// <summary>
    /// Created lazily by Track and replaced on each swing.
    /// </summary>
    private static readonly Dictionary<GolfBall, Flight> flights=new();

    private sealed class Flight
    {
        /// <summary>
        /// Highest y since the last swing, bounce or landing.
        /// </summary>
        internal float Peak;
        /// <summary>
        /// Downward speed after the last fixed step; zero while rising.
        /// </summary>
        internal float FallSpeed;
        /// <summary>
        /// A drop is measured from Peak only when the ball has been seen rising since the last
        /// reset.
        /// </summary>
        internal bool SawAscent;
        /// <summary>
        /// True after a bounce until a contact that does not bounce; AirDrag acts only then.
        /// </summary>
        internal bool Rebounding;
        /// <summary>
        /// Negative infinity never equals a real fixed time, so the first contact is never skipped.
        /// </summary>
        internal double LastBounce=double.NegativeInfinity;
    }

    private static bool Predicts(GolfBall ball)
    {
        // The server always simulates; clients do so only when the PredictedBallEffects rule is above zero.
        return ball.isServer||ChaosEvents.Read(ChaosEvents.PredictedBallEffects)>0f;
    }

    internal static void Install(Harmony h)
    {
        h.PatchAll(typeof(StopClient));
        h.PatchAll(typeof(FlightStep));
        h.PatchAll(typeof(Impact));
        h.PatchAll(typeof(AirDrag));
        h.PatchAll(typeof(NewShot));
    }

    internal static int Roll(EventOption option)
    {
        Clear();
        // Options 3 and 4 may come in either order; Random.Range's int max is exclusive, so a=5,
        // b=2 yields 2 to 5 inclusive.
        int a=option.Read(3), b=option.Read(4);
        return UnityEngine.Random.Range(System.Math.Min(a, b), System.Math.Max(a, b)+1);
    }

    internal static void Clear()
    {
        flights.Clear();
    }

    internal static void Forget(GolfBall ball)
    {
        flights.Remove(ball);
    }

    private static bool CanBounce(GolfBall ball, bool inHole)
    {
        // Needs a simulating side, the event active, and a ball that is not in the hole, not
        // hidden, not returning from out of bounds, not destroyed, not kinematic and not frozen
        // solid.
        return Predicts(ball)&&ChaosEvents.Active(ChaosEvent.Rubber)&&!inHole&&!ball.IsHidden&&
            ball.OutOfBoundsReturnState==BallOutOfBoundsReturnState.None&&!ball.AsEntity.IsDestroyed&&
            !ball.Rigidbody.isKinematic&&ball.AsEntity.AsHittable.FrozenState!=FrozenState.Solid;
    }

    private static Flight Track(GolfBall ball)
    {
        if (!flights.TryGetValue(ball, out Flight flight))
            flights.Add(ball, flight=new Flight { Peak=ball.Rigidbody.position.y });
        return flight;
    }

    internal static float LaunchSpeed(float impact, float ratio, float fallHeight, float sampledFallSpeed,
        float gravity, float dt)
    {
        // Without a usable drop, speed scales by √ratio, since height goes with speed squared.
        if (fallHeight<=0f||sampledFallSpeed<=0f||gravity<=0f||dt<=0f)
            return impact*Mathf.Sqrt(ratio);
        // The drop is corrected by the speed gained between the sample and the contact (v² = u² +
        // 2gh), then scaled: 2 m, impact 7, sample 6, g 10, ratio 0.8 gives 2.65·0.8 = 2.12 m.
        float riseHeight=(fallHeight+(impact-sampledFallSpeed)*(impact+sampledFallSpeed)/(2f*gravity))*ratio;
        if (riseHeight<=0f)
            return impact*Mathf.Sqrt(ratio);
        // N is the number of fixed steps the rise takes. The result is the launch speed whose
        // step-by-step integration climbs exactly `riseHeight` metres in N steps. For 1 m, g 10 and dt
        // 0.02, N is 22 and the speed about 4.57, against √(2gh) ≈ 4.47.
        float N=Mathf.Max(1f, Mathf.Ceil((Mathf.Sqrt(1f+8f*riseHeight/(gravity*dt*dt))-1f)*0.5f));
        // The climb after N steps of speed v−k·g·dt is N·dt·v − g·dt²·N(N+1)/2; setting that to
        // riseHeight and solving for v gives this.
        return riseHeight/(N*dt)+0.5f*gravity*dt*(N+1f);
    }

    [HarmonyPatch(typeof(GolfBall), "OnWillBeDestroyed")]
    private static class StopClient
    {
        private static void Prefix(GolfBall __instance)
        {
            // Only client copies are dropped here on destruction.
            if (!__instance.isServer)
                Forget(__instance);
        }
    }

    [HarmonyPatch(typeof(GolfBall), "OnWasHitByGolfSwing")]
    private static class NewShot
    {
        private static void Postfix(GolfBall __instance)
        {
            if (Predicts(__instance) && ChaosEvents.Active(ChaosEvent.Rubber))
                flights[__instance]=new Flight { Peak=__instance.Rigidbody.position.y };
        }
    }

    [HarmonyPatch(typeof(GolfBall), "OnFixedBUpdate")]
    private static class FlightStep
    {
        private static void Postfix(GolfBall __instance, bool ___isInHole)
        {
            // Balls that cannot bounce lose their record, so tracking later restarts from their
            // current position.
            if (!CanBounce(__instance, ___isInHole)) { Forget(__instance); return; }

            Rigidbody body=__instance.Rigidbody;
            bool fresh=!flights.TryGetValue(__instance, out Flight flight);
            if (fresh)
                flight=Track(__instance);

            // A newly tracked ball resting on the ground with 0.5 m clear above is lifted 0.5 m,
            // woken and marked as risen, so its drop is measured on landing; the server also
            // requests revalidation.
            if (fresh&&__instance.IsGrounded&&!body.SweepTest(Vector3.up, out _, 0.5f, QueryTriggerInteraction.Ignore))
            {
                CourseEffects.Unground(__instance);
                body.position+=Vector3.up*0.5f;
                body.WakeUp();
                flight.SawAscent=true;
                if (__instance.isServer)
                    __instance.AsEntity.PredictedRigidbody?.ServerRequestValidation();
            }
            if (body.linearVelocity.y>0f)
                flight.SawAscent=true;
            flight.Peak=Mathf.Max(flight.Peak, body.position.y);
            flight.FallSpeed=Mathf.Max(0f, -body.linearVelocity.y);
        }
    }

    [HarmonyPatch(typeof(GolfBall), "ApplyLinearDamping")]
    private static class AirDrag
    {
        private static void Prefix(GolfBall __instance, out float __state)
        {
            // __state carries the upward speed from before damping; it is zero unless the ball is
            // airborne in a rebound.
            __state=flights.TryGetValue(__instance, out Flight flight)&&flight.Rebounding&&
                !__instance.IsGrounded&&ChaosEvents.Active(ChaosEvent.Rubber)?
                Mathf.Max(0f, __instance.Rigidbody.linearVelocity.y):0f;
        }

        private static void Postfix(GolfBall __instance, float __state)
        {
            // Only vertical speed is restored, so damping still slows horizontal motion and
            // falling.
            if (__state<=0f)
                return;
            Rigidbody body=__instance.Rigidbody;
            Vector3 velocity=body.linearVelocity;
            velocity.y=__state;
            body.linearVelocity=velocity;
        }
    }

    [HarmonyPatch(typeof(GolfBall), "OnCollisionEnter")]
    private static class Impact
    {
        private static void Postfix(GolfBall __instance, Collision __0, bool ___isInHole)
        {
            if (!CanBounce(__instance, ___isInHole))
                return;
            Flight flight=Track(__instance);

            // At most one bounce per fixed step, even when several collisions arrive in it.
            if (flight.LastBounce==Time.fixedTimeAsDouble)
                return;
            Rigidbody body=__instance.Rigidbody;
            bool fieldTerrain=(GameManager.LayerSettings.BallGroundableMask.value&
                (1<<__0.collider.gameObject.layer))!=0;

            for (int i=0; fieldTerrain&&i<__0.contactCount; i++)
            {
                Vector3 normal=__0.GetContact(i).normal;
                // Contacts tilted more than about 60° from up are skipped.
                if (normal.y<0.5f)
                    continue;

                // A zero speed along the normal ends handling without touching the record.
                float impact=Mathf.Abs(Vector3.Dot(__0.relativeVelocity, normal));
                if (impact<=0f)
                    return;

                // The measured drop is used only on nearly flat ground against a static collider
                // after a rise; otherwise LaunchSpeed falls back to scaling the impact.
                float fall=normal.y>0.999f&&__0.rigidbody==null&&flight.SawAscent?
                    flight.Peak-body.position.y:0f;
                float speed=LaunchSpeed(impact, ChaosEvents.Read(ChaosEvents.ReboundPercent)/100f,
                    fall, flight.FallSpeed, -Physics.gravity.y, Time.fixedDeltaTime);

                Vector3 surfaceVelocity=__0.rigidbody!=null?__0.rigidbody.GetPointVelocity(__0.GetContact(i).point):
                    Vector3.zero;
                CourseEffects.Unground(__instance);
                body.WakeUp();
                // Tangential motion relative to the surface is kept, the normal part becomes the
                // launch speed, and a moving body's point velocity is added back.
                body.linearVelocity=surfaceVelocity+Vector3.ProjectOnPlane(body.linearVelocity-surfaceVelocity, normal)+
                    normal*speed;
                if (__instance.isServer)
                    __instance.AsEntity.PredictedRigidbody?.ServerRequestValidation();

                flight.LastBounce=Time.fixedTimeAsDouble;
                flight.Peak=body.position.y;
                flight.SawAscent=body.linearVelocity.y>0f;
                flight.Rebounding=true;
                return;
            }
            // Reached with no bounce, so the contact counts as a landing and resets the record.
            flight.Peak=body.position.y;
            flight.SawAscent=false;
            flight.Rebounding=false;
        }
    }
}
