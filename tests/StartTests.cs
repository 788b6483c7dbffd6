/*
 * Loads the plugin into a hosted match, sets rule 20480 to 1 and 20481 to 5, runs 400 frames and
 * checks the console log and the drawn GUI. Console output is captured and restored in finally, so
 * a throwing step cannot leave later tests writing into the capture.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void ThePluginLoadsWithEveryPatchAndRunsChaosEventsInAHostedMatch()
    {
        var log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try
        {
            HostedMatch.Handles match = Plugin.Match();
            match.Rules.SetValue((MatchSetupRules.Rule)20480, 1f);
            match.Rules.SetValue((MatchSetupRules.Rule)20481, 5f);
            EngineLoop.Run(400);
        }
        finally { Console.SetOut(console); }
        Assert.Contains("Crazy Battle Golf rules and effects loaded.", log.ToString());
        // Any exception text in the captured log fails the test, and the drawn frame must include
        // the text EFFECTS.
        Assert.DoesNotContain("Exception", log.ToString());
        Assert.Contains(GUIDriver.Frame, drawn => drawn.Text == "EFFECTS");
    }
}
