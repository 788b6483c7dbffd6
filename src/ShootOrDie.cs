// Shoot-Or-Die: listed players become safe by landing a hit. If every player
// gets safe, each receives a random gift item; otherwise a networked wheel spins
// and the selected player is struck by an orbital laser and eliminated.
using HarmonyLib;
using Mirror;
using FMODUnity;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class ShootOrDie {
	/// <summary>
	/// Network message carrying the whole wheel state; Ids lists the players still on the wheel,
	/// Start is the time the current phase began, and Selected holds the chosen player's netId
	/// during Spin and Result.
	/// </summary>
	internal struct Wheel : NetworkMessage { internal Phase Phase; internal double Start; internal float Angle, StopOffset; internal uint Selected; internal uint[] Ids; }
	internal struct LaserImpact : NetworkMessage { internal Vector3 Position; }
	internal enum Phase : byte { Hidden, Challenge, Spin, Result, Gift }
	private static readonly List<PlayerInfo> players = new();
	private static readonly HashSet<uint> safe = new();
	private static ItemData[] gifts;
	/// <summary>
	/// wheelVictim is set only while ServerEliminate runs for the wheel's pick, so the attribution
	/// patch can recognise that one elimination.
	/// </summary>
	private static bool resolved; private static PlayerGolfer wheelVictim; internal const float SpinSeconds = 3.5f;
	internal static Wheel View { get; private set; }
	private static bool Eligible(PlayerInfo p) => EventWorld.Playing(p) && p.AsGolfer != null && !p.AsGolfer.IsMatchResolved;
	/// <summary>
	/// Candidates are eligible players whose own ball exists and is not hidden.
	/// </summary>
	private static IEnumerable<PlayerInfo> Candidates() => EventWorld.Players().Where(p => Eligible(p) && p.AsGolfer.OwnBall != null && !p.AsGolfer.OwnBall.IsHidden);
	/// <summary>
	/// Only item groups enabled by ChaosRules that resolve to item data can be gifted.
	/// </summary>
	private static IEnumerable<ItemData> GiftItems() { foreach (var b in ItemVariants.Groups) if (ChaosRules.Configured(b.Value) && GameManager.AllItems.TryGetItemData(b.Key, out var d)) yield return d; }
	/// <summary>
	/// The event can start only when no wheel is showing, at least one candidate exists and at
	/// least one gift item is available.
	/// </summary>
	internal static bool Available() => View.Phase == Phase.Hidden && Candidates().Any() && GiftItems().Any();
	[HarmonyPatch(typeof(PlayerGolfer), "GetEliminationReason")]
	private static class WheelAttribution {
		private static void Postfix(PlayerGolfer __instance, ref PlayerGolfer __1, ref ItemUseId __2, ref EliminationReason __result) {
			// Any other elimination keeps its normal reason, because wheelVictim is null outside
			// the try block in Tick.
			if (wheelVictim == null || __instance != wheelVictim) return;
			// The two by-ref results are cleared to null and ItemUseId.Invalid, and the reason is
			// forced to ShootOrDie.
			__1 = null;
			__2 = ItemUseId.Invalid;
			__result = EliminationReason.ShootOrDie;
		}
	}
	internal static void Install() {
		Writer<LaserImpact>.write = (w, m) => w.WriteVector3(m.Position);
		Reader<LaserImpact>.read = r => new LaserImpact { Position = r.ReadVector3() };
		// Field order must match the reader below; StopOffset is written last so that the reader
		// can treat it as optional.
		Writer<Wheel>.write = (w, m) => {
			w.WriteByte((byte)m.Phase); w.WriteDouble(m.Start); w.WriteFloat(m.Angle);
			w.WriteUInt(m.Selected); w.WriteInt(m.Ids.Length);
			foreach (uint id in m.Ids) w.WriteUInt(id);
			w.WriteFloat(m.StopOffset);
		};
		Reader<Wheel>.read = r => {
			Wheel m = new() { Phase = (Phase)r.ReadByte(), Start = r.ReadDouble(), Angle = r.ReadFloat(), Selected = r.ReadUInt() };
			int n = r.ReadInt();
			// Each id takes four bytes, so a count that is negative or needs more bytes than
			// remain is rejected before allocating.
			if (n < 0 || n > r.Remaining / 4) throw new System.FormatException("Invalid wheel roster.");
			m.Ids = new uint[n];
			for (int i = 0; i < n; i++) m.Ids[i] = r.ReadUInt();
			// If no trailing float is present, StopOffset stays 0.
			if (r.Remaining >= 4) m.StopOffset = r.ReadFloat();
			return m;
		};
	}
	internal static void Listen() {
		// A host skips the message because Publish has already set View locally.
		NetworkClient.RegisterHandler<Wheel>(m => { if (!NetworkServer.active) View = m; }, true);
		NetworkClient.RegisterHandler<LaserImpact>(m => PlayLaserImpact(m.Position), true);
	}
	private static void PlayLaserImpact(Vector3 position) {
		if (VfxPersistentData.TryGetPooledVfx(VfxType.LaserImpactEffect, out var fx)) {
			fx.transform.SetPositionAndRotation(position, Quaternion.identity);
			fx.Play(true);
		}
		RuntimeManager.PlayOneShot(GameManager.AudioSettings.OrbitalLaserExplosionEvent, position);
	}
	private static void Strike(Vector3 position) {
		if (NetworkClient.active) PlayLaserImpact(position);
		// The local connection is skipped since the host already played the effect above.
		foreach (var p in CourseEffectNetwork.Peers) if (p != NetworkServer.localConnection && p.isReady) p.Send(new LaserImpact { Position = position });
	}
	/// <summary>
	/// Lets a peer that joins mid-event see the wheel that is already showing.
	/// </summary>
	internal static void Snapshot(NetworkConnectionToClient peer) { if (View.Phase != Phase.Hidden) peer.Send(View); }
	private static void Publish(Phase phase, uint[] ids, double start, float angle = 0, uint selected = 0) {
		float offset = 0;
		// Example: if Random.value is 0.3 (below 0.4), distance falls in [0.37, 0.46); a second
		// draw below 0.5 makes it negative. With one id the offset stays 0.
		if (phase == Phase.Spin && ids.Length > 1) {
			float distance = UnityEngine.Random.value < .4f ? UnityEngine.Random.Range(.37f, .46f) : UnityEngine.Random.Range(.02f, .37f);
			offset = UnityEngine.Random.value < .5f ? -distance : distance;
		}
		View = new() { Phase = phase, Ids = ids, Start = start, Angle = angle, Selected = selected, StopOffset = offset };
		foreach (var p in CourseEffectNetwork.Peers) p.Send(View);
	}
	internal static void Clear() { players.Clear(); safe.Clear(); gifts = null; resolved = false; View = default; ShootWheel.Clear(); }
	/// <summary>
	/// Hidden is broadcast only if clients are showing something, then local state is wiped.
	/// </summary>
	internal static void Reset() { if (View.Phase != Phase.Hidden) Publish(Phase.Hidden, Array.Empty<uint>(), 0); Clear(); }
	internal static void Begin() {
		Clear();
		players.AddRange(Candidates()); gifts = GiftItems().ToArray();
		// With no candidates or no gifts nothing is published and View stays Hidden after Clear.
		if (players.Count == 0 || gifts.Length == 0) return;
		Publish(Phase.Challenge, players.Select(p => p.netId).ToArray(), Expansion.Now);
	}
	internal static void Shot(PlayerInfo hitter) {
		// Duplicate hits are ignored because safe.Add returns false for a netId that is already
		// safe.
		if (View.Phase != Phase.Challenge || !ChaosEvents.Active(ChaosEvent.ShootOrDie) || !players.Contains(hitter) || !safe.Add(hitter.netId)) return;
		Refresh();
	}
	private static void Refresh() {
		players.RemoveAll(p => !EventWorld.Playing(p));
		uint[] exposed = players.Where(p => !safe.Contains(p.netId)).Select(p => p.netId).ToArray();
		// Example: three listed players with two safe gives one exposed id; the Challenge is
		// republished with that id and the original Start.
		if (exposed.Length > 0) { Publish(Phase.Challenge, exposed, View.Start); return; }
		// Reached when everyone is safe; if the list emptied or nobody earned safety, the event
		// just ends.
		if (players.Count == 0 || safe.Count == 0) { Reset(); return; }
		Publish(Phase.Gift, Array.Empty<uint>(), Expansion.Now);
		// Each remaining player gets an independent random gift; the integer Range upper bound is
		// exclusive.
		foreach (var p in players) { var item = gifts[UnityEngine.Random.Range(0, gifts.Length)];
			int uses = ItemVariants.NewUses(item, true);
			// If the inventory cannot take the item, it is dropped half a unit above the player
			// instead.
			if (!ItemVariants.Carry(true, () => p.Inventory.ServerTryAddItem(item.Type, uses)))
				ItemVariants.Carry(true, () => HostItemDrop.Spawn(item, p.transform.position + Vector3.up * .5f, item.DroppedLocalRotation, Vector3.zero, true, true, uses));
		}
	}
	internal static void Spin() {
		if (View.Phase != Phase.Challenge) return;
		// Ids is non-empty in Challenge, since Begin and Refresh only publish that phase with at
		// least one id.
		var live = View.Ids; Publish(Phase.Spin, live, Expansion.Now, ShootWheel.Angle(View, Expansion.Now), live[UnityEngine.Random.Range(0, live.Length)]);
	}
	internal static bool Awarded => View.Phase == Phase.Gift;
	/// <summary>
	/// Only an unfinished challenge is cancelled; a spin or result already running is left alone.
	/// </summary>
	internal static void CancelDeadline() { if (View.Phase == Phase.Challenge) Reset(); }
	internal static void Tick(double now) {
		// Exposed players whose match has resolved are dropped, while safe ones stay listed for
		// the gift.
		if (View.Phase == Phase.Challenge) { if (players.RemoveAll(p => !EventWorld.Playing(p) || (!safe.Contains(p.netId) && p.AsGolfer.IsMatchResolved)) > 0) Refresh(); return; }
		if (View.Phase == Phase.Spin && now >= View.Start + SpinSeconds && !resolved) {
			var selected = players.Find(p => p != null && p.netId == View.Selected);
			// If the pick is no longer eligible, the wheel re-spins from now among eligible
			// players still on it.
			if (!Eligible(selected)) {
				uint[] stillExposed = players.Where(Eligible).Where(p => Array.IndexOf(View.Ids, p.netId) >= 0).Select(p => p.netId).ToArray();
				if (stillExposed.Length == 0) { Reset(); return; }
				Publish(Phase.Spin, stillExposed, now, ShootWheel.Angle(View, now), stillExposed[UnityEngine.Random.Range(0, stillExposed.Length)]);
				return;
			}
			// resolved stops a second elimination on later ticks while the Result phase is
			// displayed.
			resolved = true; Publish(Phase.Result, View.Ids, now, ShootWheel.Angle(View, now), View.Selected);
			// A player who is respawning or drowning is not struck, though the Result still shows.
			if (!selected.Movement.IsRespawningOrDrowning) {
				Strike(selected.transform.position);
				wheelVictim = selected.AsGolfer;
				try { wheelVictim.ServerEliminate(EliminationReason.ShootOrDie); }
				finally { wheelVictim = null; }
			}
		}
		// Gift and Result screens close three seconds after their own Start.
		if ((View.Phase == Phase.Gift || View.Phase == Phase.Result) && now >= View.Start + 3) Reset();
	}
}
