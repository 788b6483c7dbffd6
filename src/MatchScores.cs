/*
 * Applies score-changing chaos events to the course scoreboard. Standings scans eligible players
 * for leader and last place, and availability checks, the leader name, boosted item chances,
 * Comeback and Leader Hunt all build on it. Award writes point changes back into the synced player
 * list and reports them over the network. A Doge ball knockout pays out only when two reports
 * agree: the server's own knockout hook and a second report stored with the other flag. Harmony
 * patches keep thread-static context, such as the lucky-box recipient and the local ball, set only
 * for the length of the patched calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;

static class MatchScores
{
    /// <summary>
    /// Doge reports keyed by victim net id; counted holds reports from the server knockout hook,
    /// confirmed holds the other kind, and a match between the two pays out.
    /// </summary>
    static readonly Dictionary<uint,Report> confirmed=new Dictionary<uint,Report>(),counted=new Dictionary<uint,Report>();
    /// <summary>
    /// Set by the Box patch only while the item-giving local function runs, and restored
    /// afterwards, so it is null outside that call.
    /// </summary>
    [ThreadStatic]internal static PlayerInfo BoxRecipient;
    [ThreadStatic]static GolfBall localProjectile;
    static bool Eligible(CourseManager.PlayerState s)
    {
        return s.isConnected&&!s.isInSpectatorMode;
    }
    /// <summary>
    /// Ranks by higher course score, then fewer strokes, then lower join index, so two distinct
    /// players never tie.
    /// </summary>
    static bool Ahead(CourseManager.PlayerState a,CourseManager.PlayerState b)
    {
        return a.courseScore>b.courseScore||a.courseScore==b.courseScore&&(a.courseStrokes<b.courseStrokes||a.courseStrokes==b.courseStrokes&&a.joinIndex<b.joinIndex);
    }
    static int Standings(out CourseManager.PlayerState best,out CourseManager.PlayerState worst)
    {
        best=worst=default(CourseManager.PlayerState);int n=0;
        // With no course manager, or outside play and the driving range, no player is counted, so
        // every caller treats this as fewer than two players.
        if(!SingletonNetworkBehaviour<CourseManager>.HasInstance||!ChaosEvents.InPlay&&!SingletonBehaviour<DrivingRangeManager>.HasInstance)return 0;
        foreach(CourseManager.PlayerState s in CourseManager.PlayerStates)
        {
            if(!Eligible(s))continue;
            if(n==0||Ahead(s,best))best=s;
            if(n==0||Ahead(worst,s))worst=s;
            n++;
        }
        return n;
    }
    internal static bool Available(ChaosEvent id)
    {
        CourseManager.PlayerState best,worst;
        // Comeback also needs a real gap, because a tied leader and last place leave nothing to
        // catch up.
        return Standings(out best,out worst)>=2&&(id!=ChaosEvent.Comeback||best.courseScore>worst.courseScore);
    }
    internal static string LeaderName()
    {
        CourseManager.PlayerState best,worst;
        // With fewer than two players, the name shown is "Practice" in practice mode and empty
        // otherwise.
        if(Standings(out best,out worst)<2)return ChaosEvents.Practice?"Practice":"";
        PlayerInfo player;PlayerNameManager.Name name;bool unresolved;
        if(GameManager.TryFindPlayerByGuid(best.playerGuid,out player)&&!string.IsNullOrWhiteSpace(player.PlayerId.PlayerName))return player.PlayerId.PlayerName;
        name=PlayerNameManager.GetPlayerName(best.playerGuid,out unresolved);return unresolved?"":name.rawName;
    }
    internal static float EnhancedChance(PlayerInfo p)
    {
        float chance=ChaosRules.Value(ChaosKey.StrongChance);CourseManager.PlayerState best,worst,own;
        if(p==null||!ChaosEvents.InPlay||Standings(out best,out worst)<2||!CourseManager.TryGetPlayerState(p,out own)||!Eligible(own))return chance;
        return ScaleChance(chance,best.courseScore,worst.courseScore,own.courseScore,MatchSetupRules.GetValue(Expansion.Gap),MatchSetupRules.GetValue(Expansion.Bonus));
    }
    /// <summary>
    /// Boosts the base chance by up to maximumBonus percent in proportion to how far own trails
    /// first. Example: chance 10, first 20, last 0, own 5, gap 5, bonus 50 gives deficit 15/20=0.75
    /// and 10*(1+0.75*0.5)=13.75. minimumGap stops a narrow spread from inflating the deficit, and
    /// the result is capped at 100.
    /// </summary>
    internal static float ScaleChance(float chance,int first,int last,int own,float minimumGap,float maximumBonus)
    {
        if(first<=last)return chance;
        float deficit=(first-own)/Math.Max(first-last,minimumGap);
        return Math.Min(100,chance*(1+Math.Max(0,Math.Min(1,deficit))*maximumBonus/100));
    }
    static void Award(ulong id,int points,string reason)
    {
        // PlayerState is a struct, so the changed copy must be stored back into the SyncList for
        // the change to sync. Zero points, or a guid with no entry, changes nothing.
        if(points==0)return;SyncList<CourseManager.PlayerState> states=CourseManager.PlayerStates;
        for(int i=0;i<states.Count;i++)
        {
            CourseManager.PlayerState s=states[i];
            if(s.playerGuid!=id)continue;
            s.courseScore+=points;s.matchScore+=points;states[i]=s;ExpansionNetwork.Score(id,points,reason);return;
        }
    }
    internal static void Comeback()
    {
        CourseManager.PlayerState best,worst;
        if(Standings(out best,out worst)<2||best.courseScore==worst.courseScore)return;
        // Pays last place a percentage of the leader's score, for example leader 40 at setting 25
        // gives 10 points.
        int points=Mathf.RoundToInt(best.courseScore*Expansion.Read(ChaosEvent.Comeback,2)/100f);Award(worst.playerGuid,points,"Comeback Is Real");
    }
    /// <summary>
    /// The first report for a victim is stored. A later report of the other kind, with the same
    /// shooter, the same event end and within 4 seconds of network time, removes both entries and
    /// awards the shooter once.
    /// </summary>
    internal static void Record(uint victim,uint shooter,bool nativeCount)
    {
        if(!NetworkServer.active||!ChaosEvents.Active(ChaosEvent.Doge)||victim==shooter)return;
        Dictionary<uint,Report> mine=nativeCount?counted:confirmed,other=nativeCount?confirmed:counted;
        Report fresh=new Report{Shooter=shooter,Time=NetworkTime.time,Draw=ChaosEvents.End(ChaosEvent.Doge)},known;
        if(other.TryGetValue(victim,out known)&&known.Shooter==shooter&&known.Draw==fresh.Draw&&fresh.Time-known.Time<4)
        {
            mine.Remove(victim);other.Remove(victim);NetworkIdentity shooterIdentity;PlayerInfo player;
            if(NetworkServer.spawned.TryGetValue(shooter,out shooterIdentity)&&shooterIdentity.TryGetComponent(out player))Award(player.PlayerId.Guid,Expansion.Read(ChaosEvent.Doge,2),EventCatalog.All[(int)ChaosEvent.Doge].Name);
            return;
        }
        // A newer report of the same kind replaces an unmatched older one for this victim.
        mine[victim]=fresh;
    }
    [HarmonyPatch]static class Box
    {
        static MethodBase TargetMethod()
        {
            return Expansion.LocalFunction(typeof(ItemSpawner),"OnBUpdate","TryGiveItemToPlayer");
        }
        /// <summary>
        /// Saves the previous recipient and spawner so nested or repeated calls unwind correctly.
        /// Returning false skips the original give when a gold spawner has no reward available.
        /// </summary>
        static bool Prefix(ItemSpawner __instance,PlayerInventory __0,out (PlayerInfo,ItemSpawner) __state)
        {
            __state=(BoxRecipient,LuckyBoxes.Giving);
            BoxRecipient=__0?.PlayerInfo;
            LuckyBoxes.Giving=LuckyBoxes.Gold(__instance)?__instance:null;
            return LuckyBoxes.Giving==null||LuckyBoxes.HasReward();
        }
        /// <summary>
        /// A Finalizer runs even if the original throws, so the thread-static context is always
        /// restored.
        /// </summary>
        static void Finalizer((PlayerInfo,ItemSpawner) __state)
        {
            BoxRecipient=__state.Item1;LuckyBoxes.Giving=__state.Item2;
        }
    }
    [HarmonyPatch(typeof(PlayerMovement),nameof(PlayerMovement.OnLocalPlayerWillApplySwingProjectileHitPhysics))]
    static class Projectile
    {
        /// <summary>
        /// localProjectile is non-null only while the hit-physics call runs, which limits
        /// LocalKnockout to knockouts happening inside it.
        /// </summary>
        static void Prefix(Hittable __0,out GolfBall __state)
        {
            __state=localProjectile;localProjectile=__0?.AsEntity?.AsGolfBall;
        }
        static void Finalizer(GolfBall __state)
        {
            localProjectile=__state;
        }
    }
    [HarmonyPatch(typeof(PlayerMovement),nameof(PlayerMovement.TryKnockOut))]
    static class LocalKnockout
    {
        static void Postfix(PlayerMovement __instance,PlayerInfo responsiblePlayer,bool isNewKnockout,bool __result)
        {
            // Only a new, successful knockout of the local player, during a projectile hit and
            // while Doge is active, is reported.
            if(!__result||!isNewKnockout||localProjectile==null||!__instance.isLocalPlayer||!ChaosEvents.Active(ChaosEvent.Doge))return;
            if(responsiblePlayer!=null&&BallEffects.CountsForGolfer(localProjectile,responsiblePlayer.AsGolfer))ExpansionNetwork.BallKnockout(__instance.PlayerInfo,responsiblePlayer,localProjectile);
        }
    }
    [HarmonyPatch(typeof(CourseManager),"InformPlayerKnockedOutInternal")]
    static class Knockout
    {
        static void Prefix(PlayerMovement __0,PlayerInfo __1,out int __state)
        {
            // The penalty is worked out before the original runs, from the standings at that
            // moment; it is a percentage of the leader's non-negative score and is zero unless the
            // victim leads.
            __state=0;if(__0==null||__1==null||__0.PlayerInfo==__1||!ChaosEvents.Active(ChaosEvent.Leader))return;
            CourseManager.PlayerState best,worst;if(Standings(out best,out worst)>=2&&best.playerGuid==__0.PlayerInfo.PlayerId.Guid)__state=Mathf.RoundToInt(Mathf.Max(0,best.courseScore)*Expansion.Read(ChaosEvent.Leader,2)/100f);
        }
        static void Postfix(PlayerMovement __0,PlayerInfo __1,KnockoutType __2,bool __3,int __state)
        {
            if(!NetworkServer.active||__0==null)return;
            PlayerInfo victim=__0.PlayerInfo;if(!__3||__1==null||__1==victim)return;
            // Moves the precomputed points from victim to knocker; with a zero state both Award
            // calls return early.
            Award(victim.PlayerId.Guid,-__state,"Leader Hunt");Award(__1.PlayerId.Guid,__state,"Leader Hunt");
            if(ChaosEvents.Active(ChaosEvent.Doge)&&(__2==KnockoutType.BallToCollider||__2==KnockoutType.BallToCart||__2==KnockoutType.GroundedBallToCart||__2==KnockoutType.Gatekeeper))Record(victim.netId,__1.netId,true);
        }
    }
    internal static bool ScoreEffect(ChaosEvent id)
    {
        return id==ChaosEvent.Comeback||id==ChaosEvent.Doge||id==ChaosEvent.Leader;
    }
    internal static string CheckLobbyTest(ChaosEvent id,out bool solo)
    {
        CourseManager.PlayerState best,worst;int n=Standings(out best,out worst);
        // Solo means the local player is the only eligible entry, which lets a test run without a
        // second player.
        solo=n==1&&best.playerGuid==GameManager.LocalPlayerInfo.PlayerId.Guid;
        if(n<2&&!solo)return "Waiting for the lobby scoreboard.";
        if(!solo&&id==ChaosEvent.Comeback&&best.courseScore==worst.courseScore)return "The scores are tied. Score on the practice green, then test Comeback Is Real.";
        return null;
    }
    internal static string SoloTest(ChaosEvent id)
    {
        int points=Expansion.Read(id,2);string name=EventCatalog.All[(int)id].Name;
        Award(GameManager.LocalPlayerInfo.PlayerId.Guid,points,name+" (solo test)");
        string noun=points==1?" point":" points";
        return name+" solo test: +"+points+noun+(id==ChaosEvent.Doge?" for one simulated ball KO.":" from a simulated 100-point leader.");
    }
    /// <summary>
    /// Clears unmatched Doge reports and the local ball.
    /// </summary>
    internal static void Reset()
    {
        confirmed.Clear();counted.Clear();localProjectile=null;
    }
    struct Report {internal uint Shooter;internal double Time;internal float Draw;}
}
