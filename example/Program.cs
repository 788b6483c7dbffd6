// The start: loads the plug-in, starts a hosted match with one simulated remote client, runs N engine frames
// (N from the command line, default 600) and prints what the plug-in logged, sent and drew.
using System;
using System.Linq;
using Mirror;
using UnityEngine;

int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 600;
HostedMatch.Handles match = HostedMatch.Start(HostedMatch.LoadPlugin());
NetworkConnectionToClient remote = MirrorHost.AddClient();
// The remote golfer runs the plug-in too: it sends the plug-in's handshake and subscribes to every kind of update
// (the plug-in's own message types are internal, so they are made by name).
FromRemote("ExpansionNetwork+Hello", m => m.GetType().GetField("Version").SetValue(m, match.Plugin.Info.Metadata.Version.ToString(3)));
FromRemote("ChaosCoffee+Subscribe", m => { foreach (var f in m.GetType().GetFields()) f.SetValue(m, true); });
// The host switches on the plug-in's random events (rule 20480) with a 5 s draw interval (rule 20481) in the setup menu.
match.Rules.SetValue((MatchSetupRules.Rule)20480, 1f);
match.Rules.SetValue((MatchSetupRules.Rule)20481, 5f);
Console.WriteLine($"Hosted match: player netId {match.Player.netId}, ball netId {match.Ball.netId}, cart netId {match.Cart.netId}, " +
    $"remote client connection {remote.connectionId}; running {frames} frames.");

for (int frame = 1; frame <= frames; frame++)
{
    EngineLoop.Step();
    if (frame % 100 == 0 || frame == frames)
    {
        string[] texts = GUIDriver.Frame.Select(d => d.Text).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToArray();
        Console.WriteLine($"-- frame {frame} (t={Time.time:0.00}s): {GUIDriver.Frame.Count} things drawn" +
            (texts.Length > 0 ? ": " + string.Join(" | ", texts.Take(20)) + (texts.Length > 20 ? $" | ... ({texts.Length} texts)" : "") : ""));
    }
}

Console.WriteLine($"Sent to the remote client: {remote.Sent.Count} messages");
foreach (IGrouping<string, object> kind in remote.Sent.GroupBy(m => m.GetType().DeclaringType is Type d ? d.Name + "." + m.GetType().Name : m.GetType().Name))
    Console.WriteLine($"  {kind.Key} x{kind.Count()}");
Console.WriteLine($"Ball at {match.Ball.transform.position}, cart at {match.Cart.transform.position}, player at {match.Player.transform.position}.");
// The host leaves the match; as in Unity, an exception in that call is logged, not thrown.
try { MirrorHost.StopHost(); } catch (Exception e) { Debug.LogException(e); }

void FromRemote(string type, Action<object> fill)
{
    object message = Activator.CreateInstance(typeof(FenviTec).Assembly.GetType(type, true));
    fill(message);
    typeof(MirrorHost).GetMethod(nameof(MirrorHost.FromClient)).MakeGenericMethod(message.GetType()).Invoke(null, new[] { remote, message });
}
