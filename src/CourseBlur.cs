/*
 * Runs a URP pass that blurs the main camera's colour image by blitting it down a chain of smaller
 * textures and back up to full size. It also moves the gameplay HUD's root canvases into camera
 * space so the HUD is blurred too, and overlays bolt icons and a cart speed readout on the
 * gameplay canvas. SetStrength creates or tears down the single shared instance and hooks Enqueue
 * into camera rendering. Harmony patches keep pooled HUD elements and the radial menu arrows
 * correctly rotated while their canvases are moved. Each frame callers run BeginMarkers, then
 * DrawBolt as often as needed, then EndMarkers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DG.Tweening;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

/// Blurs the finished camera image. The image is downsampled through up to six levels,
/// each a power of two smaller, and then blitted back up to full size; the strength
/// percent sets how many levels are used and how far they shrink. Unless an event
/// setting turns it off, the gameplay HUD canvases are moved into camera space so
/// they are blurred with the scene, and their original settings are restored later.
internal sealed class CourseBlur : ScriptableRenderPass {
    /// <summary>
    /// Each of these postfixes runs after a pool hands out an element and copies the prefab's local
    /// rotation onto that element through AlignEntry.
    /// </summary>
    [HarmonyPatch(typeof(WorldspaceIconManager), "GetUnusedIconInternal")]
    private static class BorrowedIcon {
        private static void Postfix(WorldspaceIconUi __result, WorldspaceIconUi ___worldspaceIconPrefab)
        {
            AlignEntry(__result, ___worldspaceIconPrefab);
        }
    }

    [HarmonyPatch(typeof(LockOnTargetUiManager), "GetUnusedTargetUi")]
    private static class LockMarker {
        private static void Postfix(LockOnTargetUi __result, LockOnTargetUi ___targetUiPrefab)
        {
            AlignEntry(__result, ___targetUiPrefab);
        }
    }
    [HarmonyPatch(typeof(NameTagManager), "GetUnusedNameTagInternal")]
    private static class NameTagEntry {
        private static void Postfix(NameTagUi __result, NameTagUi ___nameTagPrefab)
        {
            AlignEntry(__result, ___nameTagPrefab);
        }
    }
    [HarmonyPatch(typeof(InfoFeed), "GetUnusedMessage")]
    private static class FeedEntry {
        private static void Postfix(InfoFeedMessage __result, InfoFeedMessage ___messagePrefab)
        {
            AlignEntry(__result, ___messagePrefab);
        }
    }
    [HarmonyPatch(typeof(TextPopupManager), "GetUnusedPopupInternal")]
    private static class PopupEntry {
        private static void Postfix(TextPopupUi __result, TextPopupUi ___popupPrefab)
        {
            AlignEntry(__result, ___popupPrefab);
        }
    }
    [HarmonyPatch(typeof(TimerBarUiManager), "GetUnusedTimerInternal")]
    private static class TimerEntry {
        private static void Postfix(TimerBarUi __result, TimerBarUi ___timerPrefab)
        {
            AlignEntry(__result, ___timerPrefab);
        }
    }
    [HarmonyPatch]
    private static class ProgressEntry {
        /// <summary>
        /// The patched method is resolved at runtime by Expansion.LocalFunction from
        /// HoleProgressBarUi and the two names given, rather than named in the attribute.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return Expansion.LocalFunction(typeof(HoleProgressBarUi), "AddPlayerEntry", "GetUnusedPlayerEntry");
        }

        private static void Postfix(HoleProgressBarPlayerEntryUi __result, HoleProgressBarPlayerEntryUi ___playerEntryPrefab)
        {
            AlignEntry(__result, ___playerEntryPrefab);
        }
    }
    [HarmonyPatch(typeof(RadialMenu), "GetUnusedOptionUiInternal")]
    private static class RadialEntry {
        private static void Postfix(RadialMenuOptionUi __result, RadialMenuOptionUi ___optionUiPrefab)
        {
            AlignEntry(__result, ___optionUiPrefab);
        }
    }

    // Pooled HUD entries take the local rotation of their prefab.
    private static void AlignEntry(Component entry, Component prefab)
    {
        entry.transform.localRotation = prefab.transform.localRotation;
    }

    [HarmonyPatch(typeof(SwingPowerBarUi), "StopShake")]
    private static class ResetSwingMeter {
        // Reset the local rotation instead of the world rotation.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Both tween methods are looked up with this same parameter list, so the swapped call
            // consumes the same stack arguments.
            Type[] signature = { typeof(Transform), typeof(Vector3), typeof(float), typeof(RotateMode) };
            return Transpilers.MethodReplacer(code,
                AccessTools.Method(typeof(ShortcutExtensions), "DORotate", signature),
                AccessTools.Method(typeof(ShortcutExtensions), "DOLocalRotate", signature));
        }
    }

    // Arrow rotations follow the root canvas when it has been moved into camera space.
    [HarmonyPatch(typeof(RadialMenuOptionUi), "UpdateIconPosition")]
    private static class RadialArrow {
        /// <summary>
        /// This static replaces the instance setter, so it receives the same stack values: the
        /// transform, then the new rotation. If the arrow's root canvas is one this pass moved, the
        /// angle is composed with that canvas's rotation; otherwise, or when no blur is active, the
        /// angle is written unchanged.
        /// </summary>
        private static void SetScreenRotation(Transform arrow, Quaternion angle)
        {
            Canvas canvas = active == null ? null : arrow.GetComponentInParent<Canvas>();
            Canvas root = canvas == null ? null : canvas.rootCanvas;
            arrow.rotation = root != null && active.hudCanvases.ContainsKey(root)
                ? root.transform.rotation * angle : angle;
        }

        /// <summary>
        /// Every assignment to Transform.rotation inside UpdateIconPosition is redirected to
        /// SetScreenRotation.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            return Transpilers.MethodReplacer(code,
                AccessTools.PropertySetter(typeof(Transform), "rotation"),
                AccessTools.Method(typeof(RadialArrow), "SetScreenRotation"));
        }
    }

    [HarmonyPatch(typeof(VoiceChatIndicatorsHud), "EnsureCapacity")]
    private static class VoiceEntries {
        /// <summary>
        /// Stores the list length before EnsureCapacity grows it, so the postfix aligns only the
        /// newly created indicators.
        /// </summary>
        private static void Prefix(List<VoiceChatIndicatorHud> ___instances, out int __state)
        {
            __state = ___instances.Count;
        }

        private static void Postfix(List<VoiceChatIndicatorHud> ___instances, VoiceChatIndicatorHud ___template, int __state)
        {
            for (int i = __state; i < ___instances.Count; i++)
                AlignEntry(___instances[i], ___template);
        }
    }

    /// <summary>
    /// Size of the downsample chain and the cap on the number of levels used.
    /// </summary>
    private const int Levels = 6;
    /// <summary>
    /// The one live pass; null means the blur is off and nothing is hooked into rendering.
    /// </summary>
    private static CourseBlur active;
    private int percent;

    /// <summary>
    /// RTHandles that persist between frames for the compatibility Execute path; the render graph
    /// path uses graphBuffers instead.
    /// </summary>
    private readonly RTHandle[] buffers = new RTHandle[Levels];
    private readonly TextureHandle[] graphBuffers = new TextureHandle[Levels];
    private Camera hudCamera;
    /// <summary>
    /// Canvases currently moved into camera space, each with the settings needed to put it back.
    /// </summary>
    private readonly Dictionary<Canvas, CanvasState> hudCanvases = new Dictionary<Canvas, CanvasState>();
    /// <summary>
    /// Scratch sets rebuilt on each HUD scan; they are kept as fields so no new collections are
    /// allocated.
    /// </summary>
    private readonly HashSet<Canvas> wanted = new HashSet<Canvas>();
    private readonly List<Canvas> removed = new List<Canvas>();
    /// <summary>
    /// Only the culling layers that this pass turned on, so RestoreHud clears those and leaves
    /// layers the camera already had.
    /// </summary>
    private int addedLayers;
    private float nextHudScan;
    private RectTransform markers;
    /// <summary>
    /// Pool of bolt images; the first usedBolts are shown this frame and the rest are hidden in
    /// EndMarkers.
    /// </summary>
    private readonly List<Image> bolts = new List<Image>();
    private int usedBolts;
    private TextMeshProUGUI speedText;

    /// <summary>
    /// True only while the blur is on and the overlay container exists, which needs the gameplay
    /// canvas to have been found.
    /// </summary>
    internal static bool HasMarkerLayer { get { return active != null && active.markers != null; } }
    private CourseBlur()
    {
        renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing;
        // Asks URP for an intermediate colour texture so the pass has a target other than the back
        // buffer to read and write.
        requiresIntermediateTexture = true;
        ConfigureInput(ScriptableRenderPassInput.Color);
    }

    /// <summary>
    /// A value of zero or less unhooks the pass, puts the HUD back and releases the persistent
    /// buffers. A positive value creates the instance on first use and stores the value capped at
    /// 100.
    /// </summary>
    internal static void SetStrength(int value)
    {
        if (value <= 0) {
            if (active == null) return;
            RenderPipelineManager.beginCameraRendering -= active.Enqueue;
            active.RestoreHud();
            foreach (RTHandle item in active.buffers) item?.Release();
            active = null;
            return;
        }
        if (active == null) {
            active = new CourseBlur();
            RenderPipelineManager.beginCameraRendering += active.Enqueue;
        }
        active.percent = Mathf.Min(value, 100);
        // A zero from the blur event's setting keeps the HUD moved into camera space; any other
        // value puts back canvases that were already moved.
        if (EventCatalog.All[(int)ChaosEvent.Blur].Read(4) == 0)
            active.UpdateHud(GameManager.Camera);
        else if (active.hudCamera != null || active.hudCanvases.Count > 0)
            active.RestoreHud();
    }

    /// <summary>
    /// Collects the root canvas of a HUD element; world-space roots are skipped because they
    /// already render with the scene.
    /// </summary>
    private void Include(Component element)
    {
        if (element == null) return;
        Canvas canvas = element.GetComponentInParent<Canvas>(true);
        if (canvas != null && canvas.rootCanvas.renderMode != RenderMode.WorldSpace)
            wanted.Add(canvas.rootCanvas);
    }

    private void UpdateHud(Camera camera)
    {
        // Switching cameras restores everything tied to the old camera before anything is applied
        // to the new one.
        if (hudCamera != camera) { RestoreHud(); hudCamera = camera; }
        // Scans run at most every 0.25 unscaled seconds, so they continue while time is paused.
        if (camera == null || Time.unscaledTime < nextHudScan) return;
        nextHudScan = Time.unscaledTime + 0.25f;
        wanted.Clear();
        Include(GameplayScreenspaceUiCanvas.Canvas);
        if (SingletonBehaviour<HudManager>.HasInstance) Include(SingletonBehaviour<HudManager>.Instance);
        if (SingletonBehaviour<Hotkeys>.HasInstance) Include(SingletonBehaviour<Hotkeys>.Instance);
        if (SingletonBehaviour<SwingPowerBarUi>.HasInstance) Include(SingletonBehaviour<SwingPowerBarUi>.Instance);
        if (SingletonBehaviour<SwingPitchUi>.HasInstance) Include(SingletonBehaviour<SwingPitchUi>.Instance);
        removed.Clear();
        // Canvases that were destroyed or are no longer wanted are restored and forgotten. Layers
        // added for them stay on the camera until RestoreHud runs.
        foreach (KeyValuePair<Canvas, CanvasState> item in hudCanvases)
            if (item.Key == null || !wanted.Contains(item.Key)) removed.Add(item.Key);
        foreach (Canvas canvas in removed) { RestoreCanvas(canvas, hudCanvases[canvas]); hudCanvases.Remove(canvas); }
        foreach (Canvas canvas in wanted) if (!hudCanvases.ContainsKey(canvas)) {
            hudCanvases.Add(canvas, new CanvasState(canvas));
            // The mask covers the canvas object and every child renderer, including inactive ones,
            // so that the camera draws them all.
            int layers = 1 << canvas.gameObject.layer;
            foreach (CanvasRenderer renderer in canvas.GetComponentsInChildren<CanvasRenderer>(true))
                layers |= 1 << renderer.gameObject.layer;
            addedLayers |= layers & ~camera.cullingMask;
            camera.cullingMask |= layers;
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            // Places the canvas plane just past the near clip plane, in front of the scene
            // geometry.
            canvas.planeDistance = camera.nearClipPlane + 0.02f;
        }
        Canvas gameplay = GameplayScreenspaceUiCanvas.Canvas;
        // The overlay container is stretched to fill the gameplay canvas and shares its layer, so
        // it renders and blurs with it.
        if (gameplay != null && markers == null) {
            markers = new GameObject("Chaos gameplay indicators", typeof(RectTransform)).GetComponent<RectTransform>();
            markers.gameObject.layer = gameplay.gameObject.layer;
            markers.SetParent(gameplay.transform, false);
            markers.anchorMin = Vector2.zero; markers.anchorMax = Vector2.one;
            markers.offsetMin = markers.offsetMax = Vector2.zero;
            bolts.Clear();
        }
    }

    internal static void BeginMarkers()
    {
        if (HasMarkerLayer) active.usedBolts = 0;
    }

    internal static void DrawBolt(Vector2 screen, float pixels, Sprite sprite)
    {
        // Grows the pool only when every existing image is already used this frame.
        CourseBlur blur = active;
        while (blur.usedBolts == blur.bolts.Count) blur.bolts.Add(blur.MakeGraphic<Image>("Enhanced item"));
        Image bolt = blur.bolts[blur.usedBolts++];
        bolt.sprite = sprite; bolt.enabled = true;
        blur.Place(bolt.rectTransform, screen, new Vector2(pixels, pixels));
    }

    /// <summary>
    /// Overlay graphics ignore raycasts, so they never block clicks on the HUD underneath.
    /// </summary>
    private T MakeGraphic<T>(string name) where T : Graphic
    {
        GameObject o = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer)) { layer = markers.gameObject.layer };
        o.transform.SetParent(markers, false);
        T graphic = o.AddComponent<T>(); graphic.raycastTarget = false; return graphic;
    }

    /// <summary>
    /// Both points are mapped from screen pixels into the container's local space through the HUD
    /// camera. A new RectTransform has a centred pivot, so the rect is centred on the point and its
    /// size is the local distance between the two points.
    /// </summary>
    private void Place(RectTransform rect, Vector2 center, Vector2 size)
    {
        RectTransformUtility.ScreenPointToLocalPointInRectangle(markers, center, hudCamera, out Vector2 min);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(markers, center + size, hudCamera, out Vector2 max);
        rect.localPosition = min; rect.sizeDelta = max - min;
    }

    internal static void EndMarkers(Rigidbody cart)
    {
        if (!HasMarkerLayer) return;
        CourseBlur blur = active;
        // Images beyond the count drawn this frame are hidden but kept for reuse.
        for (int i = blur.usedBolts; i < blur.bolts.Count; i++) blur.bolts[i].enabled = false;
        if (cart == null) { if (blur.speedText != null) blur.speedText.enabled = false; return; }
        if (blur.speedText == null) {
            blur.speedText = blur.MakeGraphic<TextMeshProUGUI>("Cart speed");
            blur.speedText.alignment = TextAlignmentOptions.MidlineRight; blur.speedText.fontStyle = FontStyles.Bold;
            blur.speedText.enableAutoSizing = true; blur.speedText.fontSizeMin = 1; blur.speedText.fontSizeMax = 36;
        }
        blur.speedText.enabled = true;
        // Converts metres per second to km/h; for example, 10 m/s shows as "36 km/h".
        blur.speedText.SetText("{0:0} km/h", cart.linearVelocity.magnitude * 3.6f);
        // Scales the readout with screen height. At 1440 pixels the scale is about 1.333, which
        // gives a 293×64 pixel box centred about 179 pixels in from the right edge of the safe
        // area and 88 pixels above its bottom edge.
        float scale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
        blur.Place(blur.speedText.rectTransform, new Vector2(Screen.safeArea.xMax - 134f * scale, Screen.safeArea.yMin + 66f * scale), new Vector2(220f, 48f) * scale);
    }

    /// <summary>
    /// Snapshot of a canvas's render settings and root RectTransform layout, taken before the
    /// canvas is moved.
    /// </summary>
    private struct CanvasState {
        internal RenderMode Mode; internal Camera Camera; internal float Distance;
        internal Vector2 AnchorMin, AnchorMax, Pivot, Size; internal Vector3 Position, Scale; internal Quaternion Rotation;
        internal CanvasState(Canvas canvas)
        {
            Mode = canvas.renderMode; Camera = canvas.worldCamera; Distance = canvas.planeDistance;
            RectTransform rect = (RectTransform)canvas.transform;
            AnchorMin = rect.anchorMin; AnchorMax = rect.anchorMax; Pivot = rect.pivot;
            Size = rect.sizeDelta; Position = rect.anchoredPosition3D; Rotation = rect.localRotation; Scale = rect.localScale;
        }
    }

    /// <summary>
    /// A canvas destroyed in the meantime compares equal to null and is skipped. The layout rebuild
    /// makes restored sizes take effect.
    /// </summary>
    private static void RestoreCanvas(Canvas canvas, CanvasState state)
    {
        if (canvas == null) return;
        canvas.renderMode = state.Mode; canvas.worldCamera = state.Camera; canvas.planeDistance = state.Distance;
        RectTransform rect = (RectTransform)canvas.transform;
        rect.anchorMin = state.AnchorMin; rect.anchorMax = state.AnchorMax; rect.pivot = state.Pivot;
        rect.sizeDelta = state.Size; rect.anchoredPosition3D = state.Position; rect.localScale = state.Scale; rect.localRotation = state.Rotation;
        LayoutRebuilder.MarkLayoutForRebuild(rect);
    }

    private void RestoreHud()
    {
        // The object is deactivated first because Destroy only takes effect at the end of the
        // frame.
        if (markers != null) { markers.gameObject.SetActive(false); UnityEngine.Object.Destroy(markers.gameObject); }
        markers = null; bolts.Clear(); speedText = null;
        foreach (KeyValuePair<Canvas, CanvasState> item in hudCanvases) RestoreCanvas(item.Key, item.Value);
        if (hudCanvases.Count > 0) Canvas.ForceUpdateCanvases();
        hudCanvases.Clear();
        if (hudCamera != null) hudCamera.cullingMask &= ~addedLayers;
        // Resetting the scan time lets the next UpdateHud scan at once.
        hudCamera = null; addedLayers = 0; nextHudScan = 0f;
    }

    /// <summary>
    /// Runs for every camera, but queues the pass only for the gameplay camera, and only when that
    /// camera has URP camera data.
    /// </summary>
    private void Enqueue(ScriptableRenderContext context, Camera camera)
    {
        if (camera == GameManager.Camera &&
            camera.TryGetComponent(out UniversalAdditionalCameraData data))
            data.scriptableRenderer.EnqueuePass(this);
    }

    /// <summary>
    /// Rounds up so that any positive strength gets at least one level. For example, 1 gives
    /// (6+99)/100 = 1, 50 gives 399/100 = 3, 100 gives 6, and 0 gives 0.
    /// </summary>
    internal static int LevelCount(int strength)
    {
        return (Mathf.Clamp(strength, 0, 100) * Levels + 99) / 100;
    }

    /// <summary>
    /// The shrink exponent is the level number plus one, capped at strength × 0.06. At strength 25
    /// the cap is 1.5, so a width of 1920 becomes 960 at level 0 and 1920/2^1.5 ≈ 679 at level 1.
    /// No size drops below 1.
    /// </summary>
    internal static int Dimension(int original, int level, int strength)
    {
        float exponent = Mathf.Min(level + 1, Mathf.Clamp(strength, 0, 100) * 0.06f);
        return Mathf.Max(1, Mathf.RoundToInt(original / Mathf.Pow(2, exponent)));
    }

    /// <summary>
    /// The descriptor is a struct passed by value, so editing it leaves the camera's own descriptor
    /// untouched. Depth, MSAA and mips are removed because only filtered colour is needed.
    /// </summary>
    private RenderTextureDescriptor Descriptor(RenderTextureDescriptor source, int level)
    {
        source.width = Dimension(source.width, level, percent);
        source.height = Dimension(source.height, level, percent);
        source.depthBufferBits = 0; source.msaaSamples = 1; source.bindMS = false;
        source.useMipMap = false; source.autoGenerateMips = false;
        return source;
    }

    public override void RecordRenderGraph(RenderGraph graph, ContextContainer frame)
    {
        UniversalResourceData resources = frame.Get<UniversalResourceData>();
        // Skipped when rendering straight to the back buffer, which cannot be sampled as a source.
        if (resources.isActiveTargetBackBuffer) return;
        TextureHandle original = resources.activeColorTexture;
        RenderTextureDescriptor source = frame.Get<UniversalCameraData>().cameraTargetDescriptor;
        TextureHandle current = original;
        int count = LevelCount(percent);
        // Each level samples the previous, smaller result, so the bilinear filtering builds up the
        // blur across the chain.
        for (int level = 0; level < count; level++)
        {
            graphBuffers[level] = UniversalRenderer.CreateRenderGraphTexture(
                graph, Descriptor(source, level), "Chaos blur level", false,
                FilterMode.Bilinear, TextureWrapMode.Clamp);
            Blit(graph, current, graphBuffers[level]);
            current = graphBuffers[level];
        }
        // Goes back up through each smaller level in turn and ends at level −1, the camera
        // texture. With 3 levels the order is buffer 2 → 1 → 0 → camera. With 0 levels neither
        // loop runs and the image is untouched.
        for (int level = count - 2; level >= -1; level--)
        {
            TextureHandle target = level < 0 ? original : graphBuffers[level];
            Blit(graph, current, target);
            current = target;
        }
    }

    private static void Blit(RenderGraph graph, TextureHandle source,
        TextureHandle target)
    {
        // Copies the whole source with no scale or offset, for all slices and mip 0 only, using
        // clamped bilinear filtering.
        RenderGraphUtils.AddBlitPass(
            graph, source, target, Vector2.one, Vector2.zero,
            0, 0, -1, 0, 0, 1,
            RenderGraphUtils.BlitFilterMode.ClampBilinear,
            "Chaos course blur");
    }

    [Obsolete("URP compatibility mode")]
    public override void Execute(ScriptableRenderContext context, ref RenderingData data)
    {
        CommandBuffer command = CommandBufferPool.Get("Chaos course blur");
        try
        {
            RTHandle original = data.cameraData.renderer.cameraColorTargetHandle,
                current = original;
            int count = LevelCount(percent);
            for (int level = 0; level < count; level++)
            {
                RenderTextureDescriptor descriptor =
                    Descriptor(data.cameraData.cameraTargetDescriptor, level);
                RenderingUtils.ReAllocateHandleIfNeeded(ref buffers[level], ref descriptor,
                    FilterMode.Bilinear, TextureWrapMode.Clamp, 1, 0f, "Chaos blur level");
                // The final argument turns on bilinear filtering, which does the blurring.
                Blitter.BlitCameraTexture(command, current, buffers[level], 0f, true);
                current = buffers[level];
            }
            for (int level = count - 2; level >= -1; level--)
            {
                RTHandle target = level < 0 ? original : buffers[level];
                Blitter.BlitCameraTexture(command, current, target, 0f, true);
                current = target;
            }
            context.ExecuteCommandBuffer(command);
        }
        finally { CommandBufferPool.Release(command); }
    }
}
