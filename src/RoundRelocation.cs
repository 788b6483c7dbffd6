/*
 * Moves the players who have not yet finished the hole, with their balls, either back to their
 * teeing spots or onto the green around the cup. It also applies two host-side effects to every
 * event player: burning and an electromagnetic shield. Private game members are reached through
 * Harmony field references and method delegates built once. Install must register the ShieldUse
 * serializers before any message is sent, and Listen registers the client handler. Both
 * relocations go through Available, PlaceBall and ResetClock, and ToGreen finds a landing for
 * every player before anyone moves.
 */
using System.Linq;
using Mirror;
using UnityEngine;

internal static class RoundRelocation
{
    /// <summary>
    /// Reads and writes the golfer's private teeing spot; a null spot means there is no tee to
    /// return to.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<PlayerGolfer, TeeingSpot> Tee=
        HarmonyLib.AccessTools.FieldRefAccess<PlayerGolfer, TeeingSpot>("teeingSpot");

    /// <summary>
    /// Private match countdown; ResetClock sets it to float.MaxValue and ToGreen then sets it to 5
    /// seconds.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<CourseManager, float> Remaining=
        HarmonyLib.AccessTools.FieldRefAccess<CourseManager, float>("countdownRemainingTime");

    /// <summary>
    /// Handle of the ball's running return-to-bounds coroutine, which PlaceBall stops before a
    /// move.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<GolfBall, Coroutine> Returning=
        HarmonyLib.AccessTools.FieldRefAccess<GolfBall, Coroutine>("returnToBoundsRoutine");

    private static readonly System.Action<GolfBall, BallOutOfBoundsReturnState> SetReturn=
        HarmonyLib.AccessTools.MethodDelegate<System.Action<GolfBall, BallOutOfBoundsReturnState>>(
            HarmonyLib.AccessTools.Method(typeof(GolfBall), "ServerSetOutOfBoundsReturnState"));

    private static readonly System.Action<GolfBall, Vector3> StrokeOrigin=
        HarmonyLib.AccessTools.MethodDelegate<System.Action<GolfBall, Vector3>>(
            HarmonyLib.AccessTools.PropertySetter(typeof(GolfBall), "ServerLastStrokePosition"));

    /// <summary>
    /// ServerBurn bound as an open delegate, so Ignite passes the hittable as the first argument.
    /// </summary>
    private static readonly System.Action<Hittable, PlayerInventory, ItemUseId, Vector3, float, bool, BurnReason, ProjectileReflectionData> Burn=
        HarmonyLib.AccessTools.MethodDelegate<
            System.Action<Hittable, PlayerInventory, ItemUseId, Vector3, float, bool, BurnReason, ProjectileReflectionData>>(
            HarmonyLib.AccessTools.Method(typeof(Hittable), "ServerBurn"));

    /// <summary>
    /// The only content sent is the sequence; each side rebuilds the shield ItemUseId from it and
    /// the receiving player's own guid.
    /// </summary>
    private struct ShieldUse : NetworkMessage
    {
        public int Sequence;
    }

    internal static void Ignite()
    {
        foreach (PlayerInfo p in EventWorld.Players())
            Burn(p.AsHittable, null, ItemUseId.Invalid, Vector3.zero, 0f, true, BurnReason.Burn, default);
    }

    internal static void Install()
    {
        // Mirror's generic Writer/Reader hooks must hold these before any ShieldUse is sent or
        // received; the message travels as a single int.
        Writer<ShieldUse>.write=(w, m) => w.WriteInt(m.Sequence);
        Reader<ShieldUse>.read=r => new ShieldUse { Sequence=r.ReadInt() };
    }

    internal static void Listen()
    {
        // The true argument asks Mirror to require an authenticated connection for this message.
        NetworkClient.RegisterHandler(new System.Action<ShieldUse>(ActivateLocalShield), true);
    }

    private static void ActivateLocalShield(ShieldUse m)
    {
        PlayerInfo player=GameManager.LocalPlayerInfo;
        // Players outside the event ignore the message.
        if (!EventWorld.Playing(player))
            return;
        // Built from the local guid and the host's sequence, so it matches the id that Shield
        // records for this player on the host.
        var id=new ItemUseId(player.PlayerId.Guid, m.Sequence, ItemType.ElectromagneticBeltShield, false);
        ItemVariants.CopyUse(id, false);
        player.LocalPlayerActivateElectromagnetShield(id);
    }

    private static int sequence;

    internal static void Shield()
    {
        // Setting bit 30 and keeping only the counter's low 30 bits puts every id between 2^30 and
        // 2^31-1, never negative; the first call gives 1073741825.
        var message=new ShieldUse { Sequence=1<<30|(++sequence&((1<<30)-1)) };
        foreach (PlayerInfo p in EventWorld.Players())
        {
            // The host's own player is shielded directly; for others the use is recorded on the
            // host and the message is sent, and the send is skipped when there is no client
            // connection.
            if (p.isLocalPlayer)
                ActivateLocalShield(message);
            else
            {
                ItemVariants.CopyUse(new ItemUseId(p.PlayerId.Guid, message.Sequence,
                    ItemType.ElectromagneticBeltShield, false), false);
                p.connectionToClient?.Send(message);
            }
        }
    }

    private static bool Unfinished(PlayerInfo p) =>
        p.AsGolfer!=null&&p.AsGolfer.MatchResolution==PlayerMatchResolution.Invalid;

    internal static bool Available(ChaosEvent id)
    {
        // Both relocations need a running chaos round, a course manager, a main hole and at least
        // one unfinished player.
        if (!ChaosEvents.InPlay||!SingletonNetworkBehaviour<CourseManager>.HasInstance||GolfHoleManager.MainHole==null||
            !EventWorld.Players().Any(Unfinished))
            return false;
        // BackToSpawn also needs a teeing spot for every unfinished player, since ToTees reads it
        // without a null check; every other event passes here.
        return id!=ChaosEvent.BackToSpawn||
            EventWorld.Players().Where(Unfinished).All(p => Tee(p.AsGolfer)!=null);
    }

    private static void PlaceBall(PlayerGolfer owner, Vector3 point)
    {
        GolfBall ball=owner.OwnBall;
        // A golfer without a ball gets a new one spawned at the point, and none of the reset steps
        // below run.
        if (ball==null)
        {
            owner.ServerSpawnBall(point, Quaternion.identity);
            return;
        }
        // The coroutine is stopped and its handle cleared so it cannot carry on after the move.
        if (Returning(ball)!=null)
        {
            ball.StopCoroutine(Returning(ball));
            Returning(ball)=null;
        }
        if (ball.OutOfBoundsReturnState!=BallOutOfBoundsReturnState.None)
            SetReturn(ball, BallOutOfBoundsReturnState.None);
        // The position is written to both the transform and the rigidbody between the entity's two
        // teleport notifications.
        ball.AsEntity.InformWillTeleport();
        ball.transform.position=point;
        ball.Rigidbody.position=point;
        if (!ball.Rigidbody.isKinematic)
        {
            ball.Rigidbody.linearVelocity=Vector3.zero;
            ball.Rigidbody.angularVelocity=Vector3.zero;
        }
        StrokeOrigin(ball, point);
        ball.AsEntity.InformTeleported();
        ball.ServerInformNoLongerInHole();
        ball.OnRespawned();
    }

    internal static void ToTees()
    {
        if (!Available(ChaosEvent.BackToSpawn))
            return;
        foreach (PlayerInfo p in EventWorld.Players().Where(Unfinished))
        {
            TeeingSpot spot=Tee(p.AsGolfer);
            // With a tee object the ball uses its spawn position; otherwise it is raised
            // TeeBallLocalSpawnHeight along the tee's own up axis.
            Vector3 ballPoint=spot.tee!=null?spot.tee.GetBallWorldSpawnPosition():
                spot.teeWorldPosition+spot.teeWorldRotation*Vector3.up*
                    GameManager.GolfSettings.TeeBallLocalSpawnHeight;
            ExpansionNetwork.Teleport(p, spot.playerWorldPosition, spot.playerWorldRotation);
            PlaceBall(p.AsGolfer, ballPoint);
        }
        ResetClock();
    }

    private static void ResetClock()
    {
        CourseManager course=SingletonNetworkBehaviour<CourseManager>.Instance;
        // The countdown becomes float.MaxValue, overtime balls are dropped, and the match returns
        // to InProgress.
        Remaining(course)=float.MaxValue;
        CourseManager.OvertimeActiveBalls.Clear();
        course.NetworkmatchState=MatchState.InProgress;
        if (SingletonNetworkBehaviour<MatchEndCountdown>.HasInstance)
        {
            SingletonNetworkBehaviour<MatchEndCountdown>.Instance.NetworkisInOvertime=false;
            MatchEndCountdown.Hide();
        }
    }

    /// <summary>
    /// Ground hits count as green by the terrain addition's effective layer for the hit normal, by
    /// the dominant terrain layer for plain terrain, or otherwise by the main hole's green trigger
    /// tested 0.15 m above the hit.
    /// </summary>
    private static bool Green(Vector3 sample, out Vector3 point)
    {
        point=default;
        if (!CourseHazards.Ground(sample, out RaycastHit hit))
            return false;
        var addition=hit.collider.GetComponentInParent<TerrainAddition>();
        if (addition!=null)
        {
            if (!CourseHazards.IsGreen(addition.GetEffectiveTerrainLayer(hit.normal)))
                return false;
        }
        else if (hit.collider is TerrainCollider&&SingletonBehaviour<TerrainManager>.HasInstance)
        {
            if (!CourseHazards.IsGreen(TerrainManager.GetDominantGlobalLayerAtPoint(hit.point)))
                return false;
        }
        else if (!GolfHoleManager.MainHole.IsPointInGreenTrigger(hit.point+Vector3.up*0.15f))
            return false;
        point=hit.point;
        return true;
    }

    private struct Landing
    {
        internal Vector3 Player;
        internal Vector3 Ball;
        internal Quaternion Facing;
    }

    private static bool FindLanding(PlayerInfo p, Vector3 cup, Vector3 outward, float requested,
        out Landing landing)
    {
        landing=default;
        float distance=requested;
        bool onGreen=false;

        // Samples every 0.25 m from 0.5 m outward. The first miss after green ends the walk 1.25 m
        // back from it: with a request of 6, green up to 4.0 and a miss at 4.25, distance is 3.0.
        // If no miss follows, the request stands.
        for (float step=0.5f; step<=requested+1f; step+=0.25f)
        {
            if (Green(cup+outward*step, out Vector3 sampledGreen))
                onGreen=true;
            else if (onGreen)
            {
                distance=Mathf.Min(requested, step-1.25f);
                break;
            }
        }
        // Fails when the line never met green, the backed-off distance is not positive, or the
        // ball spot is not green.
        if (!onGreen||distance<=0f||!Green(cup+outward*distance, out Vector3 ballPoint))
            return false;

        Quaternion facing=Quaternion.LookRotation(-outward);
        float scale=p.Movement.GetEffectiveCharacterScale();
        Vector3 hitBox=p.IsInJumboBurgerGiantForm?GameManager.ItemSettings.JumboBurgerSwingHitBoxLocalCenter:
            GameManager.GolfSettings.SwingHitBoxLocalCenter;
        // The player stands beside the ball by the swing hit box's x offset, scaled by character
        // size, with the giant form's own hit box.
        float lateral=hitBox.x*scale;
        Vector3 playerPoint;
        // The side offset is halved until its spot is green; below 0.1 m the ball point itself is
        // used.
        while (!Green(ballPoint-facing*Vector3.right*lateral, out playerPoint))
        {
            if (Mathf.Abs(lateral)<0.1f)
            {
                playerPoint=ballPoint;
                break;
            }
            lateral*=0.5f;
        }

        CapsuleCollider capsule=p.Movement.UprightCollider;
        // Distance from the transform origin down to the capsule's bottom in world scale, so the
        // capsule base rests just above the ground.
        float lift=(capsule.height*0.5f-capsule.center.y)*
            Mathf.Abs(capsule.transform.lossyScale.y);
        landing.Player=playerPoint+Vector3.up*(Mathf.Max(0f, lift)+0.02f);
        // Without a ball the radius is taken as 0.15 times the character scale.
        float ballRadius=p.AsGolfer.OwnBall!=null?BallAppearance.HorizontalRadius(p.AsGolfer.OwnBall):
            0.15f*scale;
        landing.Ball=ballPoint+Vector3.up*(ballRadius+0.015f);
        landing.Facing=facing;
        return true;
    }

    // Host-only. All landings are validated before any player moves.
    internal static void ToGreen(int radius)
    {
        if (!Available(ChaosEvent.JustFinish))
            return;
        PlayerInfo[] players=EventWorld.Players().Where(Unfinished).ToArray();
        var landings=new Landing[players.Length];
        Vector3 cup=EventWorld.Cup;
        for (int n=0; n<players.Length; n++)
        {
            bool found=false;
            // Players are spread evenly around the cup by index.
            float baseAngle=360f*n/players.Length;
            for (int attempt=0; attempt<24&&!found; attempt++)
            {
                // Offsets alternate and widen: with 4 players, 0, +3.75, -3.75, +7.5 … up to +45°,
                // half the gap to the next player.
                float offset=(attempt%2==0?-1:1)*((attempt+1)/2)*15f/players.Length;
                Vector3 outward=Quaternion.Euler(0f, baseAngle+offset, 0f)*Vector3.forward;
                found=FindLanding(players[n], cup, outward, radius, out landings[n]);
            }
            // One player without a landing cancels the event before anyone has moved.
            if (!found)
                return;
        }

        for (int n=0; n<players.Length; n++)
        {
            ExpansionNetwork.Teleport(players[n], landings[n].Player, landings[n].Facing);
            PlaceBall(players[n].AsGolfer, landings[n].Ball);
        }
        // ResetClock runs first, so its InProgress state and unbounded countdown are then replaced
        // by a 5-second final countdown.
        ResetClock();
        CourseManager course=SingletonNetworkBehaviour<CourseManager>.Instance;
        Remaining(course)=5f;
        course.NetworkmatchState=MatchState.FinalCountdown;
    }
}
