/*
 * Defines the catalogue of chaos events and works out the default value of any match setup rule
 * that belongs to it. All is a fixed, ordered list of EventOption entries. Each entry has a name,
 * a description, a number and optional per-event settings built with chained Add calls. Default
 * first answers a handful of global rules directly. Any other rule number is turned into a
 * position in a flat grid of sixteen slots per event, so where an event sits in All decides which
 * rule numbers reach it. Slot 0 of each event is its on switch, and every other slot is looked up
 * among that event's settings by key.
 */
using System;

/// <summary>
/// Holds only constants and static readonly data, with no mutable state. All is built once when the
/// type is first initialized, and Default only reads it.
/// </summary>
internal static class EventCatalog {
    /// <summary>
    /// Rule numbers 20480 to 20484 and 20487 are the global chaos rules that Default answers before
    /// doing any per-event arithmetic. Rules 20485 and 20486 are not named here, so Default returns
    /// false for them: they fall below 20736, and the option index becomes negative.
    /// </summary>
    internal const MatchSetupRules.Rule Enabled = (MatchSetupRules.Rule)20480;
    internal const MatchSetupRules.Rule Interval = (MatchSetupRules.Rule)20481;
    internal const MatchSetupRules.Rule ChatAnnouncements = (MatchSetupRules.Rule)20482;
    internal const MatchSetupRules.Rule RareChance = (MatchSetupRules.Rule)20483;
    internal const MatchSetupRules.Rule LobbyTimer = (MatchSetupRules.Rule)20484;
    internal const MatchSetupRules.Rule RepeatGap = (MatchSetupRules.Rule)20487;
    /// <summary>
    /// Upper bound for the RepeatGap rule, whose default in Default is 10.
    /// </summary>
    internal const int MaxRepeatGap = 50;
    /// <summary>
    /// Equals the upper bound 8 given to Recall's "Recent effects to recall" setting in All, but
    /// the two are separate literals, so changing one leaves the other as it is.
    /// </summary>
    internal const int MaxRecall = 8;

    /// <summary>
    /// These aliases take their rule numbers from Expansion. Default checks them before any other
    /// rule and before the per-event arithmetic, so their fixed answers (100 for the bonus, 0 for
    /// the gap) win wherever their numbers fall.
    /// </summary>
    private const MatchSetupRules.Rule ComebackBonus = Expansion.Bonus;
    private const MatchSetupRules.Rule ComebackGap = Expansion.Gap;
    /// <summary>
    /// Each event owns sixteen consecutive rule numbers. Default divides the option index by this
    /// stride to pick the event and takes the remainder as the slot; for example, option 35 is
    /// event 2, slot 3.
    /// </summary>
    private const int SettingStride = 16;
    /// <summary>
    /// 672 is 42 × 16, which splits the events into two ranges. Rules from 20736 reach event
    /// indices 0 to 41 (Player Speed through Golf Cart Rain). Rules from 24576 continue at index 42
    /// (Bumper Golfers) and onward.
    /// </summary>
    private const int EditableBase = 672;
    /// <summary>
    /// Slot 0 of every event is its enabled switch, and Default reports it as On without looking at
    /// the event's settings.
    /// </summary>
    private const int EnabledSetting = 0;
    /// <summary>
    /// Default value for on/off rules: chat announcements and every event's enabled slot.
    /// </summary>
    private const float On = 1f;

    /// <summary>
    /// Order matters here because Default finds an event by its index, so inserting, removing or
    /// reordering an entry shifts the rule numbers of every event after it. Each chained Add(slot,
    /// label, default, min, max, format) declares one setting. Slots need not be added in order
    /// (Drunk Shot adds slot 5 first) or start at 2 (Rubber Balls and Ball Shape begin at 3). Two
    /// settings, "Keep gameplay HUD sharp" and "Equal chance to slow down or speed up", range from
    /// 0 to 1 and pass a null format.
    /// </summary>
    internal static readonly EventOption[] All = new EventOption[] {
        Range(ChaosEvent.Speed, "Player Speed", "Sets everyone's running speed.", 10, 20, 400),
        Range(ChaosEvent.Size, "Shared Player Size", "All golfers share one randomly rolled base size.", 15, 10, 300, true),
        Range(ChaosEvent.Swing, "Swing Power", "Sets the power of every golf swing.", 15, 10, 300),
        new EventOption(ChaosEvent.CrazyCarts, "Crazy Golf Carts", "Overdrives cart speed, acceleration and brakes.", 30, true)
            .Add(2, "Speed limit", 5000, 100, 10000, "{0:0}%").Add(3, "Acceleration", 1000, 100, 5000, "{0:0}%").Add(4, "Brake strength", 2500, 100, 5000, "{0:0}%"),
        new EventOption(ChaosEvent.ZombieCarts, "Zombie Golf Cart", "Your free cart wakes up and drives itself with the Flash Camera settings.", 0, false, 120)
            .Add(2, "Time before the cart wakes up", 5, 1, 15, "{0} s"),
        new EventOption(ChaosEvent.FreeCarts, "Free Golf Cart", "Places a cart near each player facing their view.", 0),
        new EventOption(ChaosEvent.Mines, "Huge Mines", "Multiplies your current Chaos landmine settings.", 30, true)
            .Add(2, "World size", 3, 1, 10, "{0}×").Add(3, "Knockback", 2, 1, 10, "{0}×").Add(4, "Proximity radius", 2, 1, 10, "{0}×").Add(5, "Blast radius", 2, 1, 10, "{0}×"),
        new EventOption(ChaosEvent.Ammo, "Infinite Item Use", "Refills every inventory item when its uses run out.", 10),
        new EventOption(ChaosEvent.Wind, "Extreme Wind", "Blows from the cup toward the tee.", 15)
            .Add(2, "Headwind", 300, 300, 600, "{0} km/h"),
        new EventOption(ChaosEvent.OtherBalls, "Hit Other Players' Balls", "Lets everyone strike other players' golf balls.", 10),
        new EventOption(ChaosEvent.Slow, "Stop and Stare", "Slows all players to a crawl.", 8)
            .Add(2, "Player speed", 10, 1, 100, "{0:0}%"),
        new EventOption(ChaosEvent.Feast, "Item Feast", "Deals different pickups in front of each player.", 0).Add(2, "Items per player", 4, 1, 16, "{0}"),
        new EventOption(ChaosEvent.Rain, "Item Rain", "Drops different items over each player, 2–3 seconds apart.", 0)
            .Add(2, "Drop height", 12, 5, 30, "{0} m").Add(3, "Mine grace period", 500, 0, 5000, "{0} ms").Add(4, "Items per player", 3, 1, 16, "{0}"),
        new EventOption(ChaosEvent.Protection, "Hole Protection", "Golfers and balls stay on their side of the shield. Touching the wall knocks golfers out. Lightning strikes inside and around it.", 10)
            .Add(2, "Shield radius", 4, 2, 12, "{0} m").WithCupOdds(false),
        new EventOption(ChaosEvent.Fart, "Fart", "Everyone leaves a little surprise behind. Stock clients see a coffee pickup.", 0),
        new EventOption(ChaosEvent.Carpet, "Carpet Bomb", "An airstrike sweeps from the cup past the nearest player.", 0)
            .Add(2, "Strike scatter", 4, 0, 12, "{0} m").Add(3, "Distance past target", 8, 0, 50, "{0} m"),
        new EventOption(ChaosEvent.Explosive, "Explosive Swing", "Club impacts trigger an explosion.", 10),
        new EventOption(ChaosEvent.Teleport, "Teleport to Ball", "After a three-second countdown, move to open ground beside your ball.", 0, true),
        new EventOption(ChaosEvent.Backwards, "Shooting Backwards", "Golf shots fly backwards at the same speed and elevation.", 20, true),
        new EventOption(ChaosEvent.Jumps, "Infinite Jumps", "Press jump again in midair to jump.", 10, true),
        new EventOption(ChaosEvent.Moon, "Moon Gravity", "Changes gravity for players, balls, carts and loose objects.", 10, true)
            .Add(2, "Gravity", 50, 1, 200, "{0:0}%"),
        new EventOption(ChaosEvent.Knockback, "Huge Knockback", "Scales knockback from hits and blasts. 100% is normal strength.", 15, true)
            .Add(2, "Knockback strength", 300, 0, 1000, "{0:0}%"),
        new EventOption(ChaosEvent.Faster, "Faster Timer", "Speeds up the next chaos draws.", 0).Add(2, "Draw speed multiplier", 3, 1, 10, "{0}×"),
        new EventOption(ChaosEvent.Recall, "Recall", "Replays the available effects from the most recent draws.", 0).Add(2, "Recent effects to recall", 3, 1, 8, "{0}"),
        new EventOption(ChaosEvent.Double, "Double Chaos", "Starts multiple different compatible effects per draw.", 0).Add(2, "Effects per draw", 2, 2, 5, "{0}"),
        new EventOption(ChaosEvent.MoreTime, "More Chaos Time", "Extends the duration of newly started timed effects.", 0).Add(2, "Effect duration", 200, 100, 500, "{0}%"),
        new EventOption(ChaosEvent.LuckyDraw, "Lucky Draw", "Boosts the chance of a rare event on upcoming draws.", 0).Add(2, "Rare chance multiplier", 3, 1, 10, "{0}×"),
        new EventOption(ChaosEvent.Potato, "Hot Potato", "Pass it by touching, hitting, flashing or swapping with another golfer, or sharing a cart when someone boards or leaves. The fuse keeps ticking.", 60)
            .Add(2, "Blast radius", 12, 1, 50, "{0} m").Add(3, "Blast knockback", 300, 10, 1000, "{0:0}%"),
        new EventOption(ChaosEvent.Rubber, "Rubber Balls", "Rolls one rebound height for this draw. At 100%, a bounce on level ground returns to its previous height.", 20)
            .Add(3, "Minimum rebound height", 75, 25, 200, "{0:0}%").Add(4, "Maximum rebound height", 125, 25, 200, "{0:0}%"),
        new EventOption(ChaosEvent.Swap, "Trading Places", "After a three-second countdown, everyone swaps places, including drivers and passengers.", 0, true),
        new EventOption(ChaosEvent.Bags, "Bag Shuffle", "Pass your equipped item, or a random item, to another player. Empty bags can receive one.", 0),
        new EventOption(ChaosEvent.Reroll, "Random Inventory", "Replace each occupied slot with a different random item.", 0),
        new EventOption(ChaosEvent.Ride, "Need a Ride?", "Carts chase the nearest golfer, checking every second. Chasing carts return to dry ground after a splash, and can also recover from lava during matches.", 20)
            .Add(2, "Speed limit", 400, 10, 2000, "{0:0}%")
            .Add(3, "Acceleration", 200, 10, 2000, "{0:0}%")
            .Add(4, "Turn speed", 120, 15, 360, "{0}°/s"),
        new EventOption(ChaosEvent.FasterPickups, "Faster Item Pickups", "Purple item boxes recharge faster, including boxes already refilling.", 20)
            .Add(2, "Recharge speed bonus", 300, 0, 1000, "+{0:0}%"),
        new EventOption(ChaosEvent.Follow, "Follow Through", "Your next ball strike launches you after the ball a moment later.", 20, true)
            .Add(2, "Launch delay", 1000, 100, 3000, "{0} ms")
            .Add(3, "Share of shot speed", 60, 10, 150, "{0:0}%")
            .Add(4, "Maximum launch speed", 35, 5, 80, "{0} m/s"),
        new EventOption(ChaosEvent.Lost, "Lost and Found", "Drops a copy of each golfer's last used item. Elephant Guns come fully loaded. Other items have one use.", 0),
        new EventOption(ChaosEvent.Bank, "Bank Shot", "The first wall rebound after each shot boosts the ball.", 20, false, 300)
            .Add(2, "Rebound speed", 150, 100, 1000, "{0:0}%")
            .Add(3, "Maximum rebound speed", 60, 5, 500, "{0} m/s"),
        new EventOption(ChaosEvent.Catch, "Catch Me If You Can", "Full purple boxes flee at a share of normal running speed. Use a boost to catch one in motion.", 20, true)
            .Add(2, "Escape trigger distance", 3, 1, 8, "{0} m")
            .Add(3, "Jump distance", 4, 1, 10, "{0} m")
            .Add(4, "Catch window after landing", 1250, 0, 5000, "{0} ms")
            .Add(5, "Escape speed (% of player speed)", 110, 10, 300, "{0:0}%"),
        new EventOption(ChaosEvent.WrongWay, "Wrong Way Round", "Putt through the gap in the rotating magnetic field around the cup.", 15, true)
            .Add(2, "Shield arc", 90, 30, 270, "{0}°")
            .Add(3, "Rotation period", 6, 2, 20, "{0} s")
            .Add(4, "Repulsion speed", 8, 2, 30, "{0} m/s")
            .WithCupOdds(false),
        new EventOption(ChaosEvent.Drunk, "Drunk Shot", "One turn rate is drawn for all balls. Each ball picks its own direction at random intervals.", 20)
            .Add(5, "Minimum turn rate", 50, 10, 360, "{0}°/s")
            .Add(2, "Maximum turn rate", 360, 10, 360, "{0}°/s")
            .Add(3, "Shortest turn", 300, 100, 3000, "{0} ms")
            .Add(4, "Longest turn", 1400, 100, 5000, "{0} ms"),
        new EventOption(ChaosEvent.ComingHome, "I'm Coming Home", "Your ball chases you. Dodge it and it circles back. On a hit it drops, then chases again two seconds after you get up.", 20)
            .Add(2, "Acceleration", 4, 1, 20, "{0} m/s²")
            .Add(3, "Maximum chase speed", 18, 5, 45, "{0} m/s")
            .Add(4, "Approach turn speed", 240, 60, 360, "{0}°/s"),
        new EventOption(ChaosEvent.CartRain, "Golf Cart Rain", "Drops one cart just ahead of each golfer and another behind them.", 0),
        new EventOption(ChaosEvent.Bumper, "Bumper Golfers", "Golfers bounce off each other, dives shove golfers and carts, and colliding carts push each other apart.", 50)
            .Add(2, "Running impact", 200, 0, 1000, "{0}%")
            .Add(3, "Dive impact", 300, 0, 1000, "{0}%")
            .Add(4, "Cart impact", 300, 0, 1000, "{0}%")
            .Add(5, "Minimum closing speed", 2, 1, 15, "{0} m/s")
            .Add(6, "Maximum impulse", 35, 2, 100, "{0} m/s"),
        new EventOption(ChaosEvent.Slippery, "Slippery Fingers", "Your next item use might drop the item instead.", 30).Add(2, "Drop chance", 50, 0, 100, "{0}%"),
        new EventOption(ChaosEvent.Dive, "Dive Mania", "Golfers dive at independently rolled intervals.", 30).Add(2, "Minimum delay", 3, 1, 60, "{0} s").Add(3, "Maximum delay", 15, 1, 60, "{0} s"),
        new EventOption(ChaosEvent.Blind, "Blind Shot", "Hides shot power. Extra hides the entire shot indicator.", 20).Add(2, "Extra chance", 33, 0, 100, "{0}%"),
        new EventOption(ChaosEvent.Reverse, "Reversed Wiring", "Reverses camera controls, movement controls, or both. Reversed movement also swaps the golf cart pedals and reverses steering.", 20)
            .Add(2, "Camera share", 50, 0, 100, "{0}%").Add(3, "Chance to reverse both", 25, 0, 100, "{0}%"),
        new EventOption(ChaosEvent.Calm, "No Wind", "Suppresses all wind until it expires.", 45),
        new EventOption(ChaosEvent.Slip, "Slippery Course", "Golfers lose their footing at independent intervals.", 25)
            .Add(2, "Minimum delay", 6, 1, 60, "{0} s").Add(3, "Maximum delay", 15, 1, 60, "{0} s").Add(4, "Slide speed", 9, 2, 30, "{0} m/s"),
        new EventOption(ChaosEvent.Fever, "Fairway Fever", "The course warps and changes colour while the audio wavers.", 15)
            .Add(2, "Visual strength", 55, 0, 100, "{0}%").Add(3, "Audio strength", 30, 0, 100, "{0}%"),
        new EventOption(ChaosEvent.LostGolfers, "Get Lost", "After a three-second countdown, each golfer teleports to a random safe spot.", 0)
            .Add(2, "Minimum distance", 15, 1, 150, "{0} m").Add(3, "Maximum distance", 70, 1, 300, "{0} m"),
        new EventOption(ChaosEvent.Blur, "Blurry Vision", "Blurs the course at the rolled strength. Turn off Keep gameplay HUD sharp to blur the gameplay HUD too.", 15)
            .Add(2, "Minimum blur", 35, 0, 100, "{0}%")
            .Add(3, "Maximum blur", 100, 0, 100, "{0}%")
            .Add(4, "Keep gameplay HUD sharp", 1, 0, 1, null),
        new EventOption(ChaosEvent.Shape, "Ball Shape", "One shape is drawn for everyone's ball.", 45).Add(3, "Cube weight", 33, 0, 100, "{0}%").Add(4, "Egg weight", 33, 0, 100, "{0}%"),
        new EventOption(ChaosEvent.Seek, "Flag Seeker", "Shots gently curve toward a flag ahead of them.", 25).Add(2, "Range", 200, 5, 500, "{0} m").Add(3, "Far turn speed", 4, 0, 180, "{0}°/s").Add(4, "Near turn speed", 24, 1, 360, "{0}°/s"),
        new EventOption(ChaosEvent.Drone, "Drone Controller", "Look left or right to steer your airborne shot. Gravity controls its arc.", 20).Add(2, "Steering speed", 80, 5, 360, "{0}°/s"),
        new EventOption(ChaosEvent.Scammer, "Scammer Balls", "Lookalikes copy your ball in flight. Only you can hit them. A swing that hits one or more of your balls counts as one stroke.", 50).Add(2, "Decoys per golfer", 6, 1, 12, "{0}").Add(3, "Spread", 4, 1, 15, "{0} m"),
        new EventOption(ChaosEvent.Sticky, "Sticky Balls", "Your next shot sticks to its first surface until struck again.", 25),
        new EventOption(ChaosEvent.Communist, "Communist Balls", "All balls look alike. Hitting any ball costs the hitter a stroke.", 35),
        new EventOption(ChaosEvent.Warp, "Time Warp", "The course, chaos clock and game audio run at the same rolled speed.", 25).Add(2, "Minimum speed", 50, 10, 500, "{0}%").Add(3, "Maximum speed", 200, 10, 500, "{0}%").Add(4, "Equal chance to slow down or speed up", 1, 0, 1, null),
        new EventOption(ChaosEvent.Ice, "Icy Surface", "All playable ground behaves like the game's ice for golfers, carts, balls and loose items.", 45),
        new EventOption(ChaosEvent.MagnetCup, "Magnet Hole", "Even resting balls slowly accelerate toward the cup.", 15).Add(2, "Range", 200, 5, 500, "{0} m").Add(3, "Outer pull", 2, 1, 100, "{0} cm/s²").Add(4, "Inner pull", 18, 1, 80, "{0} m/s²"),
        new EventOption(ChaosEvent.Field, "Minefield", "Plants mines on the green and fairway within 50 m of the cup. They stay armed after the draw.", 0).Add(2, "Number of mines", 12, 1, 48, "{0}").Add(3, "Arming delay", 2, 1, 15, "{0} s").Add(4, "Player and ball clearance", 8, 2, 40, "{0} m").Add(5, "Cup clearance", 7, 2, 40, "{0} m").Add(6, "Mine spacing", 6, 2, 40, "{0} m"),
        new EventOption(ChaosEvent.Night, "Night Time", "Darkens the course. Golfers, balls and the cup cast light on nearby ground.", 25)
            .Add(2, "Darkness", 80, 0, 95, "{0}%").Add(3, "Glow strength", 70, 10, 100, "{0}%"),
        new EventOption(ChaosEvent.Leader, "Leader Hunt", "Knock out the leader to steal a share of their points.", 30).Add(2, "Score stolen", 5, 0, 100, "{0}%"),
        new EventOption(ChaosEvent.Doge, "Dodgeball", "Knock another golfer out with your own ball to score.", 25).Add(2, "Points per knockout", 15, 1, 200, "{0}"),
        new EventOption(ChaosEvent.Mystery, "?????", "Runs a hidden compatible timed effect.", 25),
        new EventOption(ChaosEvent.MoveCup, "Moving Hole", "The cup relocates to a safe spot on the green.", 25)
            .Add(2, "Minimum delay", 5, 1, 60, "{0} s").Add(3, "Maximum delay", 10, 1, 60, "{0} s").Add(4, "Travel radius", 8, 2, 35, "{0} m").WithCupOdds(true),
        new EventOption(ChaosEvent.Only, "Only Enhanced Items", "Item boxes turn gold and grant enhanced items while the effect lasts. Eligible new items are always enhanced.", 35),
        new EventOption(ChaosEvent.Comeback, "Comeback Is Real", "The last golfer gains a share of the leader's score.", 0).Add(2, "Leader score share", 10, 0, 100, "{0}%"),
        new EventOption(ChaosEvent.Rotate, "Rotating Wind", "Wind wanders smoothly in strength and heading.", 30)
            .Add(2, "Starting wind", 100, 0, 600, "{0} km/h")
            .Add(3, "Maximum turn", 25, 1, 180, "{0}°/s")
            .Add(4, "Speed change per second", 5, 1, 100, "{0} km/h")
            .Add(5, "Minimum wind", 0, 0, 500, "{0} km/h")
            .Add(6, "Maximum wind", 400, 5, 800, "{0} km/h"),
        new EventOption(ChaosEvent.RandomHole, "Random Hole Size", "Rolls the cup diameter once for this hole. Drawing it again replaces that size.", 0)
            .Add(2, "Minimum hole size", 50, 10, 500, "{0}%").Add(3, "Maximum hole size", 500, 10, 500, "{0}%"),
        SizeRoll(ChaosEvent.RandomPlayerSize, "Individual Player Size", "Each golfer rolls a separate size multiplier.", 1000),
        SizeRoll(ChaosEvent.RandomItemSize, "Random Item Size", "Loose items roll individual sizes and keep them until picked up.", 3000),
        SizeRoll(ChaosEvent.RandomCartSize, "Random Golf Cart Size", "Each cart rolls a size. Board it to borrow its size.", 1000),
        new EventOption(ChaosEvent.ShootOrDie, "Shoot or Die", "Hit your own ball to leave the wheel. If everyone succeeds, each golfer gets an enhanced item.", 20, true),
        new EventOption(ChaosEvent.LuckyBoxes, "Lucky Boxes", "Each item box on the course turns gold until it gives out one enhanced item or the round ends.", 0),
        new EventOption(ChaosEvent.DriveThrough, "Drive Through", "Everyone eats a Jumbo Burger. A VIP order gives the whole group enhanced burgers.", 0, true).Add(2, "VIP order chance", 20, 0, 100, "{0}%"),
        new EventOption(ChaosEvent.GhostGolfers, "Ghost Golfers", "Golfers disappear from one another’s view until the timer runs out.", 10, true),
        new EventOption(ChaosEvent.IceAge, "Ice Age", "All golfers freeze instantly and carry their momentum into the ice.", 4, true, 30),
        new EventOption(ChaosEvent.GettingHot, "Getting Hot", "Sets golfers on fire.", 0),
        new EventOption(ChaosEvent.SelfProtection, "Self-Protection", "Activates every golfer's electromagnet shield.", 0, true),
        new EventOption(ChaosEvent.BackToSpawn, "Back to Spawn", "Unfinished golfers and their balls return to their own tees. The round countdown clears.", 0, true),
        new EventOption(ChaosEvent.JustFinish, "Just Finish Already", "Unfinished golfers and their balls move onto the green. Putt within five seconds. Moving balls get overtime.", 0, true)
            .Add(2, "Distance from cup", 5, 1, 50, "{0} m")
    };

    /// <summary>
    /// Builds the shared shape used by the three random-size events: a minimum and maximum
    /// percentage with defaults of 30 and 300 and a floor of 30. The caller picks the ceiling for
    /// both. Random Item Size passes 3000, so its maximum can reach 3000%, while the player and
    /// cart versions stop at 1000%.
    /// </summary>
    private static EventOption SizeRoll(ChaosEvent id, string name, string description, int limit) {
        // The 35, true and 120 arguments are fixed here, so all three size events share them, and
        // changing them changes all three.
        return new EventOption(id, name, description, 35, true, 120)
            .Add(2, "Minimum size", 30, 30, limit, "{0}%")
            .Add(3, "Maximum size", 300, 30, limit, "{0}%");
    }

    /// <summary>
    /// Builds a minimum/maximum percentage pair held between 1 and 500. The caller's value is
    /// passed in the position named seconds, and full defaults to false. For example, Player Speed
    /// passes 20 and 400, so its two settings start at 20% and 400%. Of the three callers, only
    /// Shared Player Size passes full as true.
    /// </summary>
    private static EventOption Range(ChaosEvent id, string name, string desc, int seconds, int min, int max, bool full = false) {
        return new EventOption(id, name, desc, seconds, full, 120).Add(2, "Minimum", min, 1, 500, "{0:0}%").Add(3, "Maximum", max, 1, 500, "{0:0}%");
    }

    /// <summary>
    /// Sets value and returns true when the rule is recognised; otherwise it returns false and
    /// leaves value at 0. It reads only constants and All and changes nothing, so the order of
    /// calls does not matter.
    /// </summary>
    internal static bool Default(MatchSetupRules.Rule rule, out float value) {
        // Zeroing first means every false return yields 0. It also supplies the 0 default for
        // ComebackGap, Enabled and LobbyTimer, which return without assigning value.
        value = 0f;
        // Checked ahead of the numeric mapping, so these aliased rules always get their fixed
        // values, even if their numbers would also land inside an event's slot range.
        if (rule == ComebackBonus) { value = 100f; return true; }
        if (rule == ComebackGap) return true;
        // Enabled and LobbyTimer both default to 0.
        if (rule == Enabled || rule == LobbyTimer) return true;
        if (rule == ChatAnnouncements) { value = On; return true; }
        if (rule == RareChance) { value = 10f; return true; }
        if (rule == Interval) { value = 30f; return true; }
        if (rule == RepeatGap) { value = 10f; return true; }
        // Maps both rule ranges onto one option index. Rule 20738 gives option 2, which is Player
        // Speed (index 0), slot 2. Rule 24578 gives 24578 − 24576 + 672 = 674, which is index 42
        // (Bumper Golfers), slot 2. Rule 21392 gives 656, which is index 41 (Golf Cart Rain), slot
        // 0.
        int option = rule >= (MatchSetupRules.Rule)24576 ? (int)rule - 24576 + EditableBase : (int)rule - 20736;
        // Rules from 21408 up to 24575 would give an option of 672 or more. They are rejected here
        // so they cannot become a second address for events already reached through the 24576
        // range.
        if (rule < (MatchSetupRules.Rule)24576 && option >= EditableBase) return false;
        // A negative option comes from any unnamed rule below 20736, such as 20485 or 20600. The
        // upper check turns away numbers past the last event's sixteen slots, so indexing All
        // below cannot go out of range.
        if (option < 0 || option >= All.Length * SettingStride) return false;
        EventOption candidate = All[option / SettingStride];
        // The enabled slot answers On for every event, whatever settings the event declares.
        if (option % SettingStride == EnabledSetting) { value = On; return true; }
        // The setting's Key is compared with the full rule number, not with the slot, so a setting
        // is found only if its Key carries the same numbering that Default computes. The first
        // match wins.
        foreach (ChaosSetting setting in candidate.Settings) if ((int)setting.Key == (int)rule) { value = setting.Default; return true; }
        // A slot that no setting of the event matches returns false, with value still 0.
        return false;
    }
}
