using System.Collections.Generic;
using Mirror;
using UnityEngine;

// Server steering for swarm rockets and blinded carts. The server steers its own body and publishes each input
// to subscribed clients, which keep steering their copy from the last input until it is stopped.
// HomeGuidance is the ball-only counterpart.
internal static class VehicleGuidance
{
    internal static readonly HashSet<NetworkConnectionToClient> Peers = new();
    /// <summary>
    /// The server keeps the last input it published, a client the last one it received.
    /// </summary>
    private static readonly Dictionary<uint, Input> inputs = new();

    /// <summary>
    /// Rockets use Heading, Rate (rad/s) and Speed; carts use Turn, Rate (°/s), Speed,
    /// Acceleration and Cap (see BlindedCart.ApplyDrive).
    /// </summary>
    internal struct Input : NetworkMessage
    {
        internal uint Id;
        internal Vector3 Heading;
        internal float Rate, Speed, Turn, Acceleration, Cap;
    }

    private struct Stopped : NetworkMessage { internal uint Id; }

    internal static void Install()
    {
        Writer<Input>.write = (w, m) =>
        {
            w.WriteUInt(m.Id); w.WriteVector3(m.Heading); w.WriteFloat(m.Rate); w.WriteFloat(m.Speed);
            w.WriteFloat(m.Turn); w.WriteFloat(m.Acceleration); w.WriteFloat(m.Cap);
        };
        Reader<Input>.read = r => new Input
        {
            Id = r.ReadUInt(), Heading = r.ReadVector3(), Rate = r.ReadFloat(), Speed = r.ReadFloat(),
            Turn = r.ReadFloat(), Acceleration = r.ReadFloat(), Cap = r.ReadFloat()
        };
        Writer<Stopped>.write = (w, m) => w.WriteUInt(m.Id);
        Reader<Stopped>.read = r => new Stopped { Id = r.ReadUInt() };
    }

    internal static void Listen()
    {
        // On a host the server already owns the table, so its own broadcasts are ignored.
        NetworkClient.RegisterHandler<Input>(m => { if (!NetworkServer.active) inputs[m.Id] = m; }, true);
        NetworkClient.RegisterHandler<Stopped>(m => { if (!NetworkServer.active) inputs.Remove(m.Id); }, true);
    }

    /// <summary>
    /// A new subscriber gets every input still in force; a repeated Subscribe gets nothing.
    /// </summary>
    internal static void Subscribe(NetworkConnectionToClient conn)
    {
        if (!Peers.Add(conn)) return;
        foreach (var input in inputs.Values) conn.Send(input);
    }

    internal static void Publish(Input input)
    {
        inputs[input.Id] = input;
        foreach (var peer in Peers) peer.Send(input);
    }

    /// <summary>
    /// Only a vehicle that is being guided is announced as stopped, so repeated stops send nothing.
    /// </summary>
    internal static void Stop(uint id)
    {
        if (!inputs.Remove(id)) return;
        foreach (var peer in Peers) peer.Send(new Stopped { Id = id });
    }

    internal static bool Get(uint netId, out Input input) => inputs.TryGetValue(netId, out input);

    internal static void Clear()
    {
        inputs.Clear();
        Peers.Clear();
    }

    /// <summary>
    /// Turns the flight direction toward Heading by at most Rate × step radians and flies on at
    /// Speed: at 2.6 rad/s and 0.02 s a step turns about 3°. The nose follows the direction.
    /// </summary>
    internal static void SteerRocket(Rigidbody body, Input input)
    {
        var velocity = body.linearVelocity;
        var forward = velocity.sqrMagnitude > .0001f ? velocity.normalized : body.rotation * Vector3.forward;
        var direction = input.Heading.sqrMagnitude > .0001f
            ? Vector3.RotateTowards(forward, input.Heading, input.Rate * Time.fixedDeltaTime, 0f) : forward;
        body.linearVelocity = direction * input.Speed;
        body.MoveRotation(Quaternion.LookRotation(direction));
    }
}
