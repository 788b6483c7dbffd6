/*
 * Shows a card on screen for each chaos effect the host fires, on the host and on the connected
 * peers. On the host, Publish builds one Announcement, tailors it for each player with ForPlayer,
 * hands the host's copy straight to Receive and sends the others over Mirror. Peers receive them
 * through the handler that Listen registers, using the serializers that Install sets up. Receive
 * queues cards per scene, and Advance shows the next unexpired one once the current card's
 * Lifetime has passed. Draw runs on repaint: it first paints any countdown cards and pauses the
 * main card's clock while they show, then lays out and animates the current card through DrawCard.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

/// <summary>Plays a card's reading from when the host fires it until it closes.</summary>
internal static class EffectReveal
{
    /// <summary>
    /// Wire message for one card; Install gives it a custom reader and writer.
    /// </summary>
    private struct Announcement : NetworkMessage
    {
        public ChaosEvent Id;
        /// <summary>
        /// Compared with Expansion.Now; zero marks an untimed card that is never skipped and shows
        /// no clock.
        /// </summary>
        public float Deadline;
        /// <summary>
        /// Holds draws remaining for draw-based effects, 1 for a VIP Drive Through, or the rounded
        /// hole size for Random Hole.
        /// </summary>
        public int Value;
        /// <summary>
        /// Optional text joined onto the hint; null when PercentageDetail or ForPlayer supplies
        /// none.
        /// </summary>
        public string Detail;
    }

    /// <summary>
    /// Cards waiting their turn in arrival order; emptied whenever the scene handle changes.
    /// </summary>
    private static readonly Queue<Announcement> pending = new Queue<Announcement>();
    /// <summary>
    /// Seconds each card stays up, counted in unscaled time so time-scale effects don't stretch it.
    /// </summary>
    private const float Lifetime = 3.8f;
    private const float CardScale = 0.81f;
    private static Announcement current;
    /// <summary>
    /// Unscaled time the current card appeared; Draw moves it forward by the length of any pause.
    /// </summary>
    private static double shownAt;
    private static bool visible;
    /// <summary>
    /// Scene handle the queue belongs to; -1 means none, so the next Receive or Draw adopts the
    /// current one.
    /// </summary>
    private static int scene = -1;
    // Non-negative while a countdown holds the screen, the moment it began.
    private static double pausedAt = -1;

    private static readonly Color Pine = new Color32(21, 42, 33, 255);
    private static readonly Color Mint = new Color32(166, 242, 187, 255);
    private static readonly Color Burgundy = new Color32(69, 18, 31, 255);
    private static readonly Color Coral = new Color32(255, 103, 116, 255);
    /// <summary>
    /// Shared by Width, Label and DrawCard, so its text is always whatever was measured or drawn
    /// last.
    /// </summary>
    private static readonly GUIContent content = new GUIContent();
    private static string currentHint;
    private static GUIStyle heading;
    private static GUIStyle nameStyle;
    private static GUIStyle hintStyle;
    private static GUIStyle clockStyle;
    private static GUIStyle suffixStyle;

    /// <summary>
    /// Must run before any Announcement is sent or read. Id travels as a single byte. A message
    /// that ends after Value reads with a null Detail.
    /// </summary>
    internal static void Install()
    {
        Writer<Announcement>.write = (w, m) =>
        {
            w.WriteByte((byte)m.Id);
            w.WriteFloat(m.Deadline);
            w.WriteInt(m.Value);
            w.WriteString(m.Detail);
        };
        Reader<Announcement>.read = r => new Announcement
        {
            Id = (ChaosEvent)r.ReadByte(),
            Deadline = r.ReadFloat(),
            Value = r.ReadInt(),
            Detail = r.Remaining > 0 ? r.ReadString() : null,
        };
    }

    internal static void Listen()
    {
        // Skipped while a server is active, because the host's own card already reached Receive
        // directly from Publish.
        NetworkClient.RegisterHandler<Announcement>(m =>
        {
            if (!NetworkServer.active) Receive(m);
        }, requireAuthentication: true);
    }

    /// <summary>
    /// Host side. For Recall, a negative card deadline whose size exceeds the network time is a
    /// past-effects countdown still running (deadline -105 at time 100 gives -105 &lt; -100). That
    /// countdown already names the effects, so no Recall card is sent.
    /// </summary>
    internal static void Publish(EventOption option)
    {
        // The host's previous cards countdown instead of drawing again.
        if (option.Id == ChaosEvent.Recall)
            foreach (ChaosEvent effect in TeleportWarning.Effects)
                if (TeleportWarning.CardDeadline(effect) < -NetworkTime.time)
                    return;

        var message = new Announcement
        {
            Id = option.Id,
            Deadline = option.Seconds > 0 ? ChaosEvents.End(option.Id) : 0,
        };
        if (option.UsesDraws) message.Value = ChaosEvents.DrawsRemaining(option.Id);
        if (option.Id == ChaosEvent.DriveThrough && DriveThrough.LastVip) message.Value = 1;
        if (option.Id == ChaosEvent.RandomHole)
            message.Value = Mathf.RoundToInt(ChaosEvents.Read(Expansion.RolledHoleSize));

        // Detail is computed once, and then each recipient gets its own copy from ForPlayer.
        message.Detail = PercentageDetail(option);
        Receive(ForPlayer(message, GameManager.LocalPlayerInfo));
        foreach (NetworkConnectionToClient peer in CourseEffectNetwork.Peers)
            if (peer != NetworkServer.localConnection)
            {
                // A connection with no spawned identity passes a null player to ForPlayer.
                PlayerInfo target = peer.identity ? peer.identity.GetComponent<PlayerInfo>() : null;
                peer.Send(ForPlayer(message, target));
            }
    }

    // The card tells each player their own size roll.
    private static Announcement ForPlayer(Announcement message, PlayerInfo player)
    {
        // The struct arrives by value, so replacing Detail here leaves the caller's shared message
        // unchanged for the other peers. A roll of 1.25 reads "Your roll 125%".
        if (message.Id == ChaosEvent.RandomPlayerSize && EventWorld.Playing(player))
            message.Detail = "Your roll " + Percent(100 * SizeEvents.IndividualRoll(player.netId));
        return message;
    }

    /// <summary>
    /// Rounds to the nearest whole number, so 1.234 scaled by 100 gives "123%".
    /// </summary>
    private static string Percent(float value) => Mathf.RoundToInt(value) + "%";

    /// <summary>
    /// Returns null for effects with no number to show, so Advance appends nothing.
    /// </summary>
    private static string PercentageDetail(EventOption o)
    {
        switch (o.Id)
        {
            case ChaosEvent.Speed: return Percent(100 * MatchSetupRules.GetValue(MatchSetupRules.Rule.MoveSpeed));
            case ChaosEvent.Swing: return Percent(100 * MatchSetupRules.GetValue(MatchSetupRules.Rule.SwingPower));
            case ChaosEvent.Size: return Percent(100 * ChaosEvents.Size(1f));
            case ChaosEvent.Moon: return Percent(o.Read(2));
            case ChaosEvent.Knockback: return Percent(o.Read(2));
            case ChaosEvent.Warp: return Percent(ChaosEvents.Read(Expansion.ClockRate));
            default: return null;
        }
    }

    private static void Receive(Announcement m)
    {
        // Ids outside the catalog are dropped, because Draw indexes EventCatalog.All with the
        // current id.
        if ((int)m.Id >= EventCatalog.All.Length) return;
        // A Shoot or Die card is dropped once its wheel is already under way.
        if (m.Id == ChaosEvent.ShootOrDie && ShootOrDie.View.Phase != ShootOrDie.Phase.Hidden) return;
        // A card from a new scene first discards the queue left by the old one.
        if (scene != EventWorld.SceneHandle) Clear();
        scene = EventWorld.SceneHandle;
        pending.Enqueue(m);
        // Shows the card at once if nothing is on screen or paused.
        Advance();
    }

    // Leaving a scene must not leave the previous showdown's card stranded.
    internal static void Clear()
    {
        // Only hides the card; current keeps its old contents until Advance replaces it.
        visible = false;
        pending.Clear();
        scene = -1;
        pausedAt = -1;
    }

    /// <summary>
    /// Does nothing while countdown cards hold the screen, or until the current card has had its
    /// full Lifetime. With shownAt 10 and Lifetime 3.8, a call at 12 returns and a call at 14 moves
    /// on. Cards whose timed effect ended while they waited are discarded without being shown.
    /// </summary>
    private static void Advance()
    {
        if (pausedAt >= 0) return;
        double now = Time.unscaledTimeAsDouble;
        if (visible && now - shownAt < Lifetime) return;
        visible = false;
        while (pending.Count > 0)
        {
            current = pending.Dequeue();
            if (current.Deadline > 0 && current.Deadline <= Expansion.Now) continue;
            // The hint is built once per card here, not on every repaint.
            currentHint = Hint(current);
            if (!string.IsNullOrEmpty(current.Detail)) currentHint += "  ·  " + current.Detail;
            shownAt = now;
            visible = true;
            return;
        }
    }

    /// <summary>
    /// Random Hole and Drive Through depend on Value. Any other id falls back to the catalog
    /// description, which needs an id inside the catalog.
    /// </summary>
    private static string Hint(Announcement m) => m.Id switch
    {
        ChaosEvent.Speed => "Your running speed changed.",
        ChaosEvent.Size => "Everyone shares one size.",
        ChaosEvent.Swing => "Your swing power changed.",
        ChaosEvent.CrazyCarts => "Floor it and hang on!",
        ChaosEvent.FreeCarts => "Your ride is here!",
        ChaosEvent.ZombieCarts => "It was bait! Your cart is alive!",
        ChaosEvent.Mines => "Give mines more room.",
        ChaosEvent.Ammo => "Keep using your items!",
        ChaosEvent.Wind => "Aim into the headwind.",
        ChaosEvent.OtherBalls => "Swing at anyone’s ball.",
        ChaosEvent.Slow => "You can barely move.",
        ChaosEvent.Feast => "Pick up your loot!",
        ChaosEvent.Rain => "Items are raining down!",
        ChaosEvent.Protection => "Keep clear of the shield.",
        ChaosEvent.Fart => "Check behind you.",
        ChaosEvent.Carpet => "Get clear of the airstrike!",
        ChaosEvent.Explosive => "Your hits cause explosions.",
        ChaosEvent.Teleport => "You'll move beside your ball.",
        ChaosEvent.Backwards => "Aim away from your target.",
        ChaosEvent.Jumps => "Jump again in midair.",
        ChaosEvent.Moon => "Gravity has changed.",
        ChaosEvent.Knockback => "Watch the knockback!",
        ChaosEvent.Faster => "Chaos draws come faster.",
        ChaosEvent.Recall => "Past effects are back!",
        ChaosEvent.Double => "Multiple effects per draw.",
        ChaosEvent.MoreTime => "New effects last longer.",
        ChaosEvent.LuckyDraw => "Rare events are likelier.",
        ChaosEvent.Potato => "Pass it before it blows!",
        ChaosEvent.Rubber => "Your ball’s bounce changed.",
        ChaosEvent.Swap => "You'll swap places with another golfer.",
        ChaosEvent.Bags => "Items changed hands.",
        ChaosEvent.Reroll => "Your items were rerolled.",
        ChaosEvent.Ride => "Watch for chasing carts!",
        ChaosEvent.FasterPickups => "Item boxes recharge faster.",
        ChaosEvent.Follow => "You’ll follow your shot.",
        ChaosEvent.Lost => "Your last item is back.",
        ChaosEvent.Bank => "Bank off a wall for speed.",
        ChaosEvent.Catch => "Chase the purple boxes!",
        ChaosEvent.WrongWay => "Putt through the gap.",
        ChaosEvent.Drunk => "Shots can veer sideways.",
        ChaosEvent.ComingHome => "Dodge your own ball!",
        ChaosEvent.CartRain => "Carts are falling!",
        ChaosEvent.Bumper => "Bump into other golfers.",
        ChaosEvent.Slippery => "Items can slip away.",
        ChaosEvent.Dive => "Brace for surprise dives.",
        ChaosEvent.Blind => "Judge your swing by feel.",
        ChaosEvent.Reverse => "Your controls are reversed.",
        ChaosEvent.Calm => "Take the windless shot.",
        ChaosEvent.Slip => "Watch your footing!",
        ChaosEvent.Fever => "The fairway is warping.",
        ChaosEvent.LostGolfers => "You'll teleport to a random spot.",
        ChaosEvent.Blur => "The course looks blurry.",
        ChaosEvent.Shape => "Your ball changed shape.",
        ChaosEvent.Seek => "Aim toward the flag.",
        ChaosEvent.Drone => "Look sideways to steer.",
        ChaosEvent.Scammer => "Find your real ball.",
        ChaosEvent.Sticky => "Shots stick on impact.",
        ChaosEvent.Communist => "Any ball is fair game.",
        ChaosEvent.Warp => "Time has changed speed.",
        ChaosEvent.Ice => "The whole course is icy.",
        ChaosEvent.MagnetCup => "The cup pulls balls in.",
        ChaosEvent.Field => "Mines surround the cup.",
        ChaosEvent.Night => "Follow the lights.",
        ChaosEvent.Leader => "Knock out the leader!",
        ChaosEvent.Doge => "Hit golfers with your ball.",
        ChaosEvent.Mystery => "Something changed…",
        ChaosEvent.MoveCup => "Keep an eye on the flag.",
        ChaosEvent.Only => "New items come enhanced.",
        ChaosEvent.Comeback => "Last place gains points.",
        ChaosEvent.Rotate => "Watch the wind direction.",
        ChaosEvent.RandomHole => $"Hole is now {m.Value}%",
        ChaosEvent.RandomPlayerSize => "Everyone draws their own size.",
        ChaosEvent.RandomItemSize => "Loose items change size.",
        ChaosEvent.RandomCartSize => "Board a cart to match it.",
        ChaosEvent.ShootOrDie => "Hit your ball to escape!",
        ChaosEvent.LuckyBoxes => "Gold boxes give one enhanced item.",
        ChaosEvent.DriveThrough => m.Value == 1 ? "Enhanced burgers for everyone!" : "Jumbo burgers for everyone!",
        ChaosEvent.GhostGolfers => "Other golfers can't see you.",
        ChaosEvent.IceAge => "You're frozen. Momentum carries you!",
        ChaosEvent.GettingHot => "You're on fire!",
        ChaosEvent.SelfProtection => "Shields up!",
        ChaosEvent.BackToSpawn => "Back to your tee!",
        ChaosEvent.JustFinish => "Five seconds to putt!",
        _ => EventCatalog.All[(int)m.Id].Description,
    };

    /// <summary>
    /// Reads GUI.skin, so it has to run inside an OnGUI call; DrawCard creates the styles lazily on
    /// its first call for that reason.
    /// </summary>
    private static GUIStyle Style(int size, FontStyle weight) => new GUIStyle(GUI.skin.label)
    {
        alignment = TextAnchor.MiddleLeft,
        fontSize = size,
        fontStyle = weight,
        padding = new RectOffset(),
        wordWrap = false,
        richText = false,
        normal = { textColor = Color.white },
    };

    /// <summary>
    /// Returns a width in card units, rounded up, and leaves text in the shared content.
    /// </summary>
    private static float Width(string text, GUIStyle style)
    {
        content.text = text;
        return Mathf.Ceil(style.CalcSize(content).x);
    }

    // Draws a flat, optionally rounded rectangle from the white texture.
    private static void Plate(Rect rect, Color color, float radius, float opacity)
    {
        // The tint comes only through DrawTexture's color argument, so GUI.color is reset first to
        // avoid multiplying it in.
        GUI.color = Color.white;
        color.a *= opacity;
        GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill,
            true, 0, color, 0, radius);
    }

    private static void Label(Rect rect, string text, GUIStyle style, Color color, float opacity)
    {
        color.a *= opacity;
        // Labels are tinted through GUI.color, with the fade applied to the copy's alpha.
        GUI.color = color;
        content.text = text;
        GUI.Label(rect, content, style);
    }

    internal static void Draw()
    {
        // Only repaint events draw or advance, so the extra layout events in a frame cause no
        // double work.
        if (Event.current.type != EventType.Repaint) return;
        if (!FenviTec.ModActive)
        {
            // A level played without the mod would otherwise inherit a stranded card.
            if (visible || pausedAt >= 0) Clear();
            return;
        }
        if (scene != EventWorld.SceneHandle)
        {
            Clear();
            scene = EventWorld.SceneHandle;
        }
        // The card waits while countdown cards are showing and reads its full
        // beat once they are gone.
        if (DrawCountdownCards())
        {
            // Records the start of a pause once, no matter how many frames it lasts.
            if (pausedAt < 0) pausedAt = Time.unscaledTimeAsDouble;
            return;
        }
        if (pausedAt >= 0)
        {
            // Adds the pause length to shownAt. If the card was shown at 5, paused at 6 and
            // resumed at 9, shownAt becomes 8, so its age is still 1.
            shownAt += Time.unscaledTimeAsDouble - pausedAt;
            pausedAt = -1;
        }
        Advance();
        if (!visible) return;

        EventOption option = EventCatalog.All[(int)current.Id];
        string name = option.Id == ChaosEvent.DriveThrough && current.Value == 1 ? "Drive Through VIP" : option.Name;
        // Rounds the remaining seconds up and stops at zero, so 4.2 reads "5".
        string time = option.Seconds > 0
            ? Math.Max(0d, Math.Ceiling(current.Deadline - Expansion.Now)).ToString("0")
            : null;
        // The offset is zero because this point is only reached when no countdown card was drawn.
        DrawCard(name, currentHint, option.Rare, time, (float)(Time.unscaledTimeAsDouble - shownAt), Lifetime, 0f);
    }

    // The picker's cards wait before the reveal, so show a count.
    private static bool DrawCountdownCards()
    {
        double now = NetworkTime.time;
        double past = 0;
        string pastHints = null;
        float offset = 0f;
        foreach (ChaosEvent id in TeleportWarning.Effects)
        {
            double deadline = TeleportWarning.CardDeadline(id);
            if (Math.Abs(deadline) <= now) continue;
            string hint = Hint(new Announcement { Id = id });
            if (deadline < 0)
            {
                pastHints = pastHints == null ? hint : pastHints + " " + hint;
                past = Math.Max(past, -deadline);
                continue;
            }
            // Cards running together stack the countdown reading into one stream.
            offset += DrawCountdown(id, hint, deadline - now, offset);
        }
        // A card naming past effects is drawn last, in the same stream as the
        // pending cards when both are showing.
        if (pastHints != null) offset += DrawCountdown(ChaosEvent.Recall, pastHints, past - now, offset);
        return offset > 0;
    }

    /// <summary>
    /// The digit is clamped to 1–3, and the age is 3 minus the remaining time, so the card fades in
    /// over its last three seconds. At now 100 and deadline 102.4 it shows "3" with age 0.6. With
    /// more than three seconds left it is still fully transparent but adds height, so the main card
    /// stays paused.
    /// </summary>
    private static float DrawCountdown(ChaosEvent id, string hint, double remaining, float offset) =>
        DrawCard(EventCatalog.All[(int)id].Name, hint, EventCatalog.All[(int)id].Rare,
            Mathf.Clamp(Mathf.CeilToInt((float)remaining), 1, 3).ToString(), Mathf.Max(0f, 3f - (float)remaining), 3f, offset);

    /// <summary>
    /// Lays out in card units, scales them by pixel times CardScale through GUI.matrix, and returns
    /// the screen height used plus a gap so callers can stack cards.
    /// </summary>
    private static float DrawCard(string name, string hint, bool rare, string time,
        float age, float lifetime, float offset)
    {
        if (heading == null)
        {
            heading = Style(14, FontStyle.BoldAndItalic);
            nameStyle = Style(32, FontStyle.BoldAndItalic);
            hintStyle = Style(15, FontStyle.Normal);
            hintStyle.wordWrap = true;
            clockStyle = Style(32, FontStyle.BoldAndItalic);
            suffixStyle = Style(19, FontStyle.BoldAndItalic);
        }

        Rect area = Screen.safeArea;
        // Sizes against a 1000×625 reference, so a 1920×1080 safe area gives min(1.92, 1.728) =
        // 1.728.
        float pixel = Mathf.Min(area.width / 1000, area.height / 625f);
        if (pixel <= 0) return 0;

        // Reserves at least two digits' width so the card doesn't change size as the count drops.
        float clockWidth = time != null ? Mathf.Max(Width("88", clockStyle), Width(time, clockStyle)) + Width("s", suffixStyle) + 3 : 0;
        float clockBand = time != null ? 18 + clockWidth : 0;
        // Resets the size that an earlier, longer name may have shrunk.
        nameStyle.fontSize = 32;
        float cardWidth = Mathf.Clamp(30 + clockBand +
            Mathf.Max(Width(name, nameStyle), Width(hint, hintStyle)), 320f, 465f);
        float nameWidth = cardWidth - 28 - clockBand;
        float required = Width(name, nameStyle);
        // Shrinks the name in proportion: 400 units needed in 300 available gives 32 × 0.75 = 24.
        if (required > nameWidth) nameStyle.fontSize = Mathf.FloorToInt(32 * nameWidth / required);
        content.text = hint;
        float hintHeight = Mathf.Max(20, Mathf.Ceil(hintStyle.CalcHeight(content, nameWidth)));
        // Allows 74 units for the header and name, then the wrapped hint, then 12 units of
        // padding.
        float cardHeight = 74 + hintHeight + 12;

        // Fades in over 0.23 s, settles the scale from 1.015 to 1.0 between 0.23 s and 0.48 s, and
        // fades out over the last 0.49 s of its lifetime.
        float enter = Mathf.Clamp01(age / 0.23f);
        float hold = Mathf.InverseLerp(0.23f, 0.48f, age);
        float leave = Mathf.InverseLerp(lifetime - 0.49f, lifetime, age);
        float opacity = enter * (1 - leave);
        float scale = pixel * CardScale * (Mathf.Lerp(0.96f, 1.015f, enter) - 0.015f * hold);
        bool picking = ShootOrDie.View.Phase != ShootOrDie.Phase.Hidden;
        // Sets the card's top edge in GUI space: the safe area's top inset plus 7% of its height,
        // or ShootWheel.Bottom while the Shoot or Die wheel shows, plus the stack offset.
        float bottom = Screen.height - area.yMax + (picking ? ShootWheel.Bottom(area) : area.height * 0.07f) + offset;
        // Drops in from 10 units above, rests at 0, and rises 5 units as it leaves.
        bottom += (Mathf.Lerp(-10f, 2f, enter) - 2f * hold - 5f * leave) * pixel;
        float left = area.center.x - cardWidth * scale / 2;

        // The matrix and tint are restored in finally so later GUI code never inherits the card's
        // transform.
        Matrix4x4 previousMatrix = GUI.matrix;
        Color previousColor = GUI.color;
        try
        {
            // The translation is rounded to whole pixels, with scaling applied around the card's
            // own origin.
            GUI.matrix = previousMatrix * Matrix4x4.TRS(new Vector3(Mathf.Round(left), Mathf.Round(bottom), 0),
                Quaternion.identity, new Vector3(scale, scale, 1));
            // Cycles between 0 and 1 about every 1.96 s; only rare cards use it.
            float shimmer = 0.5f - 0.5f * Mathf.Cos(age * 3.2f);
            Color body = rare ? Color.Lerp(Coral, new Color32(255, 144, 148, 255), shimmer) : Mint;
            Color accent = rare ? Burgundy : Pine;

            // Draws a shadow, the body and the accent panel. Square strips then sharpen the seam
            // between header and panel, and a post with rows tapering from 11 to 4 units forms a
            // small flag.
            Plate(new Rect(3, 4, cardWidth, cardHeight), new Color(0.06f, 0.12f, 0.09f, 0.48f), 9f, opacity);
            Plate(new Rect(0, 0, cardWidth, cardHeight), body, 8, opacity);
            Plate(new Rect(0, 23, cardWidth, cardHeight - 26), accent, 6, opacity);
            Plate(new Rect(0, 26, cardWidth, 9), accent, 0, opacity);
            Plate(new Rect(0, 18, cardWidth, 8), body, 0, opacity);
            Plate(new Rect(14, 6, 2, 15), accent, 0, opacity);
            for (int y = 0; y < 8; y++) Plate(new Rect(16, 6 + y, 11 - y, 1), accent, 0, opacity);

            Label(new Rect(37, 0, cardWidth - 50, 26),
                rare ? "CHAOS EVENT" : "CHAOS EFFECT", heading, accent, opacity);
            Rect nameRect = new Rect(14, 32, nameWidth, 39);
            Label(nameRect, name, nameStyle, rare ? new Color32(255, 211, 214, 255) : new Color32(255, 248, 223, 255), opacity);
            if (rare)
            {
                float sweep = Mathf.Repeat(age / 1.65f, 1) * (cardWidth + 108) - 54;
                // content still holds the name from the Label call above, which is what the sheen
                // traces.
                TextSheen.Draw(nameRect, content, nameStyle, sweep, 38, new Color(1f, 0.95f, 0.95f, opacity));
                for (int i = 0; i < 7; i++)
                {
                    float x = sweep + (i - 3) * 7;
                    // Segments within 8 units of either edge are left out.
                    if (x < 8 || x + 7 > cardWidth - 8) continue;
                    // The centre segment is fully opaque and the outer ones drop to 1 − 3/4 =
                    // 0.25.
                    Plate(new Rect(x, cardHeight - 3, 7, 3), new Color(1, 0.88f, 0.89f, 1 - Mathf.Abs(i - 3) / 4f), 0f, opacity);
                }
            }
            Label(new Rect(14, 74, nameWidth, hintHeight), hint, hintStyle,
                rare ? new Color32(255, 169, 178, 255) : new Color32(220, 244, 223, 255), opacity);
            if (time != null)
            {
                Color parchment = rare ? Coral : new Color32(255, 207, 97, 255);
                float unitGap = Width("s", suffixStyle) + 2f;
                float right = cardWidth - 14 - unitGap;
                float valueWidth = Width(time, clockStyle);
                // Centres the clock vertically in the panel below the 26-unit header.
                float clockY = 26 + (cardHeight - 26) / 2f;
                Label(new Rect(right - valueWidth - 2, clockY - 22, valueWidth + 3, 42),
                    time, clockStyle, parchment, opacity);
                Label(new Rect(right, clockY - 9, unitGap, 26), "s", suffixStyle, parchment, opacity);
            }
        }
        finally
        {
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
        }
        // Uses the unanimated scale so stacked cards don't jitter. A height of 106 at pixel 1.728
        // returns 112 × 1.728 × 0.81 ≈ 156.8.
        return (cardHeight + 6) * pixel * CardScale;
    }
}
