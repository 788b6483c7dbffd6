/*
 * Extends the match setup of a multiplayer golf game with extra synced rules and applies them
 * through Harmony patches: a custom menu section, golf cart handling (torque, tire grip, gravity,
 * suspension, jumps, upright recovery) and hooks for the chaos features. Awake installs every
 * patch and the network message serializers once, and the server and client register their message
 * handlers when the network manager starts. All rule values live in the MatchSetupRules synced
 * dictionary, read through StoredRules, so gates such as ModActive, CartActive, FullCart and
 * EnhancedDrive are worked out again from it on each use. The static section holds the menu built
 * for one MatchSetupRules instance. It is refreshed every frame and on each synced rule change,
 * with the preset-suppressed flag set around programmatic edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using Epic.OnlineServices.Lobby;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

[BepInPlugin("local.superbattlegolf.fenvitec", "Crazy Battle Golf", Version)]
[BepInProcess("Super Battle Golf.exe")]
public sealed partial class FenviTec : BaseUnityPlugin
{
    internal const string Version = "4.0.0";
    private const string ModName = "Crazy Battle Golf";
    /// <summary>
    /// Extra rule keys cast into the game's Rule enum, so they are stored, synced and saved
    /// alongside the stock rules. The nine values are consecutive, which lets PresetControls test
    /// the whole Acceleration-to-Suspension range with one pair of comparisons.
    /// </summary>
    private const MatchSetupRules.Rule AccelerationRule = (MatchSetupRules.Rule)18243;
    private const MatchSetupRules.Rule BrakeRule = (MatchSetupRules.Rule)18244;
    private const MatchSetupRules.Rule GravityRule = (MatchSetupRules.Rule)18245;
    private const MatchSetupRules.Rule SideBounceRule = (MatchSetupRules.Rule)18246;
    private const MatchSetupRules.Rule JumpRule = (MatchSetupRules.Rule)18247;
    private const MatchSetupRules.Rule UprightOnEntryRule = (MatchSetupRules.Rule)18248;
    private const MatchSetupRules.Rule MasterRule = (MatchSetupRules.Rule)18249;
    private const MatchSetupRules.Rule AirJumpRule = (MatchSetupRules.Rule)18250;
    private const MatchSetupRules.Rule SuspensionRule = (MatchSetupRules.Rule)18251;
    /// <summary>
    /// Upper clamp shared by the multiplier sliders, by jump, gravity and torque scaling, and by
    /// the extended range of the stock move speed and swing power sliders.
    /// </summary>
    private const float MaximumMultiplier = 50f;
    /// <summary>
    /// Public lobby attribute names that the lobby owner adds once in AdvertiseUprightSupport.
    /// </summary>
    private const string UprightLobbyAttribute = "GOLFCART_UPRIGHT_V1";
    private const string AirJumpAttribute = "GOLFCART_AIRJUMP_V1";

    /// <summary>
    /// Client-to-server air jump request. CartId is the netId of the cart the client believes it
    /// drives, and the server drops the request when it differs from the sender's current cart.
    /// </summary>
    private struct AirJumpRequest : NetworkMessage
    {
        public uint CartId;
    }

    /// <summary>
    /// Server reply to an accepted air jump. It carries the rise speed the server applied, so the
    /// client lifts its predicted body by the same amount.
    /// </summary>
    private struct AirJumpAccepted : NetworkMessage
    {
        public uint CartId;
        public float RiseSpeed;
    }

    /// <summary>
    /// Created on the first speedometer repaint from GUI.skin.label and then reused; font size and
    /// colour are set again on each draw.
    /// </summary>
    private GUIStyle speedStyle;
    /// <summary>
    /// Rigidbody of the cart the local player drives, refreshed every Update. It is null when
    /// FullCart is off or the player is not in a driver seat, which hides the speedometer and
    /// passes no body to CourseBlur.EndMarkers.
    /// </summary>
    private Rigidbody drivenBody;
    /// <summary>
    /// State of the pause-menu effect tester: open flag, scroll position, chosen event and the text
    /// of the last Test result. The open flag and the result are cleared whenever the tester is not
    /// available.
    /// </summary>
    private bool roundTestOpen;
    private Vector2 roundTestScroll;
    private EventOption roundTestSelection;
    private string roundTestResult = "";

    /// <summary>
    /// The one menu section in use, bound to a single MatchSetupRules. RulesMenu replaces it for a
    /// new instance, and RefreshMenu clears it once that instance is destroyed.
    /// </summary>
    private static ModSection section;

    internal static readonly AccessTools.FieldRef<GolfCartInfo, SyncList<PlayerInfo>> Passengers =
        AccessTools.FieldRefAccess<GolfCartInfo, SyncList<PlayerInfo>>("passengers");
    /// <summary>
    /// Direct handle on the private synced rules dictionary. Whether a key is present tells if the
    /// host stored it (used by ModActive, HasChaosHost and menu visibility), and writes made
    /// through it bypass SetValue.
    /// </summary>
    internal static readonly AccessTools.FieldRef<MatchSetupRules, SyncDictionary<MatchSetupRules.Rule, float>> StoredRules =
        AccessTools.FieldRefAccess<MatchSetupRules, SyncDictionary<MatchSetupRules.Rule, float>>("rules");
    /// <summary>
    /// Private setup methods reached by reflection. SetValue(Rule, float) stores a rule; InitSlider
    /// and InitDropdownOnOff bind a cloned row to a rule the same way the menu binds its stock
    /// rows.
    /// </summary>
    private static readonly MethodInfo SetRule =
        AccessTools.Method(typeof(MatchSetupRules), nameof(MatchSetupRules.SetValue),
            new Type[] { typeof(MatchSetupRules.Rule), typeof(float) });
    private static readonly MethodInfo InitSlider =
        AccessTools.Method(typeof(MatchSetupRules), "InitSlider");
    /// <summary>
    /// The slider's change callback; the player size row adds to it so it can rewrite its own value
    /// text.
    /// </summary>
    private static readonly AccessTools.FieldRef<SliderOption, Action> SliderChanged =
        AccessTools.FieldRefAccess<SliderOption, Action>("onChanged");
    private static readonly MethodInfo InitSwitch =
        AccessTools.Method(typeof(MatchSetupRules), "InitDropdownOnOff");
    /// <summary>
    /// Record of each stock slider's native maximum and placement, kept with weak keys so an entry
    /// goes away with its slider. NativeLimits or Place creates it, whichever runs first, and later
    /// calls reuse it.
    /// </summary>
    private static readonly ConditionalWeakTable<SliderOption, StockSlider> original =
        new ConditionalWeakTable<SliderOption, StockSlider>();
    /// <summary>
    /// Set to true around every programmatic change to rules or rows and restored in a finally
    /// block. The random-events listener checks it so that preset and load changes are not copied
    /// to the lobby-events switch.
    /// </summary>
    private static readonly AccessTools.FieldRef<MatchSetupRules, bool> PresetSuppressed =
        AccessTools.FieldRefAccess<MatchSetupRules, bool>("isPresetSuppressed");
    /// <summary>
    /// The two clone trigger rules that save and load fill in when a stored ruleset lacks them.
    /// </summary>
    private static readonly MatchSetupRules.Rule[] CloneTriggers =
        { (MatchSetupRules.Rule)ChaosKey.CloneOnPlayer, (MatchSetupRules.Rule)ChaosKey.CloneOnCart };
    /// <summary>
    /// When the setup singleton exists, a stored master rule decides: nonzero means on. With no
    /// stored master the mod counts as on only for the server, so a client whose host never stored
    /// the key sees it off. Without the singleton it is always off.
    /// </summary>
    internal static bool ModActive => SingletonNetworkBehaviour<MatchSetupRules>.HasInstance &&
        (StoredRules(SingletonNetworkBehaviour<MatchSetupRules>.Instance).TryGetValue(MasterRule, out float value)
            ? value != 0f : NetworkServer.active);
    internal static bool CartActive => ChaosRules.On(ChaosKey.Cart);
    /// <summary>
    /// True only when the chaos Enable key is present in the synced dictionary, whatever its value.
    /// </summary>
    internal static bool HasChaosHost => SingletonNetworkBehaviour<MatchSetupRules>.HasInstance &&
        StoredRules(SingletonNetworkBehaviour<MatchSetupRules>.Instance).ContainsKey((MatchSetupRules.Rule)ChaosKey.Enable);
    private static bool UprightOnEntry => CartActive && MatchSetupRules.GetValueAsBool(UprightOnEntryRule);
    /// <summary>
    /// Host-only mode keeps the cart group on but turns off everything gated on FullCart: driving
    /// physics scaling, gravity, side bounce, air jump, jump power and the speedometer.
    /// </summary>
    internal static bool FullCart => CartActive && !ChaosRules.HostOnly;
    /// <summary>
    /// Also true during the CrazyCarts event, so torque scaling, extra grip and the high-speed
    /// assist can run while FullCart is off.
    /// </summary>
    private static bool EnhancedDrive => FullCart || ChaosEvents.Active(ChaosEvent.CrazyCarts);
    private static bool AirJumpEnabled => FullCart && MatchSetupRules.GetValueAsBool(AirJumpRule);
    /// <summary>
    /// The stored gravity rule clamped to 0.5..50, so 0.2 gives 0.5 and 80 gives 50; it is 1
    /// whenever FullCart is off.
    /// </summary>
    internal static float CartGravityMultiplier => FullCart
        ? Mathf.Clamp(MatchSetupRules.GetValue(GravityRule), 0.5f, MaximumMultiplier) : 1f;
    /// <summary>
    /// Clamped to 0..1 and fixed at 1 when FullCart is off, so the value read elsewhere never
    /// exceeds 1.
    /// </summary>
    internal static float SideBounce => FullCart
        ? Mathf.Clamp01(MatchSetupRules.GetValue(SideBounceRule)) : 1f;
    /// <summary>
    /// Marker rule recording the format the barrage values were stored in. UpgradeStockBarrage
    /// writes 1, and every save and the load postfix write 2. Its presence also tells ApplyIfNew
    /// that a save is not new.
    /// </summary>
    private const MatchSetupRules.Rule BarrageFormat = (MatchSetupRules.Rule)18581;

    /// <summary>
    /// Both target methods are skipped entirely because the prefix returns false, so those swing
    /// stance and angle prompts are never updated while the plugin is loaded.
    /// </summary>
    [HarmonyPatch]
    private static class HideSwingControlHints
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return typeof(PlayerGolfer).GetMethod("UpdateSwingStanceButtonPrompt",
                BindingFlags.Instance | BindingFlags.NonPublic);
            yield return typeof(PlayerGolfer).GetMethod("UpdateAdjustAnglePrompt",
                BindingFlags.Instance | BindingFlags.NonPublic);
        }

        private static bool Prefix() => false;
    }

    /// <summary>
    /// Installs each patch class explicitly by type. The message writer and reader delegates are
    /// assigned before the handler-registering patches, so they are in place before any request can
    /// be sent or received.
    /// </summary>
    private void Awake()
    {
        var harmony = new Harmony("local.superbattlegolf.fenvitec");
        harmony.PatchAll(typeof(NativeLimits));
        harmony.PatchAll(typeof(RulesMenu));
        harmony.PatchAll(typeof(HideSwingControlHints));
        harmony.PatchAll(typeof(KeepMasterOnPreset));
        harmony.PatchAll(typeof(LoadedRules));
        harmony.PatchAll(typeof(SaveBarrageFormat));
        harmony.PatchAll(typeof(HighSpeedHandling));
        harmony.PatchAll(typeof(CartRuleDefaults));
        harmony.PatchAll(typeof(DriveTorque));
        harmony.PatchAll(typeof(TireGrip));
        harmony.PatchAll(typeof(CartSuspension));
        harmony.PatchAll(typeof(CupDimensions.Install));
        harmony.PatchAll(typeof(CartDimensions.Drive));
        harmony.PatchAll(typeof(CartDimensions.EndReplay));
        harmony.PatchAll(typeof(CartSideContact.ContactStep));
        harmony.PatchAll(typeof(CartSideContact.ValidateBounce));
        harmony.PatchAll(typeof(CartDimensions.Capture));
        harmony.PatchAll(typeof(PersonalEquipment.DroppedItem));
        harmony.PatchAll(typeof(PersonalEquipment.StormSpiritPool));
        harmony.PatchAll(typeof(PersonalEquipment.HeldStormSpirit));
        harmony.PatchAll(typeof(PersonalEquipment.DropOrigin));
        harmony.PatchAll(typeof(PersonalEquipment.CaptureBall));
        harmony.PatchAll(typeof(PersonalEquipment.BallQueries));
        harmony.PatchAll(typeof(CartDimensions.Fade));
        harmony.PatchAll(typeof(CartDimensions.Steering));
        harmony.PatchAll(typeof(CartDimensions.SmallSteering));
        harmony.PatchAll(typeof(CartDimensions.SmallGroundCount));
        harmony.PatchAll(typeof(CartDimensions.ResetJump));
        harmony.PatchAll(typeof(CartAudioRange));
        harmony.PatchAll(typeof(CartOneShotRange));
        harmony.PatchAll(typeof(MineCameraFade.WorldMine));
        harmony.PatchAll(typeof(MineCameraFade.HeldMine));
        harmony.PatchAll(typeof(GolferPhysicsScale.Movement));
        harmony.PatchAll(typeof(GolferPhysicsScale.AirborneExit));
        harmony.PatchAll(typeof(GolferPhysicsScale.EndJump));
        harmony.PatchAll(typeof(GolferPhysicsScale.Pad));
        harmony.PatchAll(typeof(GolferPhysicsScale.PadArc));
        harmony.PatchAll(typeof(GolferPhysicsScale.AnimationSpeed));
        harmony.PatchAll(typeof(GolferPhysicsScale.Rifle));
        // UprightRequest carries no payload. Nothing is written, and each read yields a default
        // request, because the server only needs the sending connection.
        Writer<UprightRequest>.write = (_, __) => { };
        Reader<UprightRequest>.read = _ => new UprightRequest();
        harmony.PatchAll(typeof(RegisterUprightRequest));
        harmony.PatchAll(typeof(AdvertiseUprightSupport));
        harmony.PatchAll(typeof(ChatCartRecovery));
        harmony.PatchAll(typeof(CartJump));
        AirJump.RegisterSerializers();
        harmony.PatchAll(typeof(AirJump));
        harmony.PatchAll(typeof(AirJumpClient));
        harmony.PatchAll(typeof(AcceptedRemoteHonk));
        harmony.PatchAll(typeof(ReservedEntry));
        harmony.PatchAll(typeof(RelayReservedEntry));
        harmony.PatchAll(typeof(ServerEntry));
        harmony.PatchAll(typeof(DriverEntrySync));
        ChaosGameplay.Install(harmony);
        EventWorld.Install(harmony);
        Logger.LogInfo("Crazy Battle Golf rules and effects loaded.");
    }

    /// <summary>
    /// Returns null when the player is null or the active seat is not a driver seat; otherwise
    /// returns the seat's cart.
    /// </summary>
    private static GolfCartInfo DrivenCart(PlayerInfo player)
    {
        if (player == null) return null;
        GolfCartSeat seat = player.ActiveGolfCartSeat;
        return seat.IsDriver() ? seat.golfCart : null;
    }

    /// <summary>
    /// Undoes the global effects the plugin's subsystems may have applied (blur, audio, icy
    /// surfaces, lighting, sound limiter) when the plugin object is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        ShootOrDie.Clear();
        CourseBlur.SetStrength(0);
        GolferEffects.RestoreAudio();
        IcySurface.Reset();
        NightLighting.Clear();
        ChaosSoundLimiter.Release();
    }

    private void Update()
    {
        // Runs every frame; RefreshMenu returns at once when no section exists.
        RefreshMenu();
        ShootWheel.Prepare();
        ChaosSoundLimiter.Tick(ModActive &&
            MatchSetupRules.GetValueAsBool((MatchSetupRules.Rule)ChaosKey.Enable));
        ChaosEvents.Tick();
        ChaosCoffee.Tick();
        ChaosWorldItems.UpdateSmokeTrails();
        GeneralWind.Tick();
        // Spawn hotkeys work only on the host, with the mod active, outside host-only mode, with a
        // keyboard present and the spawn hotkeys rule on. F7 places a cart and F8 an item in front
        // of the local player.
        if (NetworkServer.active && ModActive && !ChaosRules.HostOnly &&
            Keyboard.current != null && MatchSetupRules.GetValueAsBool((MatchSetupRules.Rule)ChaosKey.SpawnHotkeys))
        {
            if (Keyboard.current.f7Key.wasPressedThisFrame)
                CartSpawn.InFrontOf(GameManager.LocalPlayerInfo);
            if (Keyboard.current.f8Key.wasPressedThisFrame)
                HostItemDrop.InFrontOf(GameManager.LocalPlayerInfo);
        }
        // Clearing the body here keeps the speedometer and blur markers from using a body from an
        // earlier ride.
        if (!FullCart) { drivenBody = null; return; }
        GolfCartInfo driven = DrivenCart(GameManager.LocalPlayerInfo);
        drivenBody = driven != null ? driven.Movement.AsEntity.Rigidbody : null;
    }

    private void LateUpdate()
    {
        // With a marker layer, item variant markers are drawn between BeginMarkers and EndMarkers
        // each frame, and the driven body is passed only in full cart mode. Without the layer,
        // OnGUI draws the markers instead.
        if (!CourseBlur.HasMarkerLayer) return;
        CourseBlur.BeginMarkers();
        ItemVariants.Draw();
        CourseBlur.EndMarkers(FullCart ? drivenBody : null);
    }

    private void OnGUI()
    {
        DrawRoundTestMenu();
        // The fallback marker drawing runs only on Repaint events, because OnGUI is also called
        // for layout and input events.
        if (!CourseBlur.HasMarkerLayer && Event.current.type == EventType.Repaint) ItemVariants.Draw();
        ShootWheel.Draw();
        ChaosEventHud.Draw();
        EffectReveal.Draw();

        // The speedometer is drawn only without the marker layer, only in full cart mode while
        // driving, and only on Repaint.
        if (CourseBlur.HasMarkerLayer) return;
        if (!FullCart || drivenBody == null || Event.current.type != UnityEngine.EventType.Repaint) return;
        if (speedStyle == null)
        {
            speedStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleRight,
                fontStyle = FontStyle.Bold
            };
        }

        // Scales the UI by screen height relative to 1080. A 1440-pixel screen gives 1.33 and a
        // font of 37 instead of 28; a 720-pixel screen would give 0.67 but is clamped to 0.75.
        float scale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
        speedStyle.fontSize = Mathf.RoundToInt(28f * scale);
        Rect safe = Screen.safeArea;
        // GUI coordinates start at the top, while Screen.safeArea's yMin counts from the bottom,
        // so Screen.height - safe.yMin is the safe bottom edge in GUI space. The box sits 90
        // scaled pixels above that edge and 244 scaled pixels left of the safe right edge.
        Rect rect = new Rect(
            safe.xMax - 244f * scale, Screen.height - safe.yMin - 90f * scale,
            220f * scale, 48f * scale);
        // Metres per second times 3.6 gives km/h, so 12.5 m/s shows as 45 km/h.
        string text = Mathf.RoundToInt(drivenBody.linearVelocity.magnitude * 3.6f) + " km/h";
        speedStyle.normal.textColor = Color.black;
        // A black copy offset by two pixels is drawn first as a shadow, then the white text on
        // top; the style colour is changed between the two calls.
        GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text,
            speedStyle);
        speedStyle.normal.textColor = Color.white;
        GUI.Label(rect, text, speedStyle);
    }

    /// <summary>
    /// Draws an IMGUI panel in the top-right of the safe area while the game is paused and a test
    /// round is possible. Leaving either state closes the panel and clears the last result.
    /// </summary>
    private void DrawRoundTestMenu()
    {
        if (!PauseMenu.IsPaused || !ChaosEvents.CanTestRound)
        {
            roundTestOpen = false;
            roundTestResult = "";
            return;
        }

        Rect safe = Screen.safeArea;
        float width = Mathf.Min(285f, safe.width * 0.42f);
        // Screen.height - safe.yMax turns the safe area's top inset into GUI space, so the toggle
        // button sits 12 pixels inside the safe top-right corner.
        float x = safe.xMax - width - 12f, y = Screen.height - safe.yMax + 12f;
        if (GUI.Button(new Rect(x, y, width, 32f), "Test Chaos effect"))
            roundTestOpen = !roundTestOpen;
        if (!roundTestOpen) return;

        // The panel height is capped at 460 and leaves 84 pixels free below the toggle; when less
        // than 100 pixels would remain, no panel is drawn.
        float height = Mathf.Min(460f, safe.height - 84f);
        if (height < 100f) return;
        Rect panel = new Rect(x, y + 36f, width, height);
        GUI.Box(panel, GUIContent.none);
        // The space under the list holds the Test button (46 pixels), or the button and the result
        // label when there is a result (94 pixels). The list always keeps at least 22 pixels.
        float bottomReserve = roundTestResult.Length == 0 ? 46f : 94f;
        Rect scroll = new Rect(panel.x + 6f, panel.y + 6f, width - 12f,
            Mathf.Max(22f, height - bottomReserve));
        float viewWidth = scroll.width - 20f;
        int visible = 0;
        // Allowed options are counted first, so the scroll content is 27 pixels tall per visible
        // row, matching the row step below.
        foreach (EventOption option in EventCatalog.All) if (option.Allowed) visible++;
        roundTestScroll = GUI.BeginScrollView(scroll, roundTestScroll,
            new Rect(0f, 0f, viewWidth, visible * 27f));
        float rows = 0f;
        foreach (EventOption option in EventCatalog.All)
        {
            if (!option.Allowed) continue;
            // A toggle drawn as a button returns true while it is selected. The second check makes
            // only a newly picked option change the selection and clear the old result.
            if (GUI.Toggle(new Rect(0f, rows, viewWidth, 26f), roundTestSelection == option,
                    option.Name, GUI.skin.button) && roundTestSelection != option)
            {
                roundTestSelection = option;
                roundTestResult = "";
            }
            rows += 27f;
        }
        GUI.EndScrollView();
        if (roundTestResult.Length > 0)
            GUI.Label(new Rect(scroll.x, panel.yMax - 86f, scroll.width, 48f), roundTestResult);
        bool enabled = GUI.enabled;
        // The Test button is disabled when nothing is chosen or the choice is no longer allowed;
        // the earlier GUI.enabled state is restored afterwards.
        GUI.enabled = enabled && roundTestSelection != null && roundTestSelection.Allowed;
        if (GUI.Button(new Rect(scroll.x, panel.yMax - 38f, scroll.width, 32f), "Test now"))
        {
            roundTestResult = ChaosEvents.Test(roundTestSelection);
            TextChatUi.ShowMessage(roundTestResult);
        }
        GUI.enabled = enabled;
    }

    /// <summary>
    /// Keeps only the heading of a rotation. The forward vector's horizontal angle θ = atan2(x, z)
    /// becomes a pure Y rotation (0, sin θ/2, 0, cos θ/2); forward (1, 0, 0) gives θ = 90° and (0,
    /// 0.707, 0, 0.707). When forward is nearly vertical (squared horizontal length under 0.0001),
    /// right × up stands in for it, which for an unrotated body is (0, 0, 1).
    /// </summary>
    private static Quaternion UprightRotation(Quaternion rotation)
    {
        Vector3 planarForward = rotation * Vector3.forward;
        if (planarForward.x * planarForward.x +
            planarForward.z * planarForward.z < 0.0001f)
        {
            planarForward = Vector3.Cross(rotation * Vector3.right, Vector3.up);
        }

        double yaw = Math.Atan2(planarForward.x, planarForward.z) * 0.5;
        return new Quaternion(0f, (float)Math.Sin(yaw), 0f, (float)Math.Cos(yaw));
    }

    /// <summary>
    /// Levels the cart at its current heading and stops its spin. If the entity has a predicted
    /// rigidbody, the side running this code (server or client) then requests validation of the new
    /// state.
    /// </summary>
    internal static void SetUpright(GolfCartInfo cart)
    {
        Entity entity = cart.Movement.AsEntity;
        Rigidbody body = entity.Rigidbody;
        body.rotation = UprightRotation(body.rotation);
        body.angularVelocity = Vector3.zero;
        body.WakeUp();
        if (entity.PredictedRigidbody == null) return;
        if (NetworkServer.active)
        {
            entity.PredictedRigidbody.ServerRequestValidation();
        }
        else
        {
            entity.PredictedRigidbody.ClientRequestValidation();
        }
    }

    /// <summary>
    /// Used by the server paths: the !flip chat command and the upright request handler. The
    /// player's own driver seat is tried first; otherwise every spawned network object is searched
    /// for a cart whose driver is this player, and the first match is set upright. Nothing happens
    /// when the cart group is off or the player is null.
    /// </summary>
    private static void RecoverDrivenCart(PlayerInfo player)
    {
        if (!CartActive || player == null) return;
        GolfCartInfo own = DrivenCart(player);
        PlayerInfo driver;
        if (own != null && own.TryGetDriver(out driver) && driver == player)
        {
            SetUpright(own);
            return;
        }
        foreach (NetworkIdentity identity in NetworkServer.spawned.Values)
        {
            GolfCartInfo cart;
            if (identity != null && identity.TryGetComponent(out cart) &&
                cart.TryGetDriver(out driver) && driver == player)
            {
                SetUpright(cart);
                return;
            }
        }
    }

    /// <summary>
    /// Rounds to one decimal place, so 1.26 becomes 1.3.
    /// </summary>
    private static float SnapMultiplier(float multiplier)
    {
        return Mathf.Round(multiplier * 10f) / 10f;
    }

    /// <summary>
    /// The torque multiplier the wheels are given, held to 0.1..2; any part of a request above 2 is
    /// delivered by ExtraSpeedStep instead.
    /// </summary>
    private static float WheelMultiplier(float requested)
    {
        return Mathf.Clamp(requested, 0.1f, 2f);
    }

    // Speed the wheel torque cannot deliver above the wheel multiplier cap,
    // limited to what is left until the target speed.
    private static float ExtraSpeedStep(float wheelTorque, float multiplier, float inverseRadiusSum,
        float mass, float timeStep, float remainingSpeed)
    {
        // The part of the requested multiplier beyond the wheel cap. A request of 5 gives 5 / 2 -
        // 1 = 1.5 extra, while 1.5 gives 1.5 / 1.5 - 1 = 0, so nothing is added at or below the
        // cap. Torque times the inverse radius sum is a force; multiplied by the step and divided
        // by mass it becomes a speed change, capped at the remaining speed and never negative.
        float extra = Mathf.Clamp(multiplier, 0.1f, MaximumMultiplier) / WheelMultiplier(multiplier) - 1f;
        return Mathf.Min(Mathf.Abs(wheelTorque) * extra * inverseRadiusSum * timeStep / mass,
            Mathf.Max(0f, remainingSpeed));
    }

    /// <summary>
    /// Called from the patched honk command on the server with the cart and the sending connection,
    /// acting as an air jump for remote drivers. It acts only when air jump is enabled, the sender
    /// is authenticated, the guest air jump plugin is not loaded, the sender's player drives this
    /// cart and CanLift allows it. It then lifts the cart by the scaled jump speed.
    /// </summary>
    private static void OnDriverHonk(GolfCartInfo cart, NetworkConnectionToClient sender)
    {
        if (!NetworkServer.active || !AirJumpEnabled || sender == null || !sender.isAuthenticated ||
            Chainloader.PluginInfos.ContainsKey("local.superbattlegolf.guestairjump"))
        {
            return;
        }
        Dictionary<int, PlayerInfo> players = GameManager.RemotePlayerPerConnectionId;
        if (players == null || !players.TryGetValue(sender.connectionId, out PlayerInfo player) ||
            player == null || !cart.TryGetDriver(out PlayerInfo driver) || driver != player ||
            !AirJump.CanLift(cart))
        {
            return;
        }
        AirJump.Lift(cart, AirJump.RiseSpeed(cart));
    }

    /// <summary>
    /// The extended slider maximum for the three stock rules the section takes over: 100 for cart
    /// speed and 50 for move speed and swing power. Zero means the rule is not extended, and
    /// NativeLimits then leaves it alone.
    /// </summary>
    private static float ExtendedMax(MatchSetupRules.Rule rule)
    {
        if (rule == MatchSetupRules.Rule.CartSpeed) return 100f;
        if (rule == MatchSetupRules.Rule.MoveSpeed || rule == MatchSetupRules.Rule.SwingPower) return MaximumMultiplier;
        return 0f;
    }

    /// <summary>
    /// Converts a ruleset that has no format marker and holds exactly 5 for strike count and 8 for
    /// strike radius. Both values are replaced by the mod defaults, the marker is set to 1, and the
    /// open menu's sliders are updated. Any other combination is left as stored.
    /// </summary>
    private static void UpgradeStockBarrage(MatchSetupRules menu)
    {
        SyncDictionary<MatchSetupRules.Rule, float> values = StoredRules(menu);
        MatchSetupRules.Rule strikeCount = (MatchSetupRules.Rule)ChaosKey.StrikeCount;
        MatchSetupRules.Rule strikeRadius = (MatchSetupRules.Rule)ChaosKey.StrikeRadius;
        if (values.ContainsKey(BarrageFormat) ||
            !values.TryGetValue(strikeCount, out float rockets) || rockets != 5f ||
            !values.TryGetValue(strikeRadius, out float spread) || spread != 8f)
        {
            return;
        }
        ChaosRules.Default(strikeCount, out float barrageRockets);
        ChaosRules.Default(strikeRadius, out float barrageSpread);
        values[strikeCount] = barrageRockets;
        values[strikeRadius] = barrageSpread;
        values[BarrageFormat] = 1f;
        if (section != null && section.Menu == menu)
            section.RefreshBarrageSliders(barrageRockets, barrageSpread);
    }

    /// <summary>
    /// Drops the section once its menu object is destroyed (Unity's null comparison), so later
    /// frames do nothing. The suppressed flag is set during Refresh and restored even if Refresh
    /// throws.
    /// </summary>
    private static void RefreshMenu()
    {
        if (section == null) return;
        if (section.Menu == null)
        {
            section = null;
            return;
        }
        bool oldSuppressed = PresetSuppressed(section.Menu);
        PresetSuppressed(section.Menu) = true;
        try { section.Refresh(ModActive); }
        finally { PresetSuppressed(section.Menu) = oldSuppressed; }
    }

    /// <summary>
    /// Levels a cart on the server when a player newly takes a seat in it.
    /// </summary>
    [HarmonyPatch(typeof(GolfCartInfo), "ServerTryAssignPassengerToSeat")]
    private static class ServerEntry
    {
        /// <summary>
        /// __state is true only when the passenger is not yet in this cart's seat index, so moving
        /// between seats of the same cart does not count as entry.
        /// </summary>
        private static void Prefix(PlayerInfo passenger, Dictionary<PlayerInfo, int> ___passengerIndices,
            out bool __state)
        {
            __state = passenger != null && !___passengerIndices.ContainsKey(passenger);
        }

        /// <summary>
        /// Only a successful new entry, with upright-on-entry on, levels the cart.
        /// </summary>
        private static void Postfix(GolfCartInfo __instance, bool __result, bool __state)
        {
            if (__result && __state && UprightOnEntry) SetUpright(__instance);
        }
    }

    /// <summary>
    /// Client-side counterpart of ServerEntry; the server returns early because ServerEntry covers
    /// it. Leaving a cart (invalid seat) and changing seats inside the same cart are ignored. The
    /// cart is levelled locally when this client has authority over its movement or when the local
    /// player has just taken the driver seat.
    /// </summary>
    [HarmonyPatch(typeof(PlayerInfo), "OnActiveGolfCartSeatChanged")]
    private static class DriverEntrySync
    {
        private static void Postfix(PlayerInfo __instance, GolfCartSeat previousSeat, GolfCartSeat currentSeat)
        {
            if (!UprightOnEntry || NetworkServer.active || !currentSeat.IsValid() ||
                previousSeat.golfCart == currentSeat.golfCart)
            {
                return;
            }
            if (currentSeat.golfCart.Movement.authority ||
                currentSeat.IsDriver() && __instance == GameManager.LocalPlayerInfo)
            {
                SetUpright(currentSeat.golfCart);
            }
        }
    }

    /// <summary>
    /// Rewrites the rotation argument (the second parameter) before the original runs, so a
    /// reserved driving seat applies the level heading. The server then requests validation of the
    /// changed body.
    /// </summary>
    [HarmonyPatch(typeof(GolfCartInfo), "ApplyDrivingSeatReservationReceivedData")]
    private static class ReservedEntry
    {
        private static void Prefix(ref Quaternion __1)
        {
            if (UprightOnEntry) __1 = UprightRotation(__1);
        }

        private static void Postfix(GolfCartInfo __instance)
        {
            if (NetworkServer.active && UprightOnEntry)
                __instance.AsEntity.PredictedRigidbody.ServerRequestValidation();
        }
    }

    /// <summary>
    /// Also levels the rotation (third parameter) of the reservation RPC, so the rotation sent to
    /// clients matches the one the server applied.
    /// </summary>
    [HarmonyPatch(typeof(GolfCartInfo), "RpcInformDrivingSeatReservationReceived")]
    private static class RelayReservedEntry
    {
        private static void Prefix(ref Quaternion __2)
        {
            if (!UprightOnEntry) return;
            __2 = UprightRotation(__2);
        }
    }

    /// <summary>
    /// Runs when the server starts and registers both handlers with authentication required. The
    /// upright handler maps the connection to its remote player and recovers that player's cart;
    /// unknown connections are ignored.
    /// </summary>
    [HarmonyPatch(typeof(BNetworkManager), "OnStartServer")]
    private static class RegisterUprightRequest
    {
        private static void Postfix()
        {
            NetworkServer.RegisterHandler<AirJumpRequest>(AirJump.ReceiveRequest, true);
            NetworkServer.RegisterHandler<UprightRequest>((connection, request) =>
            {
                Dictionary<int, PlayerInfo> players = GameManager.RemotePlayerPerConnectionId;
                if (players != null && players.TryGetValue(connection.connectionId, out PlayerInfo player))
                    RecoverDrivenCart(player);
            }, true);
        }
    }

    /// <summary>
    /// Chat hook on the message display RPC; returning false keeps the message from being shown.
    /// </summary>
    [HarmonyPatch(typeof(TextChatManager), "RpcDisplayMessage")]
    private static class ChatCartRecovery
    {
        private const string TestCommand = "!chaos test ";

        private static bool Prefix(string message, PlayerInfo sender)
        {
            // Only the host's own messages that start with "!chaos test " (leading spaces and
            // letter case ignored) run the tester. Two alias names map to catalog entries looked
            // up by ChaosEvent value, which requires EventCatalog.All to be ordered by that value.
            if (NetworkServer.active && sender != null && sender == GameManager.LocalPlayerInfo &&
                message != null && message.TrimStart().StartsWith(TestCommand, StringComparison.OrdinalIgnoreCase))
            {
                string name = message.TrimStart().Substring(TestCommand.Length).Trim();
                if (string.Equals(name, "Doge Ball", StringComparison.OrdinalIgnoreCase))
                    name = EventCatalog.All[(int)ChaosEvent.Doge].Name;
                else if (string.Equals(name, "Self Protection", StringComparison.OrdinalIgnoreCase))
                    name = EventCatalog.All[(int)ChaosEvent.SelfProtection].Name;
                // Names match without regard to case, and for the FreeCarts and ZombieCarts events
                // the option name with a trailing "s" also matches. The first match is tested and
                // its result shown locally; an unknown name shows the usage hint. Either way the
                // chat message is swallowed.
                foreach (EventOption option in EventCatalog.All)
                {
                    if (string.Equals(name, option.Name, StringComparison.OrdinalIgnoreCase) ||
                        (option.Id == ChaosEvent.FreeCarts || option.Id == ChaosEvent.ZombieCarts) &&
                        string.Equals(name, option.Name + "s", StringComparison.OrdinalIgnoreCase))
                    {
                        TextChatUi.ShowMessage(ChaosEvents.Test(option));
                        return false;
                    }
                }
                TextChatUi.ShowMessage("Use !chaos test followed by an event name from Chaos Events.");
                return false;
            }
            // On the server, while the cart group is on, a "!flip" from any sender (trimmed, any
            // case) levels that sender's driven cart and the message is not shown. All other
            // messages display normally.
            if (!CartActive || !NetworkServer.active ||
                !string.Equals(message?.Trim(), "!flip", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            RecoverDrivenCart(sender);
            return false;
        }
    }

    /// <summary>
    /// On each game mode update, the lobby owner adds the two public attributes if they are
    /// missing, so each is set once per lobby.
    /// </summary>
    [HarmonyPatch(typeof(BNetworkManager), "ServerUpdateGameMode")]
    private static class AdvertiseUprightSupport
    {
        private static void Postfix()
        {
            BEosLobby lobby = BEosLobbyManager.CurrentLobby;
            if (!lobby.IsValid() || !lobby.IsCurrentUserOwner()) return;
            if (!lobby.Attributes.ContainsKey(UprightLobbyAttribute))
                lobby.SetLobbyAttribute(new BEosAttribute(UprightLobbyAttribute, true,
                    LobbyAttributeVisibility.Public));
            if (!lobby.Attributes.ContainsKey(AirJumpAttribute))
                lobby.SetLobbyAttribute(new BEosAttribute(AirJumpAttribute, true,
                    LobbyAttributeVisibility.Public));
        }
    }

    /// <summary>
    /// Registers the client's handler for accepted air jumps when the client starts.
    /// </summary>
    [HarmonyPatch(typeof(BNetworkManager), "OnStartClient")]
    private static class AirJumpClient
    {
        private static void Postfix()
        {
            NetworkClient.RegisterHandler<AirJumpAccepted>(AirJump.ReceiveAccepted, true);
        }
    }

    // A jump pressed while no wheel touches the ground lifts the cart again.
    [HarmonyPatch(typeof(PlayerInput), "GolfCartJump")]
    private static class AirJump
    {
        /// <summary>
        /// Accessor for the movement's private settings object, which holds the stock jump speed.
        /// </summary>
        private static readonly AccessTools.FieldRef<GolfCartMovement, GolfCartMovementSettings> Settings =
            AccessTools.FieldRefAccess<GolfCartMovement, GolfCartMovementSettings>("settings");

        /// <summary>
        /// Writers and readers for the two air jump messages; they must be assigned before any
        /// message of these types is sent, which Awake ensures. Each reader reads the fields in the
        /// order its writer wrote them: CartId, then RiseSpeed.
        /// </summary>
        internal static void RegisterSerializers()
        {
            Writer<AirJumpRequest>.write = (writer, message) => writer.WriteUInt(message.CartId);
            Reader<AirJumpRequest>.read = reader => new AirJumpRequest { CartId = reader.ReadUInt() };
            Writer<AirJumpAccepted>.write = (writer, message) =>
            {
                writer.WriteUInt(message.CartId);
                writer.WriteFloat(message.RiseSpeed);
            };
            Reader<AirJumpAccepted>.read = reader => new AirJumpAccepted
            {
                CartId = reader.ReadUInt(),
                RiseSpeed = reader.ReadFloat()
            };
        }

        /// <summary>
        /// Runs after the stock jump input. A true result means the stock jump happened, so the air
        /// jump acts only when it did not. The host lifts the cart directly, while a ready client
        /// sends a request and waits for the server's reply before moving. Setting the result to
        /// true reports the input as handled in both cases.
        /// </summary>
        private static void Postfix(PlayerInfo ___playerInfo, ref bool __result)
        {
            if (__result || !AirJumpEnabled) return;
            GolfCartInfo cart = DrivenCart(___playerInfo);
            if (!CanLift(cart)) return;
            if (NetworkServer.active)
            {
                Lift(cart, RiseSpeed(cart));
            }
            else
            {
                if (!NetworkClient.ready) return;
                NetworkClient.Send(new AirJumpRequest { CartId = cart.netId });
            }
            __result = true;
        }

        /// <summary>
        /// The server finds the cart from the sender's player, not from the message; the message's
        /// CartId only has to match it, so a request for a cart the sender no longer drives is
        /// dropped. The applied speed is sent back to the sender alone.
        /// </summary>
        internal static void ReceiveRequest(NetworkConnectionToClient connection, AirJumpRequest request)
        {
            if (!AirJumpEnabled) return;
            Dictionary<int, PlayerInfo> players = GameManager.RemotePlayerPerConnectionId;
            if (players == null || !players.TryGetValue(connection.connectionId, out PlayerInfo player)) return;
            GolfCartInfo cart = DrivenCart(player);
            if (!CanLift(cart) || cart.netId != request.CartId) return;
            float speed = RiseSpeed(cart);
            Lift(cart, speed);
            connection.Send(new AirJumpAccepted { CartId = cart.netId, RiseSpeed = speed });
        }

        /// <summary>
        /// Applies the server's speed only on a pure client that still drives the same airborne
        /// cart; on the host the lift already happened in the postfix.
        /// </summary>
        internal static void ReceiveAccepted(AirJumpAccepted message)
        {
            GolfCartInfo cart = DrivenCart(GameManager.LocalPlayerInfo);
            if (AirJumpEnabled && !NetworkServer.active && CanLift(cart) && cart.netId == message.CartId)
                Lift(cart, message.RiseSpeed);
        }

        /// <summary>
        /// A cart can be lifted when it exists, is neither destroyed nor frozen solid, and has no
        /// wheel on the ground.
        /// </summary>
        internal static bool CanLift(GolfCartInfo cart)
        {
            return cart != null && !cart.AsEntity.IsDestroyed &&
                cart.AsEntity.AsHittable.FrozenState != FrozenState.Solid &&
                cart.Movement.GetGroundedWheelCount() == 0;
        }

        /// <summary>
        /// The stock jump speed passed through CartJump.ScaleJump: a jump speed of 8 with a jump
        /// power rule of 2 in full cart mode gives 16.
        /// </summary>
        internal static float RiseSpeed(GolfCartInfo cart)
        {
            return CartJump.ScaleJump(Settings(cart.Movement).JumpSpeed);
        }

        /// <summary>
        /// Records the launch first, then raises only the vertical velocity. With vy = 3 and speed
        /// 10, vy becomes 10, while vy = 12 stays 12, so a lift never slows a faster climb.
        /// Horizontal velocity is untouched, and the side running the code requests validation of
        /// the predicted body.
        /// </summary>
        internal static void Lift(GolfCartInfo cart, float speed)
        {
            Entity entity = cart.AsEntity;
            Rigidbody body = entity.Rigidbody;
            Vector3 velocity = body.linearVelocity;
            CartDimensions.RecordLaunch(cart.Movement, false);
            velocity.y = Mathf.Max(velocity.y, speed);
            body.linearVelocity = velocity;
            body.WakeUp();
            if (NetworkServer.active)
                entity.PredictedRigidbody.ServerRequestValidation();
            else
                entity.PredictedRigidbody.ClientRequestValidation();
        }
    }

    /// <summary>
    /// Relocation record for one stock slider. Slot is an inactive placeholder at the stock
    /// position and GroupSlot one inside the mod section. Maximum is the native slider maximum,
    /// BeforeClamp a value remembered when the slider leaves the mod range, ModHeight the layout
    /// element added for the mod layout, and RestoreStyle undoes the mod styling.
    /// </summary>
    private sealed class StockSlider
    {
        internal readonly float Maximum;
        internal readonly RectTransform Slot;
        internal Transform GroupSlot;
        internal float? BeforeClamp;
        internal LayoutElement ModHeight;
        internal Action RestoreStyle;

        /// <summary>
        /// The placeholder is inserted at the slider's own sibling index, pushing the slider one
        /// place later, so returning the row behind the placeholder restores its stock order.
        /// </summary>
        internal StockSlider(SliderOption option, float maximum)
        {
            Maximum = maximum;
            Slot = Anchor($"{option.name} (stock location)", option.transform.parent);
            Slot.SetSiblingIndex(option.transform.GetSiblingIndex());
        }

        /// <summary>
        /// The anchor is inactive, so layout groups give it no space; it only marks a position.
        /// </summary>
        internal static RectTransform Anchor(string name, Transform parent)
        {
            GameObject anchor = new GameObject(name, typeof(RectTransform));
            anchor.SetActive(false);
            anchor.transform.SetParent(parent, false);
            return (RectTransform)anchor.transform;
        }

        /// <summary>
        /// Moves the row so it sits directly after the target placeholder, and does nothing when
        /// the row is already under that placeholder's parent. Moving into the section first saves
        /// the row's anchors, pivot, size and position onto Slot. Moving back copies them from Slot
        /// onto the row after reparenting, so its stock geometry returns.
        /// </summary>
        internal void PlaceRow(RectTransform row, bool inMod)
        {
            Transform target = inMod ? GroupSlot : Slot;
            if (row.parent == target.parent) return;
            if (inMod) CopyRect(row, Slot);
            row.SetParent(target.parent, false);
            row.SetSiblingIndex(target.GetSiblingIndex() + 1);
            if (!inMod) CopyRect(Slot, row);
        }

        private static void CopyRect(RectTransform from, RectTransform to)
        {
            to.anchorMin = from.anchorMin;
            to.anchorMax = from.anchorMax;
            to.pivot = from.pivot;
            to.sizeDelta = from.sizeDelta;
            to.anchoredPosition3D = from.anchoredPosition3D;
        }
    }

    [HarmonyPatch(typeof(MatchSetupRules), "InitSlider")]
    private static class NativeLimits
    {
        /// <summary>
        /// Only the three extended rules are changed. A max of float.MaxValue means no explicit
        /// maximum was given, so the slider's current maxValue is taken as native. The first call
        /// stores that native maximum; every call then picks the extended range when the cart group
        /// (for cart speed) or the mod (for the other two) is active, and the native range
        /// otherwise.
        /// </summary>
        private static void Prefix(SliderOption sliderOption, MatchSetupRules.Rule rule, ref float maxValue)
        {
            float extended = ExtendedMax(rule);
            if (extended == 0f) return;
            float maximum = maxValue == float.MaxValue ? sliderOption.Slider.maxValue : maxValue;
            StockSlider state = original.GetValue(sliderOption, option => new StockSlider(option, maximum));
            maxValue = (rule == MatchSetupRules.Rule.CartSpeed ? CartActive : ModActive) ? extended : state.Maximum;
        }

        /// <summary>
        /// On the host only, a RuleValueEditor is added to the value label once and bound again on
        /// each initialisation with the current menu, slider and value multiplier.
        /// </summary>
        private static void Postfix(MatchSetupRules __instance, SliderOption sliderOption, float valueMultiplier)
        {
            if (!__instance.isServer) return;
            TextMeshProUGUI label = sliderOption.label;
            if (!label.TryGetComponent(out RuleValueEditor editor))
                editor = label.gameObject.AddComponent<RuleValueEditor>();
            editor.Bind(__instance, sliderOption, valueMultiplier);
        }
    }

    /// <summary>
    /// Keeps the master switch through a rule reset.
    /// </summary>
    [HarmonyPatch(typeof(MatchSetupRules), "ResetRules")]
    private static class KeepMasterOnPreset
    {
        /// <summary>
        /// __state is true (mod on) when the master rule is missing or nonzero.
        /// </summary>
        private static void Prefix(MatchSetupRules __instance, out bool __state)
        {
            __state = !StoredRules(__instance).TryGetValue(MasterRule, out float value) || value != 0f;
        }

        private static void Postfix(MatchSetupRules __instance, bool __state)
        {
            if (!__instance.isServer) return;
            // Stores master as 1 or 0 after the reset and, if this menu is the one shown, sets the
            // dropdown. Index 0 means on and 1 means off, the same mapping ApplyPreset uses.
            SetRule.Invoke(__instance, new object[] { MasterRule, __state ? 1f : 0f });
            if (section != null && section.Menu == __instance)
                section.Master.SetValue(__state ? 0 : 1);
        }
    }

    /// <summary>
    /// Adds the mod's keys to every serialized ruleset. Keys and values are always appended in
    /// pairs, so the two lists stay parallel.
    /// </summary>
    [HarmonyPatch(typeof(MatchSetupRules), "Serialize")]
    private static class SaveBarrageFormat
    {
        private static void Postfix(MatchSetupMenu.ServerValues __0)
        {
            ChaosEvents.CleanSave(__0);
            // A missing second fragment spread is saved with its current value and missing clone
            // triggers with their defaults. The format marker is always written as 2, either
            // appended or overwriting its existing value.
            MatchSetupRules.Rule secondSpread = (MatchSetupRules.Rule)ChaosKey.SecondFragmentSpread;
            if (!__0.ruleKeys.Contains(secondSpread))
            {
                __0.ruleKeys.Add(secondSpread);
                __0.ruleValues.Add(ChaosRules.Value(ChaosKey.SecondFragmentSpread));
            }
            foreach (MatchSetupRules.Rule trigger in CloneTriggers)
            {
                if (__0.ruleKeys.Contains(trigger)) continue;
                ChaosRules.Default(trigger, out float value);
                __0.ruleKeys.Add(trigger);
                __0.ruleValues.Add(value);
            }
            if (!__0.ruleKeys.Contains(BarrageFormat))
            {
                __0.ruleKeys.Add(BarrageFormat);
                __0.ruleValues.Add(2f);
                return;
            }
            __0.ruleValues[__0.ruleKeys.IndexOf(BarrageFormat)] = 2f;
        }
    }

    /// <summary>
    /// Upgrades rulesets as they load.
    /// </summary>
    [HarmonyPatch(typeof(MatchSetupRules), "Deserialize")]
    private static class LoadedRules
    {
        /// <summary>
        /// __state keeps the master value held before loading, or 1 when none is stored. On the
        /// host, the incoming values are prepared first: a save without a master or format marker
        /// is replaced by the packaged defaults, a second fragment spread is derived, and item
        /// pools are upgraded.
        /// </summary>
        private static void Prefix(MatchSetupRules __instance, MatchSetupMenu.ServerValues __0, out float __state)
        {
            __state = StoredRules(__instance).TryGetValue(MasterRule, out float value) ? value : 1f;
            if (!__instance.isServer) return;
            InstallationRules.ApplyIfNew(__0);
            InstallationRules.SplitFireballSpread(__0);
            InstallationRules.UpgradeItemPools(__instance, __0);
        }

        /// <summary>
        /// Host only. A value stored under key 18647 fills whichever clone trigger rules are
        /// missing, and a missing strong chance gets its default.
        /// </summary>
        private static void Postfix(MatchSetupRules __instance, float __state)
        {
            if (!__instance.isServer) return;
            UpgradeStockBarrage(__instance);
            SyncDictionary<MatchSetupRules.Rule, float> values = StoredRules(__instance);
            MatchSetupRules.Rule strongChance = (MatchSetupRules.Rule)ChaosKey.StrongChance;
            if (!values.ContainsKey(strongChance))
                values[strongChance] = ChaosRules.StrongChance.Default;
            if (values.TryGetValue((MatchSetupRules.Rule)18647, out float clone))
            {
                foreach (MatchSetupRules.Rule trigger in CloneTriggers)
                    if (!values.ContainsKey(trigger)) values[trigger] = clone;
            }
            // With a format below 2, or no format, a rocket count of exactly 9 and a pellet spread
            // of exactly 15 are replaced by their defaults and shown in the open menu; other
            // values stay. A ruleset that UpgradeStockBarrage has just marked 1 also passes
            // through here and ends at 2.
            if (!values.TryGetValue(BarrageFormat, out float format) || format < 2f)
            {
                foreach (ChaosKey key in new[] { ChaosKey.RocketCount, ChaosKey.PelletSpread })
                {
                    MatchSetupRules.Rule rule = (MatchSetupRules.Rule)key;
                    if (!values.TryGetValue(rule, out float stored)) continue;
                    if (stored != (key == ChaosKey.RocketCount ? 9f : 15f)) continue;
                    ChaosRules.Default(rule, out float value);
                    values[rule] = value;
                    if (section != null && section.Menu == __instance)
                        section.SetLoadedSlider(rule, value);
                }
                values[BarrageFormat] = 2f;
            }
            // When the loaded rules lack the master key, the value from before the load is
            // restored. The open section then forgets its remembered pre-clamp values and is
            // refreshed.
            if (!StoredRules(__instance).ContainsKey(MasterRule))
                SetRule.Invoke(__instance, new object[] { MasterRule, __state });
            if (section != null && section.Menu == __instance)
            {
                section.Invalidate(false);
                RefreshMenu();
            }
        }
    }

    /// <summary>
    /// Prepares loaded server values before the game deserializes them. The two delegates call
    /// private MatchSetupRules methods for the current item-pool hash and for each default pool.
    /// </summary>
    private static class InstallationRules
    {
        private static readonly Func<MatchSetupRules, int> PoolHash =
            AccessTools.MethodDelegate<Func<MatchSetupRules, int>>(
                AccessTools.Method(typeof(MatchSetupRules), "GetAllItemPoolsHash"), null, true);
        private static readonly Func<MatchSetupRules, int, ItemPool> DefaultPool =
            AccessTools.MethodDelegate<Func<MatchSetupRules, int, ItemPool>>(
                AccessTools.Method(typeof(MatchSetupRules), "GetDefaultItemPool"), null, true);

        /// <summary>
        /// Needs parallel key and value lists. When the first fragment spread is saved and the
        /// second is not, the second is appended with the same value, so a saved spread of 4 gives
        /// both spreads 4.
        /// </summary>
        internal static void SplitFireballSpread(MatchSetupMenu.ServerValues lobby)
        {
            if (lobby?.ruleKeys == null || lobby.ruleValues == null ||
                lobby.ruleKeys.Count != lobby.ruleValues.Count)
            {
                return;
            }
            int index = lobby.ruleKeys.IndexOf((MatchSetupRules.Rule)ChaosKey.FragmentSpread);
            MatchSetupRules.Rule secondSpread = (MatchSetupRules.Rule)ChaosKey.SecondFragmentSpread;
            if (index < 0 || lobby.ruleKeys.Contains(secondSpread)) return;
            lobby.ruleKeys.Add(secondSpread);
            lobby.ruleValues.Add(lobby.ruleValues[index]);
        }

        /// <summary>
        /// Runs only when the saved spawn chance hash and the current pool hash are the two exact
        /// values checked and the saved lists are parallel. The list is rebuilt in the order of the
        /// current default pools 0 to 6. Saved weights are kept by item id, new items get their
        /// default weight, and saved ids found in no default pool are dropped. The hash is then set
        /// to the current one.
        /// </summary>
        internal static void UpgradeItemPools(MatchSetupRules menu, MatchSetupMenu.ServerValues lobby)
        {
            if (lobby == null || lobby.spawnChanceHash != -27448644 || PoolHash(menu) != 1106089153 ||
                lobby.spawnChanceKeys == null || lobby.spawnChanceValues == null ||
                lobby.spawnChanceKeys.Count != lobby.spawnChanceValues.Count)
            {
                return;
            }
            Dictionary<MatchSetupRules.ItemPoolId, float> saved =
                new Dictionary<MatchSetupRules.ItemPoolId, float>();
            for (int i = 0; i < lobby.spawnChanceKeys.Count; i++)
                saved[lobby.spawnChanceKeys[i]] = lobby.spawnChanceValues[i];
            List<MatchSetupRules.ItemPoolId> keys = new List<MatchSetupRules.ItemPoolId>();
            List<float> weights = new List<float>();
            for (int pool = 0; pool < 7; pool++)
            {
                foreach (ItemPool.ItemSpawnChance chance in DefaultPool(menu, pool).SpawnChances)
                {
                    MatchSetupRules.ItemPoolId id = MatchSetupRules.ItemPoolId.Get(pool, chance.item);
                    keys.Add(id);
                    weights.Add(saved.TryGetValue(id, out float weight) ? weight : chance.spawnChanceWeight);
                }
            }
            lobby.spawnChanceKeys = keys;
            lobby.spawnChanceValues = weights;
            lobby.spawnChanceHash = 1106089153;
        }

        /// <summary>
        /// A save with neither the master rule nor the format marker, or with no rule keys at all,
        /// is treated as made without the mod and replaced by the embedded default rules and spawn
        /// chances. A null lobby is left alone.
        /// </summary>
        internal static void ApplyIfNew(MatchSetupMenu.ServerValues lobby)
        {
            if (lobby == null || lobby.ruleKeys != null &&
                (lobby.ruleKeys.Contains(MasterRule) || lobby.ruleKeys.Contains(BarrageFormat)))
            {
                return;
            }
            using (Stream stream = typeof(InstallationRules).Assembly
                .GetManifestResourceStream("CrazyBattleGolf.DefaultRules.json"))
            using (StreamReader reader = new StreamReader(stream))
            {
                MatchSetupMenu.ServerValues defaults =
                    JsonConvert.DeserializeObject<MatchSetupMenu.ServerValues>(reader.ReadToEnd());
                lobby.rulePreset = defaults.rulePreset;
                lobby.ruleKeys = defaults.ruleKeys;
                lobby.ruleValues = defaults.ruleValues;
                lobby.spawnChanceHash = defaults.spawnChanceHash;
                lobby.spawnChanceKeys = defaults.spawnChanceKeys;
                lobby.spawnChanceValues = defaults.spawnChanceValues;
            }
        }
    }

    /// <summary>
    /// The mod's section of the match setup menu. It is built once per MatchSetupRules from clones
    /// of stock rows, and Refresh keeps it in step with the synced rules.
    /// </summary>
    private sealed class ModSection
    {
        internal readonly MatchSetupRules Menu;
        internal readonly DropdownOption Master;
        /// <summary>
        /// Every switch made by Switch, keyed by rule; presets and the lobby timer row look rules
        /// up here.
        /// </summary>
        private readonly Dictionary<MatchSetupRules.Rule, DropdownOption> switches =
            new Dictionary<MatchSetupRules.Rule, DropdownOption>();
        /// <summary>
        /// The menu's own slider lookup, passed in by RulesMenu. Stock rows moved by Place are read
        /// from it, and ApplyPreset walks every entry.
        /// </summary>
        private readonly Dictionary<MatchSetupRules.Rule, SliderOption> sliders;
        private readonly Dictionary<ModPreset, Button> presetButtons =
            new Dictionary<ModPreset, Button>();
        /// <summary>
        /// Set by any rule change; UpdatePresetButtons recomputes the highlights only while it is
        /// set.
        /// </summary>
        private bool presetDirty = true;
        private readonly DropdownOption toggleTemplate;
        private readonly SliderOption sliderTemplate;
        private readonly RectTransform root;
        private readonly Transform categories;
        private readonly List<GameObject> itemRows = new List<GameObject>();
        private readonly List<GameObject> drawRows = new List<GameObject>();
        /// <summary>
        /// Stock rules moved into the section by Place, in placement order.
        /// </summary>
        private readonly List<MatchSetupRules.Rule> moved = new List<MatchSetupRules.Rule>();
        /// <summary>
        /// Undo records for UpdateNavigation: the rows it appended to the grid and the closures
        /// that reinsert stock elements it removed.
        /// </summary>
        private readonly List<GridNavigationGroup.Row> addedRows =
            new List<GridNavigationGroup.Row>();
        private readonly List<Action> restoreNavigation = new List<Action>();
        private readonly SliderOption windSpeedRow;
        private readonly CanvasGroup windSpeedAppearance;
        private readonly TextMeshProUGUI labelStyle;
        private readonly GridNavigationGroup grid;

        /// <summary>
        /// One expandable row: its details container, its switch, its name button and the colour
        /// its title is wrapped in.
        /// </summary>
        private sealed class ItemPanel
        {
            internal Transform Details;
            internal DropdownOption Toggle;
            internal Button Expand;
            internal string Color;
        }
        private readonly Dictionary<ChaosGroup, ItemPanel> chaosRows =
            new Dictionary<ChaosGroup, ItemPanel>();
        private readonly Dictionary<EventOption, ItemPanel> eventRows =
            new Dictionary<EventOption, ItemPanel>();
        /// <summary>
        /// Maps each event row's control line to its draw-weight slider, so navigation places the
        /// weight beside the switch instead of on a row of its own.
        /// </summary>
        private readonly Dictionary<Transform, SliderOption> headerWeights =
            new Dictionary<Transform, SliderOption>();
        private readonly Transform cards;
        /// <summary>
        /// Values from the previous Refresh; they are null before the first call, so the first call
        /// always counts as a change.
        /// </summary>
        private bool? lastEnabled;
        private ChaosGroup expanded;
        private EventOption expandedEvent;
        private Transform chaosDetails;
        private bool? lastCart;
        private bool? lastEvents;
        /// <summary>
        /// Rows shown only outside host-only filtering; hostModeRows holds the notes shown only
        /// while filtering.
        /// </summary>
        private readonly List<GameObject> fullModeRows = new List<GameObject>();
        private readonly List<GameObject> hostModeRows = new List<GameObject>();
        /// <summary>
        /// Left anchor of the draw-weight column, shared by the column heading and each event row.
        /// </summary>
        private const float WeightStart = 0.64f;
        private bool lastSuspension;
        private bool lastVisible;
        private bool? lastCanTest;
        private bool? lastFilter;
        private readonly HashSet<Button> testButtons = new HashSet<Button>();
        private readonly List<Button> effectTestButtons = new List<Button>();

        /// <summary>
        /// Builds the whole section: banner, master switch, preset buttons, settings cards, and the
        /// Advanced disclosures with item groups and event rows. Every row is a clone of the cart
        /// speed slider or the given dropdown bound to a rule, so the lookup must contain cart
        /// speed. The rule change subscriptions come last, after all rows exist.
        /// </summary>
        internal ModSection(MatchSetupRules menu, Dictionary<MatchSetupRules.Rule, SliderOption> sliders,
            DropdownOption toggleTemplate)
        {
            Menu = menu;
            this.sliders = sliders;
            this.toggleTemplate = toggleTemplate;
            sliderTemplate = sliders[MatchSetupRules.Rule.CartSpeed];
            labelStyle = NameLabel(sliderTemplate);
            RectTransform stockParent = sliderTemplate.GetComponentInParent<ScrollRect>(true).content;
            grid = stockParent.GetComponentInParent<GridNavigationGroup>(true);
            root = Group(ModName, stockParent);
            // When the stock content layout does not size child heights, a ContentSizeFitter gives
            // the root its preferred height instead.
            if (!stockParent.GetComponent<VerticalLayoutGroup>().childControlHeight)
                root.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                    ContentSizeFitter.FitMode.PreferredSize;
            MatchCardStyle.Back(root, MatchCardStyle.Paper);
            RectTransform banner = Group("Mod banner", root);
            banner.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(20, 18, 8, 7);
            MatchCardStyle.Back(banner, MatchCardStyle.Forest);
            GameObject pennant = new GameObject("Pennant", typeof(RectTransform),
                typeof(LayoutElement), typeof(MatchBannerArt));
            pennant.transform.SetParent(banner, false);
            pennant.GetComponent<LayoutElement>().ignoreLayout = true;
            pennant.GetComponent<MatchBannerArt>().raycastTarget = false;
            MatchCardStyle.Box((RectTransform)pennant.transform, 0f, 0f, 1f, 1f, 0f, 0f, 0f, 0f);
            GameObject setup = Header(banner, "MATCH SETUP   /   MOD RULES");
            MatchCardStyle.Text(setup.GetComponent<TMP_Text>(), MatchCardStyle.Lime, 14f, true);
            setup.GetComponent<LayoutElement>().preferredHeight = 17f;
            GameObject title = Header(banner, ModName, true);
            TMP_Text titleText = title.GetComponent<TMP_Text>();
            MatchCardStyle.Text(titleText, MatchCardStyle.Cream, 37f, true);
            titleText.fontStyle |= FontStyles.Italic;
            title.GetComponent<LayoutElement>().preferredHeight = 44f;
            RectTransform controls = Group("Mod controls", root);
            controls.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(18, 18, 0, 0);
            // The master switch sits outside categories, which Refresh hides when the mod is off,
            // so the switch stays reachable.
            Master = Switch(controls, MasterRule, "Enable Crazy Battle Golf");

            categories = Group("Categories", root);
            categories.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(18, 18, 0, 12);
            RectTransform general = Group("General Settings", categories);
            general.GetComponent<VerticalLayoutGroup>().spacing = 8f;
            GameObject generalHeader = Header(general, "General settings", true);
            TMP_Text presetLabel = Header(generalHeader.transform, "MOD PRESET").GetComponent<TMP_Text>();
            MatchCardStyle.Text(presetLabel, MatchCardStyle.Green, 15f, true);
            MatchCardStyle.Box(presetLabel.rectTransform, 0.6f, 0f, 1f, 1f, 0f, 0f, 0f, 0f);
            presetLabel.alignment = TextAlignmentOptions.MidlineRight;
            Transform presetRow = Columns(general, "Mod preset", false);
            // One button per ModPreset value. The foreach variable is fresh on each pass, so each
            // lambda applies its own preset.
            foreach (ModPreset preset in Enum.GetValues(typeof(ModPreset)))
            {
                Button button = AddActionButton(presetRow, preset.ToString(),
                    () => ApplyPreset(preset));
                button.GetComponent<LayoutElement>().flexibleWidth = 1f;
                button.GetComponentInChildren<TMP_Text>().alignment = TextAlignmentOptions.Center;
                presetButtons.Add(preset, button);
            }
            cards = Columns(general, "Settings cards", true);
            Transform playerCard = Card(cards, "Player & swing");
            // Registers the stock move speed slider for relocation; Refresh does the actual move.
            Place(MatchSetupRules.Rule.MoveSpeed, playerCard);
            ChaosSetting playerSize = ChaosRules.PlayerSize;
            fullModeRows.Add(Slider(playerCard, (MatchSetupRules.Rule)playerSize.Key, playerSize.Label,
                playerSize.Min, playerSize.Max, playerSize.Format, playerSize.IsMultiplier).gameObject);
            ChaosSetting itemSize = ChaosRules.ItemSize;
            fullModeRows.Add(Slider(playerCard, (MatchSetupRules.Rule)itemSize.Key, itemSize.Label,
                itemSize.Min, itemSize.Max, itemSize.Format, false).gameObject);
            Place(MatchSetupRules.Rule.SwingPower, playerCard);
            Transform courseCard = Card(cards, "Course & wind");
            ChaosSetting holeSize = ChaosRules.HoleSize;
            Slider(courseCard, (MatchSetupRules.Rule)holeSize.Key, holeSize.Label,
                holeSize.Min, holeSize.Max, holeSize.Format);
            ChaosSetting windSpeed = ChaosRules.WindSpeed;
            windSpeedRow = Slider(courseCard, (MatchSetupRules.Rule)windSpeed.Key,
                "Wind target (±20%)", windSpeed.Min, windSpeed.Max, windSpeed.Format);
            // The CanvasGroup lets Refresh dim and block the wind target row while custom wind or
            // the game's wind is off.
            windSpeedAppearance = windSpeedRow.gameObject.AddComponent<CanvasGroup>();
            Switch(courseCard, (MatchSetupRules.Rule)ChaosKey.CustomWind, ChaosRules.CustomWind.Label);
            Switch(courseCard, (MatchSetupRules.Rule)ChaosKey.DespawnLobbyWaterCarts,
                ChaosRules.DespawnLobbyWaterCarts.Label);
            Switch(courseCard, (MatchSetupRules.Rule)ChaosKey.SpawnHotkeys, ChaosRules.SpawnHotkeys.Label);
            Transform chaosCard = Card(cards, "Chaos Mod");
            Switch(chaosCard, (MatchSetupRules.Rule)ChaosKey.Enable, ChaosRules.Master.Label);
            chaosDetails = Group("Chaos options", chaosCard);
            ChaosSetting strongChance = ChaosRules.StrongChance;
            Slider(chaosDetails, (MatchSetupRules.Rule)strongChance.Key, strongChance.Label,
                strongChance.Min, strongChance.Max, strongChance.Format);
            DropdownOption randomEvents = Switch(chaosCard, EventCatalog.Enabled,
                "Enable Random Events");
            RectTransform draws = Group("Draw settings", chaosCard);
            drawRows.Add(draws.gameObject);
            Slider(draws, EventCatalog.Interval,
                "Event interval", 5f, 180f, "{0} s");
            Slider(draws, EventCatalog.RareChance,
                "Rare event chance", 0f, 100f, "{0:0}%");
            RectTransform advanced = Group("Advanced", general);
            Transform advancedBox = Disclosure(advanced, "Advanced", "Items & effects", true);
            Transform matchOptions = Disclosure(advancedBox, "Match options", "", false);
            Switch(matchOptions, (MatchSetupRules.Rule)ChaosKey.SizeSwing, ChaosRules.SizeSwing.Label);
            Hint(matchOptions, "Golfers above normal size hit harder. Jumbo Burger uses its own swing rules.");
            ChaosSetting scaleSpeed = ChaosRules.ScalingSpeed;
            Slider(matchOptions, (MatchSetupRules.Rule)scaleSpeed.Key, scaleSpeed.Label,
                scaleSpeed.Min, scaleSpeed.Max, scaleSpeed.Format);
            Hint(matchOptions, "Sets how quickly golfers and objects reach their new size.");
            RectTransform chaosOdds = Group("Enhanced item odds", matchOptions);
            itemRows.Add(chaosOdds.gameObject);
            Slider(chaosOdds, Expansion.Bonus,
                "Maximum comeback bonus", 0f, 300f, "{0}%");
            Hint(chaosOdds, "Increases the base enhanced-item chance for golfers behind the leader.");
            Slider(chaosOdds, Expansion.Gap,
                "Full bonus at score gap", 0f, 250f, "{0} pts");
            Hint(chaosOdds, "Sets the points gap needed to receive the maximum comeback bonus.");
            DropdownOption lobby = Switch(matchOptions, EventCatalog.LobbyTimer,
                "Random Events in Lobby");
            Hint(matchOptions, "Also draws random events while players are in the lobby.");
            // When the host changes Random Events by hand (dropdown expanded, no programmatic
            // change in progress), the lobby events switch is set to the same index.
            randomEvents.Dropdown.onValueChanged.AddListener(delegate(int index)
            {
                if (Menu.isServer && randomEvents.Dropdown.IsExpanded && !PresetSuppressed(Menu))
                    lobby.SetValue(index);
            });
            RectTransform startup = Group("Random events", matchOptions);
            Switch(startup, EventCatalog.ChatAnnouncements,
                "Announce events in chat");
            Hint(startup, "Shows event announcements and countdown messages in chat.");
            Slider(startup, EventCatalog.RepeatGap,
                "Effects before a repeat", 0f, EventCatalog.MaxRepeatGap, "{0}");
            Hint(startup, "Sets how many other effects are drawn before the same effect can return.");
            Transform itemDetails = Disclosure(advancedBox, "Enhanced items",
                ChaosRules.Groups.Length.ToString(), false);
            // Groups are sorted by label using ordinal comparison. Each gets a switch whose bold
            // name label becomes a button that opens the group's details. Only one group is
            // expanded at a time, so opening one closes the others.
            foreach (ChaosGroup group in ChaosRules.Groups.OrderBy(group => group.Toggle.Label,
                StringComparer.Ordinal))
            {
                DropdownOption toggle = Switch(itemDetails, (MatchSetupRules.Rule)group.Toggle.Key,
                    group.Toggle.Label);
                RectTransform line = Group(group.Toggle.Label, itemDetails);
                line.GetComponent<VerticalLayoutGroup>().padding.left = 18;
                TextMeshProUGUI label = NameLabel(toggle);
                label.fontStyle |= FontStyles.Bold;
                label.richText = true;
                label.raycastTarget = true;
                Button expand = label.gameObject.AddComponent<Button>();
                expand.targetGraphic = label;
                expand.onClick.AddListener(() =>
                {
                    expanded = expanded == group ? null : group;
                    UpdateItems(lastFilter ?? false);
                    UpdateNavigation(lastEnabled ?? false, lastVisible);
                });
                chaosRows.Add(group, new ItemPanel { Toggle = toggle, Expand = expand,
                    Details = line, Color = "#316744" });
                // The cart group holds the stock cart speed slider plus the driving, jump and
                // recovery rows. Rows added to fullModeRows are hidden in host-only mode.
                if (group.Toggle.Key == ChaosKey.Cart)
                {
                    RectTransform handling = Group("Handling", line);
                    Place(MatchSetupRules.Rule.CartSpeed, handling);
                    RectTransform driving = Group("Driving physics", handling);
                    fullModeRows.Add(driving.gameObject);
                    Slider(driving, AccelerationRule, "Golf Cart Acceleration", 0.1f, MaximumMultiplier, "{0}%", true);
                    Slider(driving, BrakeRule, "Golf Cart Brake Strength", 0.1f, MaximumMultiplier, "{0}%", true);
                    Slider(driving, GravityRule, "Golf Cart Gravity", 0.5f, MaximumMultiplier, "{0}%", true);
                    Switch(driving, SuspensionRule, "Improved Suspension");
                    Slider(driving, SideBounceRule, "Golf Cart Side Bounce", 0f, 1f, "{0}%", true);
                    RectTransform returning = Group("Jump and recovery", line);
                    fullModeRows.Add(Slider(returning, JumpRule, "Golf Cart Jump Power", 0.1f, MaximumMultiplier,
                        "{0}%", true).gameObject);
                    fullModeRows.Add(Switch(returning, AirJumpRule, "Air Jump").gameObject);
                    Switch(returning, UprightOnEntryRule, "Upright on Cart Entry");
                }
                if (group.Toggle.Key == ChaosKey.Switcheroo)
                {
                    Header(line, "A missed swap teleports you to the landing point");
                }
                if (group.Toggle.Key == ChaosKey.Camera)
                {
                    hostModeRows.Add(Header(line,
                        "Contact spreads to occupied carts. Autodrive starts when the driver exits."));
                }
                if (group.Toggle.Key == ChaosKey.Horn)
                {
                    hostModeRows.Add(Header(line, "Affects driverless carts"));
                }
                if (group.Toggle.Key == ChaosKey.Rail)
                {
                    hostModeRows.Add(Header(line, "Shots can move resting golf balls"));
                }
                foreach (ChaosSetting setting in group.Settings)
                {
                    if (setting.Key == ChaosKey.DriverHunt)
                        Header(line, "Cart chase · the last hitter is immune");
                    GameObject control = setting.IsSwitch
                        ? Switch(line, (MatchSetupRules.Rule)setting.Key, setting.Label).gameObject
                        : Slider(line, (MatchSetupRules.Rule)setting.Key, setting.Label, setting.Min,
                            setting.Max, setting.Format, setting.IsMultiplier).gameObject;
                    // Settings not available in host-only mode are collected with the full-mode
                    // rows, so filtering hides them.
                    if (!ChaosRules.Available(setting.Key, true))
                        fullModeRows.Add(control);
                }
            }
            Transform regular = Disclosure(advancedBox, "Effects",
                EventCatalog.All.Count(o => !o.Rare).ToString(), false);
            Transform rare = Disclosure(advancedBox, "Rare events",
                EventCatalog.All.Count(o => o.Rare).ToString(), false);
            // The box holding the item details disclosure is added, so the whole block hides
            // together with the chaos details.
            itemRows.Add(itemDetails.parent.gameObject);
            WeightHeading(regular);
            WeightHeading(rare);
            // Events are sorted by name without regard to case. Each row holds its switch and draw
            // weight side by side, and First throws if an event has no setting for its weight key.
            foreach (EventOption option in EventCatalog.All.OrderBy(o => o.Name,
                StringComparer.OrdinalIgnoreCase))
            {
                RectTransform rowGroup = Group(option.Name, option.Rare ? rare : regular);
                if (option.FullOnly) fullModeRows.Add(rowGroup.gameObject);
                GameObject line = new GameObject("Event controls", typeof(RectTransform), typeof(LayoutElement));
                line.transform.SetParent(rowGroup, false);
                DropdownOption toggle = Switch(line.transform, option.Key(0), option.Name);
                ChaosSetting weight = option.Settings.First(s => (int)s.Key == (int)option.WeightKey);
                SliderOption slider = Slider(line.transform, option.WeightKey, weight.Label,
                    weight.Min, weight.Max, weight.Format);
                ArrangeEventControls(line, toggle, slider);
                headerWeights.Add(line.transform, slider);
                // Make the name text open the event's settings while the switch
                // keeps its own clicks.
                RectTransform content = Group("Settings", rowGroup);
                content.GetComponent<VerticalLayoutGroup>().padding.left = 18;
                TextMeshProUGUI nameLabel = NameLabel(toggle);
                nameLabel.richText = true;
                nameLabel.raycastTarget = true;
                Button expand = nameLabel.gameObject.AddComponent<Button>();
                expand.targetGraphic = nameLabel;
                expand.onClick.AddListener(() =>
                {
                    expandedEvent = expandedEvent == option ? null : option;
                    UpdateItems(lastFilter ?? false);
                    UpdateNavigation(lastEnabled ?? false, lastVisible);
                });
                Header(content, option.Description);
                eventRows.Add(option, new ItemPanel { Details = content, Toggle = toggle,
                    Expand = expand });
                foreach (ChaosSetting setting in option.Settings)
                {
                    if ((int)setting.Key == (int)option.WeightKey) continue;
                    if (setting.IsSwitch)
                    {
                        Switch(content, (MatchSetupRules.Rule)setting.Key, setting.Label);
                    }
                    else
                    {
                        // Slider edits rewrite the event's row label, which shows the duration and
                        // span.
                        Slider(content, (MatchSetupRules.Rule)setting.Key, setting.Label,
                            setting.Min, setting.Max, setting.Format)
                            .Slider.onValueChanged.AddListener(delegate
                            {
                                UpdateEventLabel(option);
                            });
                    }
                }
                // Per-event test button; Refresh sets whether it can be used from the host's test
                // availability.
                effectTestButtons.Add(AddActionButton(content, "Test now",
                    () => TextChatUi.ShowMessage(ChaosEvents.Test(option))));
            }
            Header(categories, "All players need the same mod version");
            // Every synced rule change marks the preset highlight for an update and triggers a menu refresh.
            StoredRules(Menu).OnChange += (_, _, _) => presetDirty = true;
            StoredRules(Menu).OnChange += OnRuleChanged;
        }

        // Column titles line up with the switch and draw-weight columns of the event rows.
        private void WeightHeading(Transform parent)
        {
            GameObject columns = new GameObject("Event columns",
                typeof(RectTransform), typeof(LayoutElement));
            columns.transform.SetParent(parent, false);
            // Row height is 1.6 times the label font size rounded up, so a font of 20 gives 32.
            columns.GetComponent<LayoutElement>().preferredHeight = Mathf.Ceil(
                labelStyle.fontSize * 1.6f);
            Span(Header(columns.transform, "Effect").transform, columns.transform, 0f, 0.48f);
            Span(Header(columns.transform, "Draw weight").transform, columns.transform,
                WeightStart, 1f);
        }

        /// <summary>
        /// Stretches the child across a horizontal fraction of the parent: left 0 and right 0.48
        /// cover the left 48 percent at full height, inset 2 pixels on each side. Under a layout
        /// group the child is set to ignore layout, since the group would otherwise overwrite these
        /// anchors. Passing the parent as its own child does nothing.
        /// </summary>
        private static void Span(Transform child, Transform parent, float left, float right)
        {
            if (child == parent) return;
            RectTransform rect = (RectTransform)child;
            rect.SetParent(parent, false);
            if (parent.GetComponent<LayoutGroup>() != null)
                (child.GetComponent<LayoutElement>() ?? child.gameObject.AddComponent<LayoutElement>())
                    .ignoreLayout = true;
            rect.anchorMin = new Vector2(left, 0f);
            rect.anchorMax = new Vector2(right, 1f);
            rect.offsetMin = new Vector2(2f, 0f);
            rect.offsetMax = new Vector2(-2f, 0f);
        }

        /// <summary>
        /// Lays out the event line in four columns: name 0–0.48, switch 0.48–0.63, weight slider
        /// WeightStart–0.9 and value 0.9–1. The line height is the largest of 1.9 times the font
        /// size and the two rows' preferred heights.
        /// </summary>
        private void ArrangeEventControls(GameObject line, DropdownOption toggle,
            SliderOption weight)
        {
            line.GetComponent<LayoutElement>().preferredHeight = Mathf.Max(labelStyle.fontSize * 1.9f,
                LayoutUtility.GetPreferredHeight(toggle.transform as RectTransform),
                LayoutUtility.GetPreferredHeight(weight.transform as RectTransform));
            TextMeshProUGUI toggleLabel = NameLabel(toggle);
            TextMeshProUGUI weightLabel = weight.label;
            TextMeshProUGUI weightTitle = NameLabel(weight);
            // The weight row's own name is hidden because the column heading names it; its value
            // label takes clicks only on the host.
            weightTitle.enabled = false;
            weightTitle.raycastTarget = false;
            weightLabel.raycastTarget = Menu.isServer;
            weightLabel.alignment = TextAlignmentOptions.MidlineRight;
            foreach (TMP_Text text in new TMP_Text[] { toggleLabel, toggle.captionText, weightLabel })
            {
                // These texts may shrink to 72 percent of their set size to fit the narrower
                // columns.
                text.fontSizeMax = text.fontSize;
                text.fontSizeMin = text.fontSize * 0.72f;
                text.enableAutoSizing = true;
            }
            toggleLabel.overflowMode = TextOverflowModes.Ellipsis;
            Span(toggleLabel.transform, line.transform, 0f, 0.48f);
            Span(toggle.transform, line.transform, 0.48f, 0.63f);
            Span(toggle.Selectable.transform, toggle.transform, 0f, 1f);
            Span(weight.transform, line.transform, WeightStart, 0.9f);
            // The slider is centred vertically in its column at the template slider's height.
            RectTransform thumb = (RectTransform)weight.Slider.transform;
            float height = ((RectTransform)sliderTemplate.Slider.transform).rect.height;
            Span(thumb, weight.transform, 0f, 1f);
            thumb.anchorMin = new Vector2(0f, 0.5f);
            thumb.anchorMax = new Vector2(1f, 0.5f);
            thumb.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            thumb.anchoredPosition = new Vector2(thumb.anchoredPosition.x, 0f);
            // Put the row's actual value at the right edge of its own column.
            Span(weightLabel.transform, line.transform, 0.9f, 1f);
        }

        /// <summary>
        /// These buttons can be used only by the host. Each is recorded in testButtons, which
        /// decides which buttons get navigation rows.
        /// </summary>
        private Button AddActionButton(Transform details, string title, Action action)
        {
            GameObject button = new GameObject(title, typeof(RectTransform),
                typeof(LayoutElement), typeof(Image), typeof(Button));
            button.transform.SetParent(details, false);
            button.GetComponent<LayoutElement>().preferredHeight = Mathf.Ceil(
                labelStyle.fontSize * 1.9f);
            Image image = button.GetComponent<Image>();
            MatchCardStyle.Surface(image, MatchCardStyle.Soft);
            Button control = button.GetComponent<Button>();
            control.targetGraphic = image;
            control.interactable = Menu.isServer;
            TextMeshProUGUI text = Header(button.transform, title).GetComponent<TextMeshProUGUI>();
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = new Vector2(12f, 0f);
            text.rectTransform.offsetMax = new Vector2(-8f, 0f);
            control.onClick.AddListener(() => action());
            testButtons.Add(control);
            return control;
        }

        /// <summary>
        /// Host only. The stock preset selection is set first. Then, with presets suppressed, the
        /// preset's switches are written (dropdown index 0 for a nonzero value). The section is
        /// invalidated except for cart speed and refreshed, so moved sliders get their new ranges.
        /// Only after that are the sliders set, with the stored values clamped to each slider's
        /// range; setting them earlier would clamp against the old range.
        /// </summary>
        private void ApplyPreset(ModPreset preset)
        {
            if (!Menu.isServer) return;
            Menu.SetPreset((MatchSetupRules.Preset)2);
            bool oldSuppressed = PresetSuppressed(Menu);
            PresetSuppressed(Menu) = true;
            try
            {
                foreach (KeyValuePair<MatchSetupRules.Rule, DropdownOption> item in switches)
                {
                    if (!PresetControls(item.Key)) continue;
                    float value = ModPresets.Value(preset, item.Key);
                    item.Value.SetValue(value == 0f ? 1 : 0);
                    StorePresetValue(item.Key, value);
                }
                Invalidate(true);
                RefreshMenu();
                foreach (KeyValuePair<MatchSetupRules.Rule, SliderOption> item in sliders)
                {
                    if (!PresetControls(item.Key)) continue;
                    float value = ModPresets.Value(preset, item.Key);
                    item.Value.SetValue(value);
                    StorePresetValue(item.Key,
                        Mathf.Clamp(value, item.Value.Slider.minValue, item.Value.Slider.maxValue));
                }
                UpdateItems(lastFilter ?? false);
            }
            finally { PresetSuppressed(Menu) = oldSuppressed; }
        }

        private void StorePresetValue(MatchSetupRules.Rule rule, float value)
        {
            // Assigning through the SyncDictionary marks it dirty even when the
            // value is unchanged, so only store values that actually change.
            SyncDictionary<MatchSetupRules.Rule, float> rules = StoredRules(Menu);
            if (!rules.TryGetValue(rule, out float old) || old != value) rules[rule] = value;
        }

        /// <summary>
        /// Writes the event's row title: [+] or [-] for open, then the name, then in smaller text
        /// the duration from setting 1 when Seconds is positive.
        /// </summary>
        private void UpdateEventLabel(EventOption option)
        {
            bool opened = expandedEvent == option;
            string weight = option.Seconds > 0 ? option.Read(1) + " s" : "";
            // These four events have a two-value span; show it directly in the row.
            if (option.Id == ChaosEvent.Speed || option.Id == ChaosEvent.Size ||
                option.Id == ChaosEvent.Swing || option.Id == ChaosEvent.Rubber)
            {
                // Rubber reads its span from settings 3 and 4, the others from 2 and 3. The two
                // values are ordered, so 150 and 80 show as "80–150%  ·  20 s".
                int offset = option.Id == ChaosEvent.Rubber ? 3 : 2;
                int low = option.Read(offset), high = option.Read(offset + 1);
                weight = Math.Min(low, high) + "–" + Math.Max(low, high) + "%  ·  " + weight;
            }
            NameLabel(eventRows[option].Toggle).text = "<color=#254B34>" + (opened ? "[-] " : "[+] ") +
                option.Name + "</color>" +
                (weight.Length > 0 ? "   <size=78%><color=#416A4C>" + weight + "</color></size>" : "");
        }

        private void SelectItem(ChaosGroup group)
        {
            expanded = expanded == group ? null : group;
            UpdateItems(lastFilter ?? false);
            UpdateNavigation(lastEnabled ?? false, lastVisible);
        }

        /// <summary>
        /// filtered means host-only mode. Full-only rows are hidden and host-only notes shown, and
        /// an open full-only event or a group that is no longer available is closed. Unavailable
        /// groups lose their mark, switch and expand button, and switches stay host-only.
        /// </summary>
        private void UpdateItems(bool filtered)
        {
            foreach (GameObject row in fullModeRows) row.SetActive(!filtered);
            foreach (GameObject row in hostModeRows) row.SetActive(filtered);
            foreach (KeyValuePair<EventOption, ItemPanel> row in eventRows)
            {
                EventOption option = row.Key;
                if (filtered && option.FullOnly && expandedEvent == option) expandedEvent = null;
                bool opened = expandedEvent == option;
                row.Value.Details.gameObject.SetActive(opened);
                UpdateEventLabel(option);
            }
            foreach (KeyValuePair<ChaosGroup, ItemPanel> row in chaosRows)
            {
                ChaosGroup group = row.Key;
                ItemPanel panel = row.Value;
                bool available = ChaosRules.Available(group.Toggle.Key, filtered);
                if (!available && expanded == group) expanded = null;
                bool opened = expanded == group;
                panel.Details.gameObject.SetActive(opened);
                panel.Toggle.Interactable = available && Menu.isServer;
                panel.Expand.interactable = available;
                // The mark sits inside the item color, ahead of the title.
                string mark = opened ? "[-] " : available ? "[+] " : "";
                NameLabel(panel.Toggle).text = "<color=" + panel.Color + ">" + mark +
                    group.Toggle.Label + "</color>";
            }
        }

        /// <summary>
        /// Vertical group whose children fill its width and set their own heights, 4 pixels apart.
        /// </summary>
        private static RectTransform Group(string name, Transform parent)
        {
            GameObject group = new GameObject(name, typeof(RectTransform),
                typeof(VerticalLayoutGroup));
            RectTransform rect = (RectTransform)group.transform;
            rect.SetParent(parent, false);
            HorizontalOrVerticalLayoutGroup layout = group.GetComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 4f;
            return rect;
        }

        /// <summary>
        /// Responsive containers use MatchCardColumns and stretch their children to equal height;
        /// others are a plain horizontal row.
        /// </summary>
        private Transform Columns(Transform parent, string name, bool responsive)
        {
            GameObject container = new GameObject(name, typeof(RectTransform));
            container.transform.SetParent(parent, false);
            HorizontalOrVerticalLayoutGroup layout;
            if (!responsive)
                layout = container.AddComponent<HorizontalLayoutGroup>();
            else
                layout = container.AddComponent<MatchCardColumns>();
            layout.spacing = 8f;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = responsive;
            return container.transform;
        }

        /// <summary>
        /// A preferred width of 0 with flexible width 1 makes sibling cards share the row width
        /// equally. Each card starts with a header naming it.
        /// </summary>
        private Transform Card(Transform parent, string name)
        {
            RectTransform card = Group(name, parent);
            LayoutElement measured = card.gameObject.AddComponent<LayoutElement>();
            measured.preferredWidth = 0f;
            measured.flexibleWidth = 1f;
            card.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(14, 14, 9, 10);
            MatchCardStyle.Back(card, MatchCardStyle.Cream);
            Header(card, name);
            return card;
        }

        /// <summary>
        /// Returns the hidden contents group. Its button shows or hides them and rewrites the label
        /// with "−" or "+" and the detail in smaller text. Unlike other action buttons it stays
        /// usable for clients. The lambda reads contents and label, which are assigned before any
        /// click can happen.
        /// </summary>
        private Transform Disclosure(Transform parent, string name, string detail, bool primary = false)
        {
            RectTransform box = Group(name, parent);
            Transform contents = null;
            TMP_Text label = null;
            string suffix = detail.Length == 0 ? "" : "    <size=75%>" + detail + "</size>";
            Button button = AddActionButton(box, name, () =>
            {
                bool opened = !contents.gameObject.activeSelf;
                contents.gameObject.SetActive(opened);
                label.text = (opened ? "−  " : "+  ") + name + suffix;
                UpdateNavigation(lastEnabled ?? false, lastVisible);
            });
            button.interactable = true;
            MatchCardStyle.Surface(button.GetComponent<Image>(),
                primary ? MatchCardStyle.Paper : MatchCardStyle.Soft);
            if (primary)
            {
                GameObject divider = new GameObject("Divider", typeof(RectTransform), typeof(Image));
                divider.transform.SetParent(button.transform, false);
                MatchCardStyle.Box((RectTransform)divider.transform, 0f, 1f, 1f, 1f, 0f, -2f, 0f, 0f);
                divider.GetComponent<Image>().color = MatchCardStyle.Green;
                divider.GetComponent<Image>().raycastTarget = false;
            }
            label = button.GetComponentInChildren<TMP_Text>();
            MatchCardStyle.Text(label, MatchCardStyle.Ink, primary ? 23 : 21, true);
            label.richText = true;
            label.text = "+  " + name + suffix;
            contents = Group("Settings", box);
            contents.gameObject.SetActive(false);
            return contents;
        }

        /// <summary>
        /// Recomputed only after a rule change and while categories are shown. A preset is
        /// highlighted when every preset-controlled switch and slider value is approximately equal
        /// to its preset value, so several presets can be highlighted at once.
        /// </summary>
        private void UpdatePresetButtons()
        {
            if (!presetDirty || !categories.gameObject.activeInHierarchy) return;
            presetDirty = false;
            foreach (KeyValuePair<ModPreset, Button> pair in presetButtons)
            {
                bool selected = switches.Keys.Where(PresetControls)
                        .All(r => Mathf.Approximately(MatchSetupRules.GetValue(r),
                            ModPresets.Value(pair.Key, r)))
                    && sliders.Keys.Where(PresetControls)
                        .All(r => Mathf.Approximately(MatchSetupRules.GetValue(r),
                            ModPresets.Value(pair.Key, r)));
                pair.Value.GetComponent<Image>().color = selected ? MatchCardStyle.Green : MatchCardStyle.Soft;
                pair.Value.GetComponentInChildren<TMP_Text>().color =
                    selected ? MatchCardStyle.Cream : MatchCardStyle.Ink;
            }
        }

        private bool PresetControls(MatchSetupRules.Rule rule)
        {
            // Presets leave the master switches, spawn hotkeys and the cart
            // preferences untouched.
            if (rule == MasterRule || rule == (MatchSetupRules.Rule)ChaosKey.Enable ||
                rule == (MatchSetupRules.Rule)ChaosKey.SpawnHotkeys || ModPresets.PreservesCart(rule))
                return false;
            // The Acceleration-to-Suspension range covers all nine cart and master rules. A rule
            // above that range is controlled by presets; one below it is controlled only if it is
            // a stock rule moved into the section, such as move speed.
            if (rule >= AccelerationRule && rule <= SuspensionRule) return false;
            return rule >= AccelerationRule || moved.Contains(rule);
        }

        /// <summary>
        /// A small green text row with a fixed height of 25 pixels.
        /// </summary>
        private void Hint(Transform parent, string message)
        {
            GameObject hint = Header(parent, message);
            MatchCardStyle.Text(hint.GetComponent<TMP_Text>(), MatchCardStyle.Green, 16f, false);
            hint.GetComponent<LayoutElement>().preferredHeight = 25f;
        }

        /// <summary>
        /// Text row using the stock label's font. Its preferred height is 1.6 times the font size
        /// rounded up, and it takes no clicks unless a caller turns raycasts back on.
        /// </summary>
        private GameObject Header(Transform parent, string title, bool main = false)
        {
            GameObject header = new GameObject(title, typeof(RectTransform),
                typeof(TextMeshProUGUI), typeof(LayoutElement));
            header.transform.SetParent(parent, false);
            TextMeshProUGUI text = header.GetComponent<TextMeshProUGUI>();
            text.font = labelStyle.font;
            text.fontSharedMaterial = labelStyle.fontSharedMaterial;
            text.fontSize = labelStyle.fontSize * (main ? 1.15f : 1f);
            text.fontStyle = FontStyles.Bold;
            MatchCardStyle.Text(text, main ? MatchCardStyle.Ink : MatchCardStyle.Green, main ? 28 : 20, true);
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.raycastTarget = false;
            text.text = title;
            header.GetComponent<LayoutElement>().preferredHeight = Mathf.Ceil(text.fontSize * 1.6f);
            return header;
        }

        /// <summary>
        /// Registers a stock slider for relocation without moving it. A record made by NativeLimits
        /// is reused; otherwise the current maximum is taken as native. The mod placeholder goes at
        /// the end of the group, so the slider later appears there.
        /// </summary>
        private void Place(MatchSetupRules.Rule rule, Transform group)
        {
            SliderOption option = sliders[rule];
            StockSlider state = original.GetValue(option,
                _ => new StockSlider(option, option.Slider.maxValue));
            state.GroupSlot = StockSlider.Anchor($"{option.name} (mod location)", group);
            state.ModHeight = SupplyHeight(option);
            moved.Add(rule);
        }

        /// <summary>
        /// Reads the private nameLabel field by reflection on each call; it works for any row type
        /// that declares that field.
        /// </summary>
        private static TextMeshProUGUI NameLabel(Component option)
        {
            return (TextMeshProUGUI)AccessTools.Field(option.GetType(), "nameLabel").GetValue(option);
        }

        /// <summary>
        /// Returns null when the row already has a layout element, leaving Refresh nothing to
        /// switch; otherwise adds one fixed to the row's current height.
        /// </summary>
        private static LayoutElement SupplyHeight(Component row)
        {
            if (row.GetComponent<LayoutElement>() != null) return null;
            LayoutElement element = row.gameObject.AddComponent<LayoutElement>();
            element.preferredHeight = ((RectTransform)row.transform).sizeDelta.y;
            return element;
        }

        /// <summary>
        /// Turns off localisation on the label so the mod's text is not replaced, and makes the
        /// control's navigation automatic.
        /// </summary>
        private static void Label(Component option, string name, UnityEngine.UI.Selectable control)
        {
            SupplyHeight(option);
            option.name = name;
            TextMeshProUGUI label = NameLabel(option);
            LocalizeStringEvent localized = label.GetComponent<LocalizeStringEvent>();
            if (localized != null) localized.enabled = false;
            label.text = name;
            UnityEngine.UI.Navigation navigation = control.navigation;
            navigation.mode = UnityEngine.UI.Navigation.Mode.Automatic;
            control.navigation = navigation;
        }

        /// <summary>
        /// Clones the cart speed slider and binds it through the menu's InitSlider. Values are
        /// rounded to tenths for multipliers and the clone cooldown, thousandths for player size,
        /// hundredths for coffee duration and both fragment spreads, and whole numbers otherwise.
        /// Multiplier sliders pass 100 as the value multiplier.
        /// </summary>
        private SliderOption Slider(Transform group, MatchSetupRules.Rule rule, string name,
            float min = 0.1f, float max = 50f, string format = "{0}%", bool isMultiplier = false)
        {
            SliderOption row = UnityEngine.Object.Instantiate(sliderTemplate, group, false);
            Label(row, name, row.Slider);
            row.Slider.interactable = Menu.isServer;
            Func<float, float> round = isMultiplier ? (Func<float, float>)SnapMultiplier : Mathf.Round;
            if (rule == (MatchSetupRules.Rule)ChaosKey.CloneCooldown) round = SnapMultiplier;
            if (rule == (MatchSetupRules.Rule)ChaosKey.PlayerSize) round = value => Mathf.Round(value * 1000f) / 1000f;
            if (rule == (MatchSetupRules.Rule)ChaosKey.CoffeeDuration || rule == (MatchSetupRules.Rule)ChaosKey.FragmentSpread ||
                rule == (MatchSetupRules.Rule)ChaosKey.SecondFragmentSpread)
                round = value => Mathf.Round(value * 100f) / 100f;
            InitSlider.Invoke(Menu, new object[] { row, rule, format, round, min, max,
                isMultiplier ? 100f : 1f });
            MatchCardStyle.Slider(row, NameLabel(row), cards != null && group.IsChildOf(cards), false);
            // The player size text shows the value times 100 with one decimal, so 0.875 reads
            // 87.5%. It is set now and after every change.
            if (rule == (MatchSetupRules.Rule)ChaosKey.PlayerSize)
            {
                SliderChanged(row) += () => row.SetValueText(
                    (row.Slider.value * 100f).ToString("0.#") + "%");
                row.SetValueText((row.Slider.value * 100f).ToString("0.#") + "%");
            }
            return row;
        }

        /// <summary>
        /// Clones the stock dropdown and binds it through InitDropdownOnOff. Dictionary.Add throws
        /// for a second switch on the same rule.
        /// </summary>
        private DropdownOption Switch(Transform group, MatchSetupRules.Rule rule, string name)
        {
            DropdownOption row = UnityEngine.Object.Instantiate(toggleTemplate, group, false);
            Label(row, name, row.Selectable);
            row.Interactable = Menu.isServer;
            InitSwitch.Invoke(Menu, new object[] { row, rule, null });
            MatchCardStyle.Toggle(row, NameLabel(row));
            switches.Add(rule, row);
            return row;
        }

        /// <summary>
        /// Updates the shown slider under suppression, so the change counts as programmatic.
        /// </summary>
        internal void SetLoadedSlider(MatchSetupRules.Rule rule, float value)
        {
            bool oldSuppressed = PresetSuppressed(Menu);
            PresetSuppressed(Menu) = true;
            try { sliders[rule].SetValue(value); }
            finally { PresetSuppressed(Menu) = oldSuppressed; }
        }

        /// <summary>
        /// Shows the upgraded barrage values in both sliders under suppression; the rules
        /// themselves were already written by UpgradeStockBarrage.
        /// </summary>
        internal void RefreshBarrageSliders(float count, float radius)
        {
            bool oldSuppressed = PresetSuppressed(Menu);
            PresetSuppressed(Menu) = true;
            try
            {
                sliders[(MatchSetupRules.Rule)ChaosKey.StrikeCount].SetValue(count);
                sliders[(MatchSetupRules.Rule)ChaosKey.StrikeRadius].SetValue(radius);
            }
            finally { PresetSuppressed(Menu) = oldSuppressed; }
        }

        /// <summary>
        /// Forgets the remembered pre-clamp values, keeping cart speed's when asked. It also sets
        /// lastVisible opposite to the root's active state, so the next Refresh runs its full
        /// placement pass unless visibility flips at the same time.
        /// </summary>
        internal void Invalidate(bool preserveCart = false)
        {
            foreach (MatchSetupRules.Rule rule in moved)
                if (!preserveCart || rule != MatchSetupRules.Rule.CartSpeed)
                    if (original.TryGetValue(sliders[rule], out StockSlider state))
                        state.BeforeClamp = null;
            lastVisible = !root.gameObject.activeSelf;
        }

        /// <summary>
        /// Called every frame through RefreshMenu. The section is visible to the host, or to a
        /// client whose host stored the master rule. The cheap checks run on every call; the
        /// placement pass runs only when the cart, enabled or visible state has changed.
        /// </summary>
        internal void Refresh(bool enabled)
        {
            bool visible = Menu.isServer ||
                StoredRules(Menu).ContainsKey(MasterRule);
            if (root.gameObject.activeSelf != visible) root.gameObject.SetActive(visible);
            bool cart = enabled && CartActive;
            bool filtered = ChaosRules.HostOnly;
            bool suspension = FullCart && MatchSetupRules.GetValueAsBool(SuspensionRule);
            // Turning the cart off or switching to host-only filtering restores
            // native tires as well as suspension.
            if (lastCart == true && (!cart || (lastFilter == false && filtered)))
                CartSuspension.RestoreAll(true);
            else if (lastSuspension && !suspension)
                CartSuspension.RestoreAll(false);
            lastSuspension = suspension;
            // Chaos details need the mod plus the chaos Enable rule, and the draw settings need
            // the mod plus random events.
            bool details = enabled && MatchSetupRules.GetValueAsBool((MatchSetupRules.Rule)ChaosKey.Enable);
            bool events = enabled && MatchSetupRules.GetValueAsBool(EventCatalog.Enabled);
            bool changed = chaosDetails.gameObject.activeSelf != details || lastFilter != filtered
                || lastEvents != events;
            // Test availability is host state. Re-evaluate it even when no
            // setup control changed since the host finished its local round.
            bool allowed = Menu.isServer && (!ChaosEvents.InPlay || ChaosEvents.CanTestRound);
            if (lastCanTest != allowed)
            {
                lastCanTest = allowed;
                foreach (Button button in effectTestButtons) button.interactable = allowed;
                changed = true;
            }
            if (changed)
            {
                lastFilter = filtered;
                lastEvents = events;
                chaosDetails.gameObject.SetActive(details);
                foreach (GameObject row in itemRows) row.SetActive(details);
                foreach (GameObject row in drawRows) row.SetActive(events);
                switches[EventCatalog.LobbyTimer].Interactable = Menu.isServer && events;
                UpdateItems(filtered);
            }
            if (enabled)
            {
                UpdatePresetButtons();
                // The wind target row is active only with custom wind on and a nonzero stock wind
                // value; otherwise it is faded to 63 percent.
                bool windActive = MatchSetupRules.GetValueAsBool((MatchSetupRules.Rule)ChaosKey.CustomWind) &&
                    (int)MatchSetupRules.GetValue(MatchSetupRules.Rule.Wind) != 0;
                if (windSpeedAppearance.interactable != windActive)
                {
                    windSpeedAppearance.interactable = windActive;
                    windSpeedAppearance.alpha = windActive ? 1f : 0.63f;
                    changed = true;
                }
            }
            if (lastCart == cart && lastEnabled == enabled && lastVisible == visible)
            {
                // The sections above can change for their own reasons.
                if (changed) UpdateNavigation(enabled, visible);
                return;
            }
            lastVisible = visible;
            lastEnabled = enabled;
            lastCart = cart;
            // Moves each relocated slider and sets its layout height, styling and range. Cart
            // speed follows the cart group; the others follow the mod switch.
            foreach (MatchSetupRules.Rule rule in moved)
            {
                SliderOption option = sliders[rule];
                StockSlider state = original.GetValue(option,
                    _ => throw new InvalidOperationException("Missing native range"));
                bool inMod = rule == MatchSetupRules.Rule.CartSpeed ? cart : enabled;
                if (state.ModHeight != null) state.ModHeight.enabled = inMod;
                state.PlaceRow((RectTransform)option.transform, inMod);
                if (inMod && state.RestoreStyle == null)
                {
                    state.RestoreStyle = MatchCardStyle.Slider(option,
                        NameLabel(option), rule != MatchSetupRules.Rule.CartSpeed, true);
                }
                else if (!inMod && state.RestoreStyle != null)
                {
                    state.RestoreStyle();
                    state.RestoreStyle = null;
                }
                float max = inMod ? ExtendedMax(rule) : state.Maximum;
                float value = MatchSetupRules.GetValue(rule);
                // Example with a native max of 2 and a mod max of 50: leaving the mod at 10
                // remembers 10 and stores 2. Entering again while the value is still 2 restores
                // 10; any other value drops the memory.
                if (Menu.isServer && !inMod && value > max) state.BeforeClamp = value;
                if (Menu.isServer && inMod && state.BeforeClamp != null)
                {
                    if (Mathf.Approximately(value, state.Maximum)) value = state.BeforeClamp.Value;
                    state.BeforeClamp = null;
                }
                option.SetLimits(option.Slider.minValue, max);
                // Only the host writes the clamped value back into the rule; clients only clamp
                // the displayed value.
                if (Menu.isServer && value > max) SetRule.Invoke(Menu, new object[] { rule, max });
                option.SetValue(Mathf.Min(value, max));
            }
            categories.gameObject.SetActive(enabled);
            UpdateNavigation(enabled, visible);
        }

        // Rebuild the controller rows this section adds, keeping the stock order
        // and adding only the controls that are visible now.
        private void UpdateNavigation(bool enabled, bool showSection)
        {
            if (grid != null)
            {
                // Earlier changes are undone first. Restoring in reverse order puts removed
                // elements back at their original indexes, because each row was emptied from its
                // highest index down.
                foreach (GridNavigationGroup.Row row in addedRows) grid.rows.Remove(row);
                addedRows.Clear();
                for (int i = restoreNavigation.Count - 1; i >= 0; i--) restoreNavigation[i]();
                restoreNavigation.Clear();
                if (enabled)
                {
                    // Stock sliders moved into this section leave their stock rows.
                    HashSet<UnityEngine.UI.Selectable> removed =
                        new HashSet<UnityEngine.UI.Selectable>(
                        moved.Select(rule => sliders[rule]).Where(option => option.transform.IsChildOf(categories))
                            .Select(option => option.Slider));
                    foreach (GridNavigationGroup.Row row in grid.rows)
                    {
                        for (int i = row.elements.Count - 1; i >= 0; i--)
                        {
                            GridNavigationGroup.Element element = row.elements[i];
                            if (!removed.Contains(element.selectable)) continue;
                            int index = i;
                            row.elements.RemoveAt(i);
                            restoreNavigation.Add(() => row.elements.Insert(index, element));
                        }
                    }
                }
                if (showSection)
                {
                    AddNavigationRow(Master.Selectable);
                    if (enabled)
                    {
                        // Components come in hierarchy order, so navigation rows follow the visual
                        // order. A component counts only if it and every parent up to categories
                        // are active. Weight sliders on event lines are skipped here and added
                        // next to their switches, and buttons must be interactable test buttons.
                        foreach (Component component in categories.GetComponentsInChildren<Component>(true))
                        {
                            bool active = true;
                            for (Transform item = component.transform; item != categories; item = item.parent)
                                if (!item.gameObject.activeSelf) { active = false; break; }
                            if (!active) continue;
                            if (component is SliderOption option && !headerWeights.ContainsKey(
                                option.transform.parent)) AddNavigationRow(option.Slider);
                            if (component is Button button && testButtons.Contains(button) &&
                                button.interactable) AddNavigationRow(button);
                            if (component is DropdownOption dropdown)
                            {
                                Button name = NameLabel(dropdown).GetComponent<Button>();
                                if (name == null) AddNavigationRow(dropdown.Selectable);
                                else if (name.interactable)
                                {
                                    GridNavigationGroup.Row row = new GridNavigationGroup.Row
                                    {
                                        elements = new List<GridNavigationGroup.Element>()
                                    };
                                    row.elements.Add(new GridNavigationGroup.Element
                                        { selectable = name });
                                    if (dropdown.Selectable.interactable)
                                        row.elements.Add(new GridNavigationGroup.Element
                                            { selectable = dropdown.Selectable });
                                    // Event toggles share a row with their
                                    // editable draw weight.
                                    if (headerWeights.TryGetValue(dropdown.transform.parent,
                                        out SliderOption weight) && weight.Slider.interactable)
                                        row.elements.Add(new GridNavigationGroup.Element
                                            { selectable = weight.Slider });
                                    grid.rows.Add(row);
                                    addedRows.Add(row);
                                }
                            }
                        }
                    }
                }
                grid.UpdateNavigation();
            }
            // The layout rebuild is requested even when no navigation grid was found.
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)root.parent);
        }

        /// <summary>
        /// Appends a one-element row and records it so the next rebuild removes it.
        /// </summary>
        private void AddNavigationRow(UnityEngine.UI.Selectable control)
        {
            GridNavigationGroup.Row row = new GridNavigationGroup.Row
                { elements = new List<GridNavigationGroup.Element>() };
            row.elements.Add(new GridNavigationGroup.Element { selectable = control });
            grid.rows.Add(row);
            addedRows.Add(row);
        }
    }

    /// <summary>
    /// Any synced rule operation refreshes the section at once instead of waiting for the next
    /// frame.
    /// </summary>
    private static void OnRuleChanged(SyncIDictionary<MatchSetupRules.Rule, float>.Operation _,
        MatchSetupRules.Rule __, float ___) => RefreshMenu();

    /// <summary>
    /// Builds the section after the menu initialises, once per MatchSetupRules instance. The
    /// dropdown for rule 6 serves as the switch template, and construction and the first refresh
    /// run with preset changes suppressed.
    /// </summary>
    [HarmonyPatch(typeof(MatchSetupRules), nameof(MatchSetupRules.Initialize))]
    private static class RulesMenu
    {
        private static void Postfix(MatchSetupRules __instance,
            Dictionary<MatchSetupRules.Rule, SliderOption> ___sliderLookup,
            Dictionary<MatchSetupRules.Rule, DropdownOption> ___onOffDropdownLookup)
        {
            if (section != null && section.Menu == __instance) return;
            bool oldSuppressed = PresetSuppressed(__instance);
            PresetSuppressed(__instance) = true;
            try
            {
                section = new ModSection(__instance, ___sliderLookup,
                    ___onOffDropdownLookup[(MatchSetupRules.Rule)6]);
                RefreshMenu();
            }
            finally { PresetSuppressed(__instance) = oldSuppressed; }
        }
    }

    /// <summary>
    /// Supplies defaults for mod rules and skips the original when it does: event catalog rules
    /// first, then chaos rules, then the cart rules below. Cart speed 7.1 and move speed 1.2 are
    /// used only while the cart group or the mod is active; otherwise the stock default applies.
    /// </summary>
    [HarmonyPatch(typeof(MatchSetupRules), "GetDefaultValue")]
    private static class CartRuleDefaults
    {
        private static bool Prefix(MatchSetupRules.Rule rule, ref float __result)
        {
            if (EventCatalog.Default(rule, out __result)) return false;
            if (ChaosRules.Default(rule, out float value)) { __result = value; return false; }
            switch (rule)
            {
                case MatchSetupRules.Rule.CartSpeed:
                    if (CartActive) { __result = 7.1f; return false; }
                    break;
                case MatchSetupRules.Rule.MoveSpeed:
                    if (ModActive) { __result = 1.2f; return false; }
                    break;
                case AccelerationRule: __result = 2.5f; return false;
                case BrakeRule: __result = 10f; return false;
                case JumpRule: __result = 2f; return false;
                case GravityRule:
                case SideBounceRule:
                case UprightOnEntryRule:
                case MasterRule:
                case AirJumpRule:
                case SuspensionRule:
                    __result = 1f;
                    return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(GolfCartMovement), "ApplyJumpVelocity")]
    private static class CartJump
    {
        /// <summary>
        /// After each JumpSpeed getter, the value on the stack is passed through ScaleJump. Exactly
        /// one getter must be found; otherwise the transpiler throws and the patch fails.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo speed = AccessTools.PropertyGetter(typeof(GolfCartMovementSettings), "JumpSpeed");
            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.Calls(speed))
                {
                    matches++;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(CartJump), nameof(ScaleJump)));
                }
            }
            if (matches != 1) throw new InvalidOperationException("Could not identify the cart jump speed.");
        }

        /// <summary>
        /// Records every ground jump launch for CartDimensions, as an air jump lift does.
        /// </summary>
        private static void Postfix(GolfCartMovement __instance)
        {
            CartDimensions.RecordLaunch(__instance, false);
        }

        /// <summary>
        /// In full cart mode, multiplies by the jump power rule clamped to 0.1..50, so a rule of 3
        /// triples the speed; otherwise the speed is returned unchanged.
        /// </summary>
        internal static float ScaleJump(float speed) =>
            !FullCart ? speed : speed * Mathf.Clamp(MatchSetupRules.GetValue(JumpRule), 0.1f, MaximumMultiplier);
    }

    // Scales motor and active brake torque and the moving threshold inside the
    // cart's forward input local function.
    [HarmonyPatch]
    private static class DriveTorque
    {
        /// <summary>
        /// Finds the nested GolfCartMovement method whose name starts with that prefix; Single
        /// throws if there is none or more than one.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return typeof(GolfCartMovement).GetNestedTypes(BindingFlags.NonPublic)
                .SelectMany(type => AccessTools.GetDeclaredMethods(type))
                .Single(method => method.Name.StartsWith("<OnBUpdate>g__ApplyForwardInput|",
                    StringComparison.Ordinal));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The declaring type must hold exactly one GolfCartMovement field, which supplies the
            // cart to MovingThreshold.
            MethodInfo motor = AccessTools.Method(typeof(GolfCartMovement), "SetAllWheelMotorTorque");
            FieldInfo cartField = TargetMethod().DeclaringType
                .GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(field => field.FieldType == typeof(GolfCartMovement));
            MethodInfo scale = AccessTools.Method(typeof(DriveTorque), nameof(ScaleTorque));
            MethodInfo activeBrake = AccessTools.PropertyGetter(typeof(GolfCartMovementSettings), "ActiveBrakeTorque");
            MethodInfo scaleBrake = AccessTools.Method(typeof(DriveTorque), nameof(ScaleBrakeTorque));
            int matches = 0;
            int brakeMatches = 0;
            bool afterSpeedSquared = false;
            int thresholdMatches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // The scaling call is placed before the motor torque call, so it transforms the
                // torque argument on top of the stack. Labels move to it, so jumps that targeted
                // the call still run the scaling.
                if (instruction.Calls(motor))
                {
                    matches++;
                    yield return new CodeInstruction(OpCodes.Call, scale).MoveLabelsFrom(instruction);
                }
                yield return instruction;
                // A constant 1 loaded right after a sqrMagnitude call is treated as the moving
                // threshold and passed through MovingThreshold together with the cart.
                // afterSpeedSquared describes the previous instruction, because it is updated
                // after this check.
                if (afterSpeedSquared && instruction.opcode == OpCodes.Ldc_R4 && (float)instruction.operand == 1f)
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, cartField);
                    yield return CodeInstruction.Call(typeof(DriveTorque), nameof(MovingThreshold));
                    thresholdMatches++;
                }
                MethodInfo called = instruction.operand as MethodInfo;
                afterSpeedSquared = called != null && called.Name == "get_sqrMagnitude";
                // The active brake torque getter's result is passed through ScaleBrakeTorque. All
                // three patterns must match exactly once, or the transpiler throws.
                if (instruction.Calls(activeBrake))
                {
                    brakeMatches++;
                    yield return new CodeInstruction(OpCodes.Call, scaleBrake);
                }
            }
            if (matches != 1 || brakeMatches != 1 || thresholdMatches != 1)
                throw new InvalidOperationException("Could not identify the cart motor and active brake torque calls.");
        }

        /// <summary>
        /// Squared speeds are compared with squared thresholds, so a cart at size factor 0.5 turns
        /// a threshold of 1 into 0.25, which is a speed of 0.5.
        /// </summary>
        private static float MovingThreshold(float squared, GolfCartMovement cart)
        {
            float factor = CartDimensions.Factor(cart);
            return squared * factor * factor;
        }

        /// <summary>
        /// With enhanced drive, the torque is multiplied by the acceleration rule held to 0.1..2,
        /// so the default of 2.5 gives 2.
        /// </summary>
        private static float ScaleTorque(float torque)
        {
            if (!EnhancedDrive) return torque;
            return torque * WheelMultiplier(MatchSetupRules.GetValue(AccelerationRule));
        }

        /// <summary>
        /// The same scaling for active brake torque using the brake rule, so its default of 10 also
        /// gives 2.
        /// </summary>
        private static float ScaleBrakeTorque(float torque)
        {
            if (!EnhancedDrive) return torque;
            return torque * WheelMultiplier(MatchSetupRules.GetValue(BrakeRule));
        }
    }

    [HarmonyPatch]
    private static class TireGrip
    {
        /// <summary>
        /// The native friction of each wheel, and whether the modified curve was applied in the
        /// latest wheel update.
        /// </summary>
        private static readonly ConditionalWeakTable<WheelCollider, GripState> saved =
            new ConditionalWeakTable<WheelCollider, GripState>();

        private sealed class GripState
        {
            internal WheelFrictionCurve Native;
            internal bool Applied;
        }

        private static MethodBase TargetMethod()
        {
            return typeof(GolfCartMovement).GetNestedTypes(BindingFlags.NonPublic)
                .SelectMany(type => AccessTools.GetDeclaredMethods(type))
                .Single(method => method.Name.StartsWith("<OnBUpdate>g__UpdateWheel|",
                    StringComparison.Ordinal));
        }

        /// <summary>
        /// Puts back the friction saved before the last change, but only if that change was
        /// applied.
        /// </summary>
        internal static void Restore(WheelCollider wheel)
        {
            if (saved.TryGetValue(wheel, out GripState state) && state.Applied)
            {
                wheel.forwardFriction = state.Native;
                state.Applied = false;
            }
        }

        /// <summary>
        /// Runs after each wheel update. A braking wheel on a driven cart smaller than normal has
        /// its stiffness scaled by the size, capped at 1. Enhanced drive multiplies stiffness by
        /// 1.65 and moves the asymptote 65 percent toward the extremum. For example, stiffness 1 at
        /// size 0.5 becomes 0.825, and an asymptote of 0.5 with an extremum of 1 becomes 0.825.
        /// </summary>
        private static void Postfix(WheelCollider wheel, bool ___hasDriver)
        {
            bool enhanced = EnhancedDrive;
            float size = 1f;
            if (___hasDriver && wheel.brakeTorque > 0f && wheel.attachedRigidbody != null &&
                wheel.attachedRigidbody.TryGetComponent(out CartDimensions dimensions))
            {
                size = Mathf.Min(1f, dimensions.Size);
            }
            // Nothing changes without a driver, off the ground, with no torque at all, or when
            // neither enhancement nor small size applies; the applied flag is cleared in those
            // cases.
            if (!enhanced && size == 1f || !___hasDriver || !wheel.isGrounded ||
                wheel.motorTorque == 0f && wheel.brakeTorque == 0f)
            {
                if (saved.TryGetValue(wheel, out GripState state)) state.Applied = false;
                return;
            }
            WheelFrictionCurve friction = wheel.forwardFriction;
            GripState grip = saved.GetOrCreateValue(wheel);
            grip.Native = friction;
            grip.Applied = true;
            friction.stiffness *= size;
            if (enhanced)
            {
                friction.stiffness *= 1.65f;
                friction.asymptoteValue = Mathf.Lerp(friction.asymptoteValue, friction.extremumValue, 0.65f);
            }
            wheel.forwardFriction = friction;
        }
    }

    /// <summary>
    /// Attaches to each cart when it starts: the stock springs of its four wheels are recorded, and
    /// a CartSideContact component is added to its body.
    /// </summary>
    [HarmonyPatch(typeof(GolfCartMovement), "Start")]
    private sealed class CartSuspension
    {
        private static readonly ConditionalWeakTable<GolfCartMovement, CartSuspension> carts =
            new ConditionalWeakTable<GolfCartMovement, CartSuspension>();
        private readonly WheelCollider[] wheels;
        private readonly JointSpring[] originalSprings;
        private float lastGravity;

        private CartSuspension(params WheelCollider[] wheels)
        {
            this.wheels = wheels;
            originalSprings = wheels.Select(wheel => wheel.suspensionSpring).ToArray();
        }

        private static void Postfix(GolfCartMovement __instance, WheelCollider ___frontLeftWheelCollider,
            WheelCollider ___frontRightWheelCollider, WheelCollider ___backLeftWheelCollider,
            WheelCollider ___backRightWheelCollider)
        {
            carts.Add(__instance, new CartSuspension(___frontLeftWheelCollider, ___frontRightWheelCollider,
                ___backLeftWheelCollider, ___backRightWheelCollider));
            __instance.AsEntity.Rigidbody.gameObject.AddComponent<CartSideContact>();
        }

        /// <summary>
        /// Called from the transpiled ApplyGravity with the global gravity. The suspension follows
        /// the multiplier only with improved suspension in full cart mode; otherwise it gets native
        /// settings (scale 0). Returns gravity × multiplier × jump factor, so −9.81 × 2 × 1 gives
        /// −19.62 on Y.
        /// </summary>
        internal static Vector3 GravityForCart(Vector3 gravity, GolfCartMovement cart, double tick)
        {
            float multiplier = CartGravityMultiplier;
            if (carts.TryGetValue(cart, out CartSuspension suspension))
                suspension.ApplyGravitySetting(FullCart && MatchSetupRules.GetValueAsBool(SuspensionRule)
                    ? multiplier : 0f);
            return gravity * (multiplier * CartDimensions.JumpGravityFactor(cart, tick));
        }

        /// <summary>
        /// Returns every recorded cart, active or not, to native springs and substeps, and with
        /// restoreTires also to its saved tire friction.
        /// </summary>
        internal static void RestoreAll(bool restoreTires)
        {
            foreach (GolfCartMovement cart in UnityEngine.Object.FindObjectsByType<GolfCartMovement>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!carts.TryGetValue(cart, out CartSuspension suspension)) continue;
                suspension.ApplyGravitySetting(0f);
                if (!restoreTires) continue;
                foreach (WheelCollider wheel in suspension.wheels) TireGrip.Restore(wheel);
            }
        }

        // Zero restores the native springs and substeps; otherwise springs,
        // damping and substeps follow the gravity multiplier.
        private void ApplyGravitySetting(float scale)
        {
            // lastGravity starts at 0, so a first call with 0 changes nothing, and a repeated
            // scale skips the work on each physics step.
            if (lastGravity == scale) return;
            if (scale == 0f)
            {
                // ConfigureVehicleSubsteps applies to the whole vehicle, so calling it on one
                // wheel is enough.
                wheels[0].ConfigureVehicleSubsteps(5f, 3, 1);
                for (int i = 0; i < wheels.Length; i++) wheels[i].suspensionSpring = originalSprings[i];
                lastGravity = 0f;
                return;
            }
            // Substeps grow with the square root of scale / 3, never below 1. Scale 12 gives 2, so
            // 10 substeps below 12 m/s and 16 above; scale 2 keeps 5 and 8. Spring stiffness is
            // multiplied by the scale (at least 1), and damping is raised to at least 1.8·√(m·k)
            // for the wheel's sprung mass.
            float steps = Mathf.Sqrt(Mathf.Max(1f, scale / 3f));
            wheels[0].ConfigureVehicleSubsteps(12f, Mathf.CeilToInt(5f * steps), Mathf.CeilToInt(8f * steps));
            for (int i = 0; i < wheels.Length; i++)
            {
                JointSpring spring = originalSprings[i];
                spring.spring *= Mathf.Max(1f, scale);
                spring.damper = Mathf.Max(spring.damper, 1.8f * Mathf.Sqrt(wheels[i].sprungMass * spring.spring));
                wheels[i].suspensionSpring = spring;
            }
            lastGravity = scale;
        }
    }

    /// <summary>
    /// Scales cart gravity per cart and, after the gravity step, adds a lateral grip, brake,
    /// acceleration and cornering assist.
    /// </summary>
    [HarmonyPatch(typeof(GolfCartMovement), "ApplyGravity")]
    private static class HighSpeedHandling
    {
        /// <summary>
        /// Pushes the cart and the method's first argument (the tick) after Physics.gravity, so
        /// GravityForCart replaces the gravity value. Exactly one gravity read must be found.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo gravity = AccessTools.PropertyGetter(typeof(Physics), "gravity");
            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.Calls(gravity))
                {
                    matches++;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(CartSuspension), nameof(CartSuspension.GravityForCart)));
                }
            }
            if (matches != 1) throw new InvalidOperationException("Could not identify the cart gravity call.");
        }

        [HarmonyPostfix]
        private static void Postfix(GolfCartMovement __instance, GolfCartMovementSettings ___settings,
            WheelCollider ___frontLeftWheelCollider, WheelCollider ___frontRightWheelCollider,
            WheelCollider ___backLeftWheelCollider, WheelCollider ___backRightWheelCollider,
            int ___forwardInput, bool ___isJumping)
        {
            GolfCartMovement cart = __instance;
            Entity entity = cart.AsEntity;
            Rigidbody body = entity.Rigidbody;
            // On a client, guided carts are driven by BlindedCart while grounded and get no other
            // assist.
            if (!cart.isServer && VehicleGuidance.Get(cart.netId, out VehicleGuidance.Input guidance))
            {
                if (!body.isKinematic && !entity.IsDestroyed && entity.AsHittable.FrozenState != FrozenState.Solid &&
                    cart.GetGroundedWheelCount() > 0)
                {
                    BlindedCart.ApplyDrive(cart.GolfCartInfo, body,
                        Vector3.ProjectOnPlane(body.rotation * Vector3.forward, Vector3.up).normalized, guidance);
                }
                return;
            }
            if (!EnhancedDrive) return;
            // Only a driven, awake, non-kinematic cart that is neither destroyed nor frozen solid,
            // and not being driven by BlindedCart, gets the assist.
            if (body.isKinematic || body.IsSleeping() || entity.IsDestroyed ||
                entity.AsHittable.FrozenState == FrozenState.Solid ||
                !cart.GolfCartInfo.TryGetDriver(out PlayerInfo driver) ||
                cart.GolfCartInfo.TryGetComponent(out BlindedCart blinded) && blinded.IsDriving)
            {
                return;
            }
            Vector3 velocity = body.linearVelocity;
            float maxSpeed = ___settings.MaxForwardSpeed;
            if (maxSpeed <= 0f) return;
            Vector3 normalSum = Vector3.zero;
            float inverseRadiusSum = 0f;
            cart.TryGetComponent(out CartDimensions dimensions);
            if (dimensions != null && dimensions.HandlingPadFlight) return;
            // Counts touching wheels and sums their ground normals and inverse radii. A cart in
            // pad flight, or one with no contact, is skipped.
            int contacts = AddContact(___frontLeftWheelCollider, dimensions, ref normalSum, ref inverseRadiusSum) +
                AddContact(___frontRightWheelCollider, dimensions, ref normalSum, ref inverseRadiusSum) +
                AddContact(___backLeftWheelCollider, dimensions, ref normalSum, ref inverseRadiusSum) +
                AddContact(___backRightWheelCollider, dimensions, ref normalSum, ref inverseRadiusSum);
            if (contacts == 0) return;
            // The inverse radius sum is rescaled by the cart's size factor before use.
            inverseRadiusSum /= CartDimensions.Factor(cart);
            Vector3 normal = normalSum.normalized;
            Vector3 forward = Vector3.ProjectOnPlane(body.rotation * Vector3.forward, normal).normalized;
            // Gives up when the normals cancel out or forward lies along the normal.
            if (normal.sqrMagnitude < 0.9f || forward.sqrMagnitude < 0.9f) return;
            Vector3 right = Vector3.Cross(normal, forward);
            float lateral = Vector3.Dot(velocity, right);
            float forwardSpeed = Vector3.Dot(velocity, forward);
            float planarSpeed = Mathf.Sqrt(lateral * lateral + forwardSpeed * forwardSpeed);
            // Zero below max speed, rising linearly to 1 at twice max speed, and only with at
            // least two wheels down: a max of 10 and a speed of 15 give 0.5.
            float assist = contacts >= 2 ? Mathf.InverseLerp(maxSpeed, maxSpeed * 2f, planarSpeed) : 0f;
            float step = Time.fixedDeltaTime;
            // Removes a share of sideways speed: an assist of 0.5 at 50 Hz gives 1 −
            // e^(−12·0.5·0.02) ≈ 0.11.
            float grip = Response(12f, assist, step);
            float remainingLateral = lateral * (1f - grip);
            Vector3 change = -right * (lateral * grip);
            // The front right wheel's torques stand for the whole cart.
            float brake = ___frontRightWheelCollider.brakeTorque;
            float motor = ___frontRightWheelCollider.motorTorque;
            if (brake > 0f)
            {
                float brakeSetting = MatchSetupRules.GetValue(BrakeRule);
                // The brake branch acts only when the wheel's brake equals the scaled active brake
                // and the player gives input or moves faster than the no-input threshold. The
                // planar velocity left after grip then slows by the larger of the torque beyond
                // the cap and a drag that grows with assist and with brake settings above 1. The
                // slowdown never exceeds the current speed.
                if ((___forwardInput != 0 || Mathf.Abs(Vector3.Dot(velocity, cart.transform.forward)) >
                        ___settings.NoForwardInputBrakeSpeedThreshold) &&
                    Mathf.Approximately(brake, ___settings.ActiveBrakeTorque * WheelMultiplier(brakeSetting)))
                {
                    Vector3 planar = forward * forwardSpeed + right * remainingLateral;
                    float speed = planar.magnitude;
                    if (speed > 0f)
                    {
                        float slowdown = ExtraSpeedStep(brake, brakeSetting, inverseRadiusSum, body.mass, step, speed);
                        float drag = speed * Response(0.18f * Mathf.Max(0f, brakeSetting - 1f), assist, step);
                        slowdown = Mathf.Max(slowdown, drag);
                        change -= planar * (slowdown / speed);
                    }
                }
            }
            else if (motor != 0f)
            {
                // The speed limit is the forward or backward max times the cart speed rule, and
                // times the boost factor under speed boost. Extra acceleration never exceeds the
                // gap to the limit, so none is added at or above it.
                float acceleration = MatchSetupRules.GetValue(AccelerationRule);
                float direction = Mathf.Sign(motor);
                float limit = (motor > 0f ? maxSpeed : ___settings.MaxBackwardSpeed) *
                    MatchSetupRules.GetValue(MatchSetupRules.Rule.CartSpeed);
                if (StatusEffectExtensions.HasEffect(driver.Movement.StatusEffects, StatusEffect.SpeedBoost))
                    limit *= ___settings.DriverSpeedBoostSpeedFactor;
                float boost = ExtraSpeedStep(motor, acceleration, inverseRadiusSum, body.mass, step,
                    limit - direction * forwardSpeed);
                change += forward * (direction * boost);
            }
            // The steering assist is skipped while jumping and scales with the steering angle
            // fraction times the signed throttle.
            if (assist > 0f && !___isJumping)
            {
                float steering = Mathf.Clamp(___frontRightWheelCollider.steerAngle /
                    Mathf.Max(0.01f, ___settings.MaxSteeringAngle), -1f, 1f);
                float throttle = Mathf.Clamp(forwardSpeed / maxSpeed, -1f, 1f);
                change += CornerAndDamp(body, velocity + change, normal, forward, right,
                    steering * throttle, assist, step);
            }
            // All changes are applied together as one velocity-change force.
            if (change.sqrMagnitude > 0f) body.AddForce(change, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Pulls the yaw rate toward 2.4 rad/s times the steering input, and with improved
        /// suspension also damps roll and pitch. It then turns the planar velocity about the normal
        /// by 0.8 × assist × yaw rate × step so the motion follows the heading, and returns that
        /// change. Improved suspension also removes part of the upward speed, clamped to 0..4.
        /// </summary>
        private static Vector3 CornerAndDamp(Rigidbody body, Vector3 velocity, Vector3 normal, Vector3 forward,
            Vector3 right, float steering, float assist, float step)
        {
            Vector3 angular = body.angularVelocity;
            float yawRate = Vector3.Dot(angular, normal);
            float yawChange = (2.4f * steering - yawRate) * Response(16f, assist, step);
            angular += normal * yawChange;
            bool improved = MatchSetupRules.GetValueAsBool(SuspensionRule);
            if (improved)
            {
                angular -= forward * (Vector3.Dot(angular, forward) * Response(8f, assist, step)) +
                    right * (Vector3.Dot(angular, right) * Response(7f, assist, step));
            }
            body.angularVelocity = angular;
            float turn = 0.8f * assist * Mathf.Clamp(yawRate + yawChange, -2.4f, 2.4f) * step;
            Vector3 planar = Vector3.ProjectOnPlane(velocity, normal);
            // planar·(cos t − 1) + (n × planar)·sin t is the difference between the velocity
            // rotated by angle t and the original velocity.
            Vector3 change = planar * (Mathf.Cos(turn) - 1f) + Vector3.Cross(normal, planar) * Mathf.Sin(turn);
            if (!improved) return change;
            float rising = Mathf.Clamp(Vector3.Dot(velocity, normal), 0f, 4f);
            return change - normal * (rising * Response(12f, assist, step));
        }

        /// <summary>
        /// The fraction of the gap closed in one step, independent of frame rate: rate 12, assist 1
        /// and step 0.02 give 0.21, and zero assist gives 0.
        /// </summary>
        private static float Response(float rate, float assist, float step)
        {
            return 1f - (float)Math.Exp(-rate * assist * step);
        }

        /// <summary>
        /// A wheel counts if its collider touches the ground or, for a resized cart, the
        /// small-wheel ray hits; its normal and 1/radius are then added to the sums.
        /// </summary>
        private static int AddContact(WheelCollider wheel, CartDimensions dimensions, ref Vector3 normalSum,
            ref float inverseRadiusSum)
        {
            if (wheel.GetGroundHit(out WheelHit hit))
            {
                normalSum += hit.normal;
            }
            else if (dimensions != null && dimensions.SmallWheelGround(wheel, out RaycastHit smallHit))
            {
                normalSum += smallHit.normal;
            }
            else
            {
                return 0;
            }
            inverseRadiusSum += 1f / wheel.radius;
            return 1;
        }
    }

    /// <summary>
    /// After the command calls PlayHonkInternal, passes the cart and the sender connection to
    /// OnDriverHonk, so an accepted honk also runs the air jump check. The transpiler throws if
    /// that call is not found.
    /// </summary>
    [HarmonyPatch(typeof(GolfCartInfo), "UserCode_CmdPlayHonkForAllClients__NetworkConnectionToClient")]
    private static class AcceptedRemoteHonk
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo playHonk = AccessTools.Method(typeof(GolfCartInfo), "PlayHonkInternal");
            MethodInfo onHonk = AccessTools.Method(typeof(FenviTec), nameof(OnDriverHonk));
            bool found = false;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.Calls(playHonk))
                {
                    found = true;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call, onHonk);
                }
            }
            if (!found) throw new InvalidOperationException("The remote honk handler has changed.");
        }
    }
}
