/// <summary>
/// Draws the chaos-event heads-up panel with Unity's immediate-mode GUI, on Repaint events only.
/// Draw reads the roll timer and active options, builds one HudRow per visible option through
/// MakeRow into the shared static rows list, and sums their heights. It then uses IndicatorTop and
/// Panel to size and place the panel above other on-screen UI. Finally it draws everything in fixed
/// 292-unit-wide panel coordinates under a scaled GUI matrix, with DrawSection rendering rare rows
/// and then ordinary rows. Styles are built once, and the list of UI graphics to avoid is cached
/// per scene and refreshed every two seconds.
/// </summary>
internal static class ChaosEventHud {
    private struct HudRow {
        internal EventOption Option; internal string Name, Status, Detail;
        internal float NameWidth, TextHeight, DetailHeight;
        /// <summary>
        /// Matches how far DrawSection advances y for a row: the name line, the detail line when
        /// present (DetailHeight stays 0 otherwise), and 8 units for the bar and spacing.
        /// </summary>
        internal float Height { get { return TextHeight + DetailHeight + 8f; } }
    }

    /// <summary>
    /// Rebuilt by Draw on each repaint and read back by DrawSection in the same call.
    /// </summary>
    private static readonly System.Collections.Generic.List<HudRow> rows = new System.Collections.Generic.List<HudRow>();
    /// <summary>
    /// Reusable content object for text measurement and DrawChance; its text is overwritten before
    /// each use.
    /// </summary>
    private static readonly UnityEngine.GUIContent measure = new UnityEngine.GUIContent();
    private static readonly System.Collections.Generic.List<UnityEngine.UI.Graphic> indicators = new System.Collections.Generic.List<UnityEngine.UI.Graphic>();
    /// <summary>
    /// Scratch list filled for one root at a time, then appended to indicators.
    /// </summary>
    private static readonly System.Collections.Generic.List<UnityEngine.UI.Graphic> parts = new System.Collections.Generic.List<UnityEngine.UI.Graphic>();
    private static readonly UnityEngine.Vector3[] corners = new UnityEngine.Vector3[4];
    /// <summary>
    /// All ten styles are created together, so a null caption means none exist yet.
    /// </summary>
    private static UnityEngine.GUIStyle caption, timer, title, remaining, banner, rareCaption, rareTitle, rareRemaining, chanceLabel, chanceValue;
    private static int hudScene = -1;
    /// <summary>
    /// Panel width 292 minus a 15-unit inset on each side.
    /// </summary>
    private const float ContentWidth = 262f;
    private const MatchSetupRules.Rule RollTimerRule = ChaosEvents.Next;
    private const MatchSetupRules.Rule RollDurationRule = ChaosEvents.DrawInterval;
    private const MatchSetupRules.Rule EffectPulseRule = ChaosEvents.EffectPulse;
    private const MatchSetupRules.Rule EnhancedItemsRule = (MatchSetupRules.Rule)ChaosKey.Enable;
    private const MatchSetupRules.Rule DrunkLevelRule = ChaosEvents.DrunkRate;
    private const MatchSetupRules.Rule ZombieAwakeRule = ChaosEvents.ZombieAwake;
    private const MatchSetupRules.Rule RubberDeviationRule = ChaosEvents.ReboundPercent;
    private const MatchSetupRules.Rule MoveSpeedRule = MatchSetupRules.Rule.MoveSpeed;
    private const MatchSetupRules.Rule SwingPercentRule = MatchSetupRules.Rule.SwingPower;
    private static readonly UnityEngine.Color Ink = new UnityEngine.Color32(19, 37, 30, 250);
    private static readonly UnityEngine.Color Mint = new UnityEngine.Color32(166, 242, 187, 255);
    private static readonly UnityEngine.Color Gold = new UnityEngine.Color32(255, 226, 140, 255);
    private static readonly UnityEngine.Color ChanceGold = new UnityEngine.Color32(255, 202, 79, 255);
    private static readonly UnityEngine.Color GoldGlint = new UnityEngine.Color32(255, 251, 222, 255);
    private static readonly UnityEngine.Color Coral = new UnityEngine.Color32(255, 116, 122, 255);
    private static readonly UnityEngine.Color Track = new UnityEngine.Color32(52, 75, 60, 255);
    /// <summary>
    /// Starts at 0, so the first IndicatorTop call always collects indicators. It uses unscaled
    /// time, so the refresh keeps running while the game is paused.
    /// </summary>
    private static float refreshAfter;

    private static void Rounded(UnityEngine.Rect rect, UnityEngine.Color color, float radius) {
        // Filled, alpha-blended rectangle with rounded corners of the given radius and no border.
        UnityEngine.GUI.DrawTexture(rect, UnityEngine.Texture2D.whiteTexture, UnityEngine.ScaleMode.StretchToFill, true, 0f, color, 0f, radius);
    }
    /// <summary>
    /// A 2-wide pole plus nine one-unit rows shrinking from 12 to 4 units wide, which form a
    /// pennant beside the banner.
    /// </summary>
    private static void Flag() {
        Fill(new UnityEngine.Rect(15f, 9f, 2f, 20f), Ink);
        for (int step = 0; step < 9; step++)
            Fill(new UnityEngine.Rect(17f, 9 + step, 12 - step, 1f), Ink);
    }
    private static UnityEngine.GUIStyle Style(float pixels, UnityEngine.Color color, UnityEngine.TextAnchor alignment, UnityEngine.FontStyle weight) {
        // Zero padding keeps text exactly inside the rects given in Draw.
        return new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label) {
            fontSize = UnityEngine.Mathf.RoundToInt(pixels), alignment = alignment, fontStyle = weight,
            clipping = UnityEngine.TextClipping.Clip, padding = new UnityEngine.RectOffset(0, 0, 0, 0),
            normal = { textColor = color }
        };
    }
    private static void Fill(UnityEngine.Rect area, UnityEngine.Color color) {
        UnityEngine.GUI.color = color;
        UnityEngine.GUI.DrawTexture(area, UnityEngine.Texture2D.whiteTexture);
        // Restoring white after each fill lets later labels draw untinted.
        UnityEngine.GUI.color = UnityEngine.Color.white;
    }
    /// <summary>
    /// Draws the full track first, then the clamped share on top. For example, 0.25 of 262 gives a
    /// 65.5-unit fill; zero or negative fractions leave only the track.
    /// </summary>
    private static void Bar(UnityEngine.Rect area, float fraction, UnityEngine.Color color) {
        Fill(area, Track);
        area.width *= UnityEngine.Mathf.Clamp01(fraction);
        if (area.width > 0f) Fill(area, color);
    }
    private static void Collect(UnityEngine.Component root) {
        if (root == null) return;
        // Includes inactive children, because visibility is rechecked on every frame in
        // IndicatorTop.
        root.GetComponentsInChildren(true, parts);
        indicators.AddRange(parts);
    }
    /// <summary>
    /// Returns the highest screen-space top edge (y measured up from the bottom) among visible
    /// graphics that overlap the panel's horizontal span and sit in the lower half of the safe
    /// area. If none qualify, it returns safe.yMin.
    /// </summary>
    private static float IndicatorTop(UnityEngine.Rect safe, float scale) {
        int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        // Recollects after a scene change or every two seconds, so the scene searches don't run on
        // every frame.
        if (scene != hudScene || UnityEngine.Time.unscaledTime >= refreshAfter) {
            indicators.Clear();
            if (SingletonBehaviour<SwingPowerBarUi>.HasInstance) Collect(SingletonBehaviour<SwingPowerBarUi>.Instance);
            if (SingletonBehaviour<SwingPitchUi>.HasInstance) Collect(SingletonBehaviour<SwingPitchUi>.Instance);
            if (SingletonBehaviour<Hotkeys>.HasInstance) Collect(SingletonBehaviour<Hotkeys>.Instance);
            Collect(UnityEngine.Object.FindFirstObjectByType<WindInfoUi>());
            Collect(UnityEngine.Object.FindFirstObjectByType<SpeedBoostWheelUi>());
            hudScene = scene;
            refreshAfter = UnityEngine.Time.unscaledTime + 2f;
        }
        float left = safe.xMin + 22f * scale, right = left + 292f * scale, top = safe.yMin;
        foreach (UnityEngine.UI.Graphic indicator in indicators) {
            if (indicator == null || !indicator.isActiveAndEnabled || indicator.canvasRenderer.cull)
                continue;
            // Graphics that are almost fully transparent don't count as obstacles.
            if (indicator.canvasRenderer.GetInheritedAlpha() < .01f || indicator.color.a < .01f) continue;
            UnityEngine.Canvas canvas = indicator.canvas;
            if (canvas == null) continue;
            // Overlay canvases convert world corners to screen points with a null camera.
            UnityEngine.Camera camera = canvas.renderMode == UnityEngine.RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            indicator.rectTransform.GetWorldCorners(corners);
            float minX = UnityEngine.Mathf.Infinity, maxX = UnityEngine.Mathf.NegativeInfinity, maxY = UnityEngine.Mathf.NegativeInfinity;
            foreach (UnityEngine.Vector3 corner in corners) {
                UnityEngine.Vector2 point = UnityEngine.RectTransformUtility.WorldToScreenPoint(camera, corner);
                minX = UnityEngine.Mathf.Min(minX, point.x);
                maxX = UnityEngine.Mathf.Max(maxX, point.x);
                maxY = UnityEngine.Mathf.Max(maxY, point.y);
            }
            // Graphics reaching into the upper half are ignored. For example, one spanning x
            // 30..200 with its top at y 140 raises the result to 140.
            if (minX < right && maxX > left && maxY < safe.center.y) top = UnityEngine.Mathf.Max(top, maxY);
        }
        return top;
    }
    /// <summary>
    /// Here top is the panel's lower edge measured up from the screen bottom; the returned rect
    /// converts it to GUI coordinates, which start at the top. Example: safe 0..1080, baseScale 1,
    /// obstacle at 100 gives top 116 and a room of 1080−16−116=948; a 500-high panel keeps scale 1
    /// and gets y=464. If the room is zero or negative, scale drops to zero or below and Draw
    /// returns early.
    /// </summary>
    private static UnityEngine.Rect Panel(UnityEngine.Rect safe, float screenHeight, float panelHeight, float baseScale, float obstacleTop, out float scale) {
        float gap = 16f * baseScale;
        float top = UnityEngine.Mathf.Max(safe.yMin + 22f * baseScale, obstacleTop + gap);
        scale = UnityEngine.Mathf.Min(baseScale, (safe.yMax - gap - top) / panelHeight);
        return new UnityEngine.Rect(safe.xMin + 22f * baseScale, screenHeight - top - panelHeight * scale,
            292f * scale, panelHeight * scale);
    }

    internal static void Draw() {
        // Layout events are skipped, so each frame draws once.
        if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
        HotPotato.DrawMarker();
        bool test = ChaosEvents.Testing;
        if (!ChaosEvents.InPlay && !ChaosEvents.Practice) return;
        // Used as a deadline on the Expansion.Now clock, as Seconds and the progress bar show;
        // zero or less means no roll is pending.
        float rollTimer = ChaosEvents.Read(RollTimerRule);
        bool eventStart = ChaosEvents.InPlay && rollTimer <= 0f
                          && ChaosEvents.Read(EffectPulseRule) > 0f;
        // With no pending roll the panel appears only in test mode or at an event start.
        if (rollTimer <= 0f && !test && !eventStart) return;
        double now = Expansion.Now;
        // GUI.skin can only be read during OnGUI, so the styles are built here on first use.
        if (caption == null) {
            caption = Style(14f, Mint, UnityEngine.TextAnchor.MiddleLeft, UnityEngine.FontStyle.Bold);
            timer = Style(28f, Ink, UnityEngine.TextAnchor.MiddleRight, UnityEngine.FontStyle.BoldAndItalic);
            banner = Style(18f, Ink, UnityEngine.TextAnchor.MiddleLeft, UnityEngine.FontStyle.BoldAndItalic);
            rareCaption = Style(14f, Coral, UnityEngine.TextAnchor.MiddleLeft, UnityEngine.FontStyle.Bold);
            title = Style(16f, UnityEngine.Color.white, UnityEngine.TextAnchor.MiddleLeft, UnityEngine.FontStyle.Bold);
            remaining = Style(15f, Mint, UnityEngine.TextAnchor.MiddleRight, UnityEngine.FontStyle.Bold);
            rareTitle = Style(16f, new UnityEngine.Color32(255, 163, 165, 255), UnityEngine.TextAnchor.MiddleLeft, UnityEngine.FontStyle.Bold);
            rareRemaining = Style(15f, new UnityEngine.Color32(255, 133, 138, 255), UnityEngine.TextAnchor.MiddleRight, UnityEngine.FontStyle.Bold);
            chanceLabel = Style(14f, UnityEngine.Color.white, UnityEngine.TextAnchor.MiddleLeft, UnityEngine.FontStyle.Bold);
            chanceValue = Style(15f, UnityEngine.Color.white, UnityEngine.TextAnchor.MiddleRight, UnityEngine.FontStyle.Bold);
            rareTitle.wordWrap = title.wordWrap = caption.wordWrap = true;
            rareTitle.fixedHeight = title.fixedHeight = caption.fixedHeight = 0f;
            // Status text stays on one line because MakeRow sizes its column with CalcSize.
            rareRemaining.wordWrap = remaining.wordWrap = false;
        }
        rows.Clear();
        int rareCount = 0;
        bool hasChance = GameManager.LocalPlayerInfo != null
                         && SingletonNetworkBehaviour<MatchSetupRules>.HasInstance;
        // 47 covers the 40-unit header, the progress bar and padding; 22 more for the chance line.
        float height = hasChance ? 69f : 47f;
        foreach (EventOption option in EventCatalog.All) {
            if (Expansion.Hidden == option.Id) continue;
            // One-shot options show while their notice lasts; the others show while active.
            if (option.OneShot ? !ChaosEvents.HasNotice(option.Id) : !ChaosEvents.Active(option.Id)) continue;
            HudRow row = MakeRow(option, now);
            rows.Add(row);
            height += row.Height;
            if (option.Rare) rareCount++;
        }
        if (rows.Count == 0 && rollTimer <= 0f) return;
        // Each section heading adds 23, the same step DrawSection uses.
        if (rareCount > 0) height += 23f;
        if (rows.Count > rareCount) height += 23f;
        UnityEngine.Rect safe = UnityEngine.Screen.safeArea;
        if (safe.width <= 0f || safe.height <= 0f) return;
        // Resolution scale relative to 1600×1080, clamped to 0.65–1.8, then capped so a 336×90
        // area fits the safe area. Example: 2560×1440 gives min(1.33, 1.6)=1.33.
        float baseScale = UnityEngine.Mathf.Min(UnityEngine.Mathf.Clamp(
            UnityEngine.Mathf.Min(UnityEngine.Screen.height / 1080f,
                UnityEngine.Screen.width / 1600f), .65f, 1.8f),
            UnityEngine.Mathf.Min(safe.width / 336f, safe.height / 90f));
        float scale;
        // IndicatorTop uses baseScale so its overlap test uses the panel's widest possible
        // footprint.
        UnityEngine.Rect panel = Panel(safe, UnityEngine.Screen.height, height, baseScale, IndicatorTop(safe, baseScale), out scale);
        if (scale <= 0f) return;
        // Restored in finally, so a throw while drawing cannot leave later GUI code scaled or
        // tinted.
        UnityEngine.Matrix4x4 savedMatrix = UnityEngine.GUI.matrix;
        UnityEngine.Color savedColor = UnityEngine.GUI.color;
        try {
            // From here on, all coordinates are panel units, scaled and offset to the panel rect.
            UnityEngine.GUI.matrix = savedMatrix * UnityEngine.Matrix4x4.TRS(new UnityEngine.Vector3(panel.x, panel.y, 0f),
                UnityEngine.Quaternion.identity, new UnityEngine.Vector3(scale, scale, 1f));
            UnityEngine.GUI.color = UnityEngine.Color.white;
            // Shadow offset by 4,5 and drawn first so the body covers most of it.
            Rounded(new UnityEngine.Rect(4f, 5f, 292f, height), new UnityEngine.Color(.04f, .10f, .06f, .48f), 9f);
            Rounded(new UnityEngine.Rect(0f, 0f, 292f, height), Ink, 9f);
            Rounded(new UnityEngine.Rect(0f, 0f, 292f, 40f), Mint, 9f);
            // Squares off the header's lower rounded corners.
            Fill(new UnityEngine.Rect(0f, 27f, 292f, 12f), Mint);
            Flag();
            UnityEngine.GUI.Label(new UnityEngine.Rect(36f, 1f, 190f, 36f), eventStart ? "ROUND EVENT TEST"
                : test ? "LOBBY EVENT TEST" : "NEXT EFFECT", banner);
            if (rollTimer > 0f)
                UnityEngine.GUI.Label(new UnityEngine.Rect(203f, 2f, 74f, 36f), Seconds(rollTimer, now), timer);
            float rollDuration = UnityEngine.Mathf.Max(1f, ChaosEvents.Read(RollDurationRule));
            // Share of the roll interval already elapsed. For example, with a 30-second interval
            // and 12 seconds left, 1−12/30 gives 0.6.
            Bar(new UnityEngine.Rect(0f, 38f, 292f, 4f), rollTimer <= 0f ? 0f
                : 1f - (float)(rollTimer - now) / rollDuration, Gold);
            float y = 45f;
            if (hasChance) {
                // Zero when enhanced items are off, 100 while the Only event is active, otherwise
                // the local player's value.
                float chance = !MatchSetupRules.GetValueAsBool(EnhancedItemsRule) ? 0f
                    : ChaosEvents.Active(ChaosEvent.Only) ? 100f : MatchScores.EnhancedChance(GameManager.LocalPlayerInfo);
                // The sweep moves from −24 to 356 every 3.8 seconds; both labels share it, so the
                // glint crosses them together.
                float chanceSweep = (float)(UnityEngine.Time.unscaledTimeAsDouble % 3.8) * 100f - 24f;
                DrawChance(new UnityEngine.Rect(15f, y, 190f, 21f), "Enhanced item chance", chanceLabel, chanceSweep);
                // "0.#" shows at most one decimal: 12.34 becomes "12.3" and 50 becomes "50".
                DrawChance(new UnityEngine.Rect(205f, y, 72f, 21f), chance.ToString("0.#") + "%", chanceValue, chanceSweep);
                y += 22f;
            }
            if (rareCount > 0) DrawSection("EVENTS", true, now, ref y);
            if (rows.Count > rareCount) DrawSection("EFFECTS", false, now, ref y);
        } finally {
            UnityEngine.GUI.matrix = savedMatrix;
            UnityEngine.GUI.color = savedColor;
        }
    }
    /// <summary>
    /// The text is drawn tinted gold, then TextSheen adds the moving glint on top.
    /// </summary>
    private static void DrawChance(UnityEngine.Rect area, string text, UnityEngine.GUIStyle style, float sweep) {
        measure.text = text;
        UnityEngine.GUI.color = ChanceGold;
        UnityEngine.GUI.Label(area, measure, style);
        TextSheen.Draw(area, measure, style, sweep, 20f, GoldGlint);
        UnityEngine.GUI.color = UnityEngine.Color.white;
    }
    /// <summary>
    /// Timed options show seconds left and draw-based ones show draws left. The name column shrinks
    /// by the status width plus an 8-unit gap: a status measuring 24.3 takes 25+8, leaving 229.
    /// Only Drunk with a positive level gets a detail line.
    /// </summary>
    private static HudRow MakeRow(EventOption option, double now) {
        string status = null;
        float nameWidth = ContentWidth;
        if (option.Seconds > 0) status = Seconds(ChaosEvents.End(option.Id), now);
        else if (option.UsesDraws) {
            int draws = ChaosEvents.DrawsRemaining(option.Id);
            status = draws + (draws == 1 ? " draw" : " draws");
        }
        if (status != null) {
            measure.text = status;
            nameWidth -= UnityEngine.Mathf.Ceil(remaining.CalcSize(measure).x) + 8f;
        }
        string text = option.Rare ? option.Name : EffectName(option);
        measure.text = text;
        // Names wrap within their column but never go below 26 units, the fixed height of the
        // status label.
        float textHeight = UnityEngine.Mathf.Max(26f, UnityEngine.Mathf.Ceil(title.CalcHeight(measure, nameWidth)) + 2f);
        HudRow row = new HudRow { Option = option, Name = text, Status = status, NameWidth = nameWidth, TextHeight = textHeight };
        float level = option.Id == ChaosEvent.Drunk ? ChaosEvents.Read(DrunkLevelRule) : 0f;
        if (level > 0f) {
            row.Detail = DrunkShot.LevelLabel(level);
            measure.text = row.Detail;
            row.DetailHeight = UnityEngine.Mathf.Max(18f, UnityEngine.Mathf.Ceil(caption.CalcHeight(measure, ContentWidth)));
        }
        return row;
    }
    /// <summary>
    /// Advances y by the same amounts HudRow.Height sums, so drawn rows fill exactly the height
    /// Draw reserved.
    /// </summary>
    private static void DrawSection(string heading, bool rare, double now, ref float y) {
        UnityEngine.GUI.Label(new UnityEngine.Rect(15f, y, ContentWidth, 22f), heading, rare ? rareCaption : caption);
        y += 23f;
        foreach (HudRow row in rows) {
            if (row.Option.Rare != rare) continue;
            UnityEngine.GUI.Label(new UnityEngine.Rect(15f, y, row.NameWidth, row.TextHeight), row.Name, rare ? rareTitle : title);
            // The status fills whatever content width remains after the name and gap.
            if (row.Status != null) UnityEngine.GUI.Label(new UnityEngine.Rect(15f + row.NameWidth + 8f, y, ContentWidth - row.NameWidth - 8f, 26f), row.Status, rare ? rareRemaining : remaining);
            y += row.TextHeight;
            if (row.Detail != null) {
                UnityEngine.GUI.Label(new UnityEngine.Rect(15f, y, ContentWidth, row.DetailHeight), row.Detail, caption);
                y += row.DetailHeight;
            }
            // One-shot rows get no bar; the 3-unit bar sits inside the 8-unit row spacing.
            if (!row.Option.OneShot)
                Bar(new UnityEngine.Rect(15f, y, ContentWidth, 3f), ChaosEvents.RemainingFraction(row.Option, now), rare ? Coral : Mint);
            y += 8f;
        }
    }
    private static string EffectName(EventOption option) {
        // Zombie carts use the full name once the awake rule is positive, and the public name
        // otherwise; Expansion.Label may then rewrite either.
        string label = option.Id == ChaosEvent.ZombieCarts && ChaosEvents.Read(ZombieAwakeRule) > 0f
            ? option.Name : option.PublicName;
        label = Expansion.Label(option.Id, label);
        if (option.Id == ChaosEvent.Rubber) {
            int deviationPercent = UnityEngine.Mathf.RoundToInt(ChaosEvents.Read(RubberDeviationRule));
            if (deviationPercent > 0) label += "  " + deviationPercent + "%";
        }
        if (option.Id == ChaosEvent.Potato) label += " · " + HotPotato.DisplayName;
        if (option.Id == ChaosEvent.RandomPlayerSize) {
            PlayerMovement player = GameManager.LocalPlayerMovement;
            // The cast to object makes this a plain reference check.
            if ((object)player != null) label += "  " + UnityEngine.Mathf.RoundToInt(player.GetEffectiveCharacterScale() * 100f) + "%";
        }
        if (option.Id == ChaosEvent.Moon || option.Id == ChaosEvent.Knockback) label += "  " + option.Read(2) + "%";
        if (option.Id == ChaosEvent.Speed || option.Id == ChaosEvent.Swing || option.Id == ChaosEvent.Size) {
            // Size comes from ChaosEvents.Size and the others from match rules; a value of 1.25
            // shows as 125%.
            float value = option.Id == ChaosEvent.Size ? ChaosEvents.Size(1f)
                : MatchSetupRules.GetValue(option.Id == ChaosEvent.Speed ? MoveSpeedRule : SwingPercentRule);
            label += "  " + UnityEngine.Mathf.RoundToInt(value * 100f) + "%";
        }
        return label;
    }
    private static string Seconds(double deadline, double now) {
        // Rounds up, so 3.01 seconds shows as "4s"; past deadlines show "0s".
        return System.Math.Max(0, (int)System.Math.Ceiling(deadline - now)) + "s";
    }
}
