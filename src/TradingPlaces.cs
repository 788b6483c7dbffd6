using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

// Trading Places: when the countdown ends, every golfer takes another golfer's place, cart seats included.
// Each owner moves its own golfer, because the server moving another golfer would not reach the owner's golf
// state. The server empties the seats first and fills them again once the golfers have arrived.
internal static class TradingPlaces
{
    /// <summary>
    /// Connections that handle Move. Every remote golfer must be one, or the event cannot start.
    /// </summary>
    internal static readonly HashSet<NetworkConnectionToClient> Peers = new();
    private static readonly List<(PlayerInfo Player, GolfCartInfo Cart, int Seat)> seats = new();
    private static double seatAt;
    /// <summary>Seconds between the moves and the seating.</summary>
    private const double SeatDelay = .5;

    private struct Move : NetworkMessage { public Vector3 Point; public Quaternion Facing; }

    internal static void RegisterSerializers()
    {
        Writer<Move>.write = (w, m) => { w.WriteVector3(m.Point); w.WriteQuaternion(m.Facing); };
        Reader<Move>.read = r => new Move { Point = r.ReadVector3(), Facing = r.ReadQuaternion() };
    }

    internal static void StartServer() => Cancel();

    internal static void StartClient() =>
        NetworkClient.RegisterHandler<Move>(m => Arrive(GameManager.LocalPlayerInfo, m.Point, m.Facing), true);

    private static bool Movable(PlayerInfo p) => EventWorld.Playing(p) && !p.Movement.IsRespawningOrDrowning;

    internal static bool Ready(List<PlayerInfo> players)
    {
        var moving = players.Where(Movable).ToList();
        return moving.Count >= 2 && moving.All(p => p.isLocalPlayer || Peers.Contains(p.connectionToClient));
    }

    /// <summary>
    /// Server only. The golfers are shuffled and each takes the place of the next one, so nobody
    /// keeps their own.
    /// </summary>
    internal static void Start(List<PlayerInfo> players, double now)
    {
        Cancel();
        var moving = players.Where(Movable).OrderBy(_ => Random.value).ToList();
        if (moving.Count < 2) return;
        var places = moving.Select(p =>
        {
            var cart = p.ActiveGolfCartSeat.golfCart;
            return (Point: p.transform.position, Facing: p.transform.rotation, Cart: cart,
                Seat: cart != null ? FenviTec.Passengers(cart).IndexOf(p) : -1);
        }).ToList();
        // Every seat is emptied before anyone moves, so a seat can go to whoever takes its place.
        foreach (var p in moving)
            if (p.ActiveGolfCartSeat.golfCart != null) p.ExitGolfCart(GolfCartExitType.TeleportOutOfCart);
        for (int i = 0; i < moving.Count; i++)
        {
            var player = moving[i];
            var place = places[(i + 1) % moving.Count];
            if (player.isLocalPlayer) Arrive(player, place.Point, place.Facing);
            else player.connectionToClient?.Send(new Move { Point = place.Point, Facing = place.Facing });
            if (place.Cart != null) seats.Add((player, place.Cart, place.Seat));
        }
        // Seats are filled lowest first, so the driver's seat goes to whoever took the driver's place.
        seats.Sort((a, b) => a.Seat.CompareTo(b.Seat));
        seatAt = now + SeatDelay;
    }

    internal static void Tick(double now)
    {
        if (seats.Count == 0 || now < seatAt) return;
        foreach (var (player, cart, _) in seats)
            if (Movable(player) && cart != null && !cart.AsEntity.IsDestroyed
                && player.ActiveGolfCartSeat.golfCart == null)
                cart.ServerTryAssignPassengerToSeat(player);
        seats.Clear();
    }

    internal static void Cancel() => seats.Clear();

    private static void Arrive(PlayerInfo p, Vector3 point, Quaternion facing)
    {
        if (!EventWorld.Playing(p)) return;
        if (p.ActiveGolfCartSeat.golfCart != null) p.ExitGolfCart();
        p.Movement.Teleport(point, facing, true);
    }
}
