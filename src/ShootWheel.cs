/*
 * Shows a spinning roulette wheel of player portraits on the GUI. Prepare runs on the main thread,
 * probably once per frame. It captures at most one missing portrait per 0.12 s by rendering an
 * off-screen copy of a player's cosmetics. Whenever the roster or the set of captured portraits
 * changes, it starts a cancellable background task that repaints the disc pixels. Draw, on Repaint
 * events only, rotates that disc by Angle and lays sprites from an embedded sheet and fitted
 * captions around it. Clear releases the disc, the portraits and any running paint once the wheel
 * is hidden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

internal static class ShootWheel
{
    /// <summary>
    /// Reads the private headRenderer field of the switcher through Harmony, so Capture can tell
    /// which copied renderer's bounds frame the face.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerCosmeticsSwitcher, SkinnedMeshRenderer> HeadRenderer =
        AccessTools.FieldRefAccess<PlayerCosmeticsSwitcher, SkinnedMeshRenderer>("headRenderer");
    /// <summary>
    /// Keyed by network id. A null value records a failed or unsupported capture, so that id is not
    /// tried again until Clear.
    /// </summary>
    private static readonly Dictionary<uint, Portrait> portraits = new();
    private static readonly GUIContent content = new();
    private static readonly Color Ink = new Color32(23, 45, 34, 255);
    private static readonly Color Cream = new Color32(255, 241, 207, 255);
    private static readonly Color Mint = new Color32(184, 240, 189, 255);
    private static readonly Color Badge = new Color32(33, 59, 48, 255);
    /// <summary>
    /// Wedge colours, reused in order by wedge index modulo six.
    /// </summary>
    private static readonly Color32[] Slices = new Color32[] {
        new(135, 206, 176, 255), new(228, 174, 130, 255), new(184, 178, 216, 255),
        new(232, 206, 135, 255), new(151, 192, 209, 255), new(222, 160, 169, 255)
    };
    private const int Diameter = 640, PortraitSize = 512;
    /// <summary>
    /// Roster the disc texture currently shows; DrawDisc draws the texture only while this matches
    /// the live roster.
    /// </summary>
    private static uint[] painted;
    private static Task<Color32[]> painting;
    private static CancellationTokenSource stopPainting;
    private static uint[] paintingIds;
    /// <summary>
    /// revision rises with each successful capture, so a new portrait forces a repaint even when
    /// the roster is the same; the other two are the values captured with the in-flight and the
    /// finished paint.
    /// </summary>
    private static int revision, paintingRevision, paintedRevision;
    /// <summary>
    /// Pixel array kept between paints. It is handed to the next task and set to null meanwhile, so
    /// the main thread never holds an array the worker is writing.
    /// </summary>
    private static Color32[] buffer;
    private static double nextCapture;
    private static Texture2D disc, skin;
    private static GUIStyle label, serif;

    /// <summary>
    /// Pixels are row-major with row 0 at the bottom, as ReadPixels produces. HeadRow is the face
    /// centre's row and FaceSpan the face window's height, both in portrait pixels.
    /// </summary>
    private sealed class Portrait
    {
        internal Color32[] Pixels;
        internal int Width;
        internal int Height;
        internal float HeadRow;
        internal float FaceSpan;
    }

    /// <summary>
    /// Returns null when the id is not spawned or its identity was destroyed.
    /// </summary>
    private static PlayerInfo Player(uint id)
    {
        return NetworkClient.spawned.TryGetValue(id, out NetworkIdentity identity) && identity != null
            ? identity.GetComponent<PlayerInfo>() : null;
    }

    /// <summary>
    /// In Challenge the wheel turns freely at 24°/s. In Spin it eases out (cubic) over 3.5 s,
    /// turning at least three full turns, so the selected wedge, shifted by StopOffset clamped
    /// inside it, lands at the top. Example: 4 ids, selected index 1, offset 0, start angle 0 gives
    /// target −135 and total 1080+225=1305, which ends at an angle equivalent to −135; halfway
    /// through the time, 87.5% of the turn is done.
    /// </summary>
    internal static float Angle(ShootOrDie.Wheel wheel, double now)
    {
        float t = (float)Math.Max(0.0, now - wheel.Start);
        if (wheel.Phase == ShootOrDie.Phase.Challenge) return Mathf.Repeat(t * 24f, 360f);
        if (wheel.Phase != ShootOrDie.Phase.Spin) return wheel.Angle;
        int index = Array.IndexOf(wheel.Ids, wheel.Selected);
        float target = wheel.Ids.Length == 1 ? 0f
            : -(index + 0.5f + Mathf.Clamp(wheel.StopOffset, -0.46f, 0.46f)) * 360f / wheel.Ids.Length;
        float total = 1080f + Mathf.Repeat(target - wheel.Angle, 360f);
        float phase = Mathf.Clamp01(t / 3.5f);
        return wheel.Angle + total * (1f - Mathf.Pow(1f - phase, 3f));
    }

    /// <summary>
    /// Also resets the capture throttle. The sprite sheet and the styles are kept.
    /// </summary>
    internal static void Clear()
    {
        if (disc) UnityEngine.Object.Destroy(disc);
        CancelPaint();
        disc = null; painted = null; portraits.Clear(); buffer = null; revision = 0; nextCapture = 0.0;
    }

    /// <summary>
    /// The cancelled task is abandoned, not awaited. Its result and the buffer it held are dropped,
    /// so the next paint allocates a fresh array.
    /// </summary>
    private static void CancelPaint()
    {
        if (stopPainting != null) { stopPainting.Cancel(); stopPainting.Dispose(); stopPainting = null; }
        painting = null; paintingIds = null;
    }

    /// <summary>
    /// Order-sensitive. Two nulls count as equal; null against an array does not.
    /// </summary>
    private static bool SameRoster(uint[] a, uint[] b)
    {
        if (a == b) return true;
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    internal static void Prepare()
    {
        ShootOrDie.Wheel wheel = ShootOrDie.View;
        // Clears only when something is held, so a hidden wheel costs nothing per frame.
        if (wheel.Phase == ShootOrDie.Phase.Hidden) { if (disc || painting != null || portraits.Count > 0) Clear(); return; }
        // No roster, or no graphics device (headless), means nothing can be captured or uploaded.
        if (wheel.Ids.Length == 0 || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        if (Time.unscaledTimeAsDouble >= nextCapture)
        {
            nextCapture = Time.unscaledTimeAsDouble + 0.12;
            foreach (uint id in wheel.Ids)
            if (!portraits.ContainsKey(id) && Player(id) is PlayerInfo player && player && player.Cosmetics && player.Cosmetics.Switcher)
            {
                try { portraits[id] = Capture(player, wheel.Ids.Length); }
                catch (Exception error) { portraits[id] = null; Debug.LogWarning("Shoot or Die portrait unavailable: " + error.Message); }
                if (portraits[id] == null) break;
                // Only a successful capture bumps revision and so triggers a repaint.
                revision++; break;
            }
        }
        // A paint started for another roster is useless, so it is abandoned.
        if (painting != null && !SameRoster(paintingIds, wheel.Ids)) CancelPaint();
        if (painting != null && painting.IsCompleted)
        {
            if (painting.IsFaulted) Debug.LogWarning("Shoot or Die wheel unavailable: " + painting.Exception.GetBaseException().Message);
            else
            {
                buffer = painting.Result;
                // Created once with mipmaps and trilinear filtering, because the 640-pixel disc is
                // drawn much smaller.
                if (!disc) { disc = new Texture2D(ShootWheel.Diameter, ShootWheel.Diameter, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, ignoreMipmapLimit = true }; }
                // Apply rebuilds the mipmaps and keeps a CPU copy, so the buffer can be reused for
                // the next paint.
                disc.SetPixels32(buffer); disc.Apply(true, false);
            }
            // This also runs after a fault, so a failed roster and revision are not repainted
            // until one of them changes.
            painted = paintingIds; paintedRevision = paintingRevision; CancelPaint();
        }
        if (painting != null || (SameRoster(painted, wheel.Ids) && paintedRevision == revision)) return;
        paintingIds = wheel.Ids; paintingRevision = revision;
        Portrait[] images = new Portrait[wheel.Ids.Length];
        // Ids without a portrait leave null, and Paint gives those wedges a plain colour.
        for (int index = 0; index < images.Length; index++) portraits.TryGetValue(wheel.Ids[index], out images[index]);
        // Paint never writes pixels outside the circle, so those stay at their initial transparent
        // zero whether the array is new or reused.
        Color32[] pixels = buffer ?? new Color32[ShootWheel.Diameter * ShootWheel.Diameter];
        buffer = null;
        stopPainting = new CancellationTokenSource();
        CancellationToken token = stopPainting.Token;
        painting = Task.Run(() => Paint(images, pixels, token), token);
    }

    /// <summary>
    /// Copies the player's enabled mesh renderers onto layer 30 far from the scene, normalised to
    /// unit body height in the player's yaw frame. It renders them once through an orthographic URP
    /// camera into a temporary texture and reads the pixels back. Returns null when no mesh is
    /// found or the render request is unsupported.
    /// </summary>
    private static Portrait Capture(PlayerInfo player, int golfers)
    {
        GameObject stage = new("Shoot or Die portrait");
        List<Mesh> bakedMeshes = new();
        RenderTexture previous = RenderTexture.active;
        RenderTexture target = null;
        Texture2D image = null;
        try
        {
            stage.transform.position = new Vector3(-8000f, -8000f, -8000f);
            Bounds bodyBounds = player.Movement.UprightCollider.bounds;
            // Falls back to the effective scale times 1.8 when the collider is nearly flat.
            // Dividing by this scale makes portraits of large and small characters match.
            float scale = bodyBounds.size.y > 0.01f ? bodyBounds.size.y : player.Movement.GetEffectiveCharacterScale() * 1.8f;
            Vector3 origin = player.transform.position;
            Quaternion rotation = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
            Bounds? all = null, head = null;
            SkinnedMeshRenderer headRenderer = HeadRenderer(player.Cosmetics.Switcher);
            foreach (Renderer source in player.Cosmetics.Switcher.GetComponentsInChildren<Renderer>(false))
            {
                if (!source.enabled) continue;
                Mesh mesh;
                if (source is SkinnedMeshRenderer skinned && skinned.sharedMesh)
                {
                    // Baking freezes the current pose into a new mesh, which finally destroys.
                    mesh = new Mesh(); bakedMeshes.Add(mesh); skinned.BakeMesh(mesh);
                }
                else if (source is MeshRenderer && source.TryGetComponent(out MeshFilter filter) && filter.sharedMesh) mesh = filter.sharedMesh;
                else continue;
                GameObject copy = new("Portrait mesh") { layer = 30 };
                copy.transform.SetParent(stage.transform, false);
                // Removing the yaw turns the player's forward direction to +z, which the camera
                // placed at +z looking back then faces.
                copy.transform.localPosition = Quaternion.Inverse(rotation) * (source.transform.position - origin) / scale;
                copy.transform.localRotation = Quaternion.Inverse(rotation) * source.transform.rotation;
                copy.transform.localScale = source.transform.lossyScale / scale;
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = copy.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = source.sharedMaterials;
                // Copies per-renderer overrides such as tints that are set in property blocks
                // rather than in the materials.
                MaterialPropertyBlock block = new(); source.GetPropertyBlock(block); renderer.SetPropertyBlock(block);
                if (source == headRenderer) head = renderer.bounds;
                Bounds merged = all ?? renderer.bounds; merged.Encapsulate(renderer.bounds); all = merged;
            }
            if (all == null) return null;
            Bounds bounds = all.Value;
            // Without a head renderer, the face is guessed at 27% of the height above the centre,
            // with a window of 32% of the height; the window is never under 0.12 units.
            Vector3 faceCenter = head != null ? head.Value.center : bounds.center + Vector3.up * (bounds.size.y * 0.27f);
            float faceHeight = head != null ? Mathf.Max(head.Value.extents.x, head.Value.extents.y) * 1.65f : bounds.size.y * 0.32f;
            faceHeight = Mathf.Max(0.12f, faceHeight); float margin = faceHeight * 0.06f;
            // Half-width about the face centre, wide enough for the body plus margin and never
            // narrower than the face window.
            float width = Mathf.Max(faceHeight, Mathf.Max(faceCenter.x - bounds.min.x, bounds.max.x - faceCenter.x) + margin);
            float bottom = Mathf.Min(bounds.min.y - margin, faceCenter.y - faceHeight), top = Mathf.Max(bounds.max.y + margin, faceCenter.y + faceHeight);
            // Pixels across the face window, fewer when more golfers share the disc: 4 golfers
            // give 512, 9 give about 341, 16 or more give 256.
            float density = Mathf.Clamp(2f * PortraitSize / Mathf.Sqrt(golfers), 256f, 512f);
            // Pixels per stage unit: the face window gets density pixels, unless the larger of the
            // full width and height would then exceed three times density.
            float fit = Mathf.Min(density / (2f * faceHeight), 3f * density / Mathf.Max(2f * width, top - bottom));
            int textureWidth = Mathf.CeilToInt(2f * width * fit), textureHeight = Mathf.CeilToInt((top - bottom) * fit);
            target = RenderTexture.GetTemporary(textureWidth, textureHeight, 24, RenderTextureFormat.ARGB32);
            GameObject view = new("Portrait camera"); view.transform.SetParent(stage.transform, false);
            // Vertically centred on the captured range, and 2 units in front of the nearest point,
            // so near 0.1 and far size.z+3 enclose the whole body.
            view.transform.position = new Vector3(faceCenter.x, bottom + textureHeight / (2f * fit), bounds.max.z + 2f);
            view.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            Camera camera = view.AddComponent<Camera>(); camera.enabled = false;
            // Half the texture height in stage units, so one texel equals 1/fit units on both
            // axes.
            camera.orthographic = true; camera.orthographicSize = textureHeight / (2f * fit); camera.aspect = (float)textureWidth / textureHeight;
            camera.nearClipPlane = 0.1f; camera.farClipPlane = bounds.size.z + 3f; camera.cullingMask = 1 << 30;
            camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = Color.clear;
            camera.allowHDR = camera.allowMSAA = camera.allowDynamicResolution = false; camera.targetTexture = target;
            UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData(); data.renderPostProcessing = data.renderShadows = false;
            UniversalRenderPipeline.SingleCameraRequest request = new() { destination = target };
            // A null result is cached by Prepare, so an unsupported pipeline is not retried per
            // frame.
            if (!RenderPipeline.SupportsRenderRequest(camera, request)) return null;
            // ReadPixels reads from the active render texture.
            RenderPipeline.SubmitRenderRequest(camera, request); RenderTexture.active = target;
            image = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, false);
            image.ReadPixels(new Rect(0f, 0f, textureWidth, textureHeight), 0, 0, false);
            return new Portrait { Pixels = image.GetPixels32(), Width = textureWidth, Height = textureHeight,
                HeadRow = (faceCenter.y - bottom) * fit, FaceSpan = 2f * faceHeight * fit };
        }
        finally
        {
            // Destroy takes effect at the end of the frame, so the stage is deactivated first to
            // keep its copies out of any further rendering.
            stage.SetActive(false);
            UnityEngine.Object.Destroy(stage);
            foreach (Mesh mesh in bakedMeshes) UnityEngine.Object.Destroy(mesh);
            if (image) UnityEngine.Object.Destroy(image);
            RenderTexture.active = previous;
            if (target) RenderTexture.ReleaseTemporary(target);
        }
    }

    /// <summary>
    /// Runs on a worker thread and checks for cancellation once per row. Angles are measured
    /// clockwise from +y through Atan2(nx, ny), the same convention DrawDisc and Angle use for the
    /// wedges.
    /// </summary>
    private static Color32[] Paint(Portrait[] images, Color32[] pixels, CancellationToken token)
    {
        int count = images.Length;
        Color[] background = new Color[count];
        Vector2[] bearings = new Vector2[count];
        float wedge = 2f * Mathf.PI / count;
        // Centre and radius of the largest circle inside a wedge: d + d·sin(half wedge) = 1,
        // radius 1 − d. For 4 wedges, d≈0.586 and the inscribed radius is ≈0.414. Faces are drawn
        // 1.55 times that, cut at the wedge edges.
        float portraitCenter = count == 1 ? 0f : 1f / (1f + Mathf.Sin(wedge * 0.5f));
        float portraitRadius = count == 1 ? 1.28f : 1.55f * (1f - portraitCenter);
        for (int index = 0; index < count; index++)
        {
            background[index] = Slices[index % Slices.Length];
            float center = count == 1 ? 0f : (index + 0.5f) * wedge;
            bearings[index] = new Vector2(Mathf.Sin(center), Mathf.Cos(center));
        }
        for (int y = 0; y < Diameter; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < Diameter; x++)
            {
                // Pixel centres mapped into (−1, 1); for example x=0 gives −1+1/640.
                float nx = (2 * x + 1f) / Diameter - 1f, ny = (2 * y + 1f) / Diameter - 1f;
                float radius = Mathf.Sqrt(nx * nx + ny * ny);
                if (radius > 1f) continue;
                float position = Mathf.Repeat(Mathf.Atan2(nx, ny), 2f * Mathf.PI) * count / (2f * Mathf.PI);
                // Guards against the fractional position rounding up to count.
                int wedgeIndex = Mathf.Min(count - 1, (int)position);
                Vector2 bearing = bearings[wedgeIndex];
                Color color = background[wedgeIndex];
                Portrait image = images[wedgeIndex];
                if (image != null)
                {
                    // Rotates into the wedge's frame: the along-bearing offset from the portrait
                    // centre moves up the portrait, so heads point toward the rim. A disc distance
                    // of portraitRadius spans FaceSpan pixels.
                    float portraitX = image.Width * 0.5f + (nx * bearing.y - ny * bearing.x) * image.FaceSpan / portraitRadius;
                    float portraitY = image.HeadRow + (nx * bearing.x + ny * bearing.y - portraitCenter) * image.FaceSpan / portraitRadius;
                    if (portraitX >= 0f && portraitX < image.Width && portraitY >= 0f && portraitY < image.Height)
                    {
                        // Bilinear sample at texel centres, clamped at the right and top edges.
                        float fx = Mathf.Max(0f, portraitX - 0.5f), fy = Mathf.Max(0f, portraitY - 0.5f);
                        int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, image.Width - 1), y1 = Math.Min(y0 + 1, image.Height - 1);
                        Color bottom = Color.Lerp(image.Pixels[y0 * image.Width + x0], image.Pixels[y0 * image.Width + x1], fx - x0);
                        Color top = Color.Lerp(image.Pixels[y1 * image.Width + x0], image.Pixels[y1 * image.Width + x1], fx - x0);
                        Color portrait = Color.Lerp(bottom, top, fy - y0);
                        // The camera cleared to transparent, so only the character covers the
                        // slice colour.
                        color = Color.Lerp(color, portrait, portrait.a);
                    }
                }
                // Arc distance to the nearest wedge edge. Under 0.009 (about three pixels each
                // side at 640) it draws the divider line.
                if (count > 1 && radius * Mathf.Min(position - wedgeIndex, 1f - (position - wedgeIndex)) * wedge < 0.009f) color = new Color32(75, 77, 56, 255);
                // Fades the alpha across the outermost pixel of radius to smooth the rim.
                color.a = Mathf.Clamp01((1f - radius) * Diameter * 0.5f);
                pixels[y * Diameter + x] = color;
            }
        }
        return pixels;
    }

    /// <summary>
    /// Runs once, loads the embedded sprite sheet and builds both label styles. The final true
    /// discards the CPU copy of the sheet.
    /// </summary>
    private static void LoadSkin()
    {
        if (skin) return;
        using (BinaryReader stream = new(typeof(ShootWheel).Assembly.GetManifestResourceStream("CrazyBattleGolf.ClubRoulette.png")))
        {
            skin = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            ImageConversion.LoadImage(skin, stream.ReadBytes((int)stream.BaseStream.Length), true);
        }
        label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip, padding = new RectOffset(), wordWrap = false, richText = false, normal = { textColor = Color.white } };
        serif = new GUIStyle(label) { fontStyle = FontStyle.BoldAndItalic, font = Font.CreateDynamicFontFromOSFont(new[] { "Georgia", "Liberation Serif", "Times New Roman" }, 21) };
    }

    private static void Sprite(Rect target, float x, float y, float width, float height)
    {
        GUI.color = Color.white;
        // Source rectangles are given in sheet pixels from the top-left of a 320×350 sheet and
        // flipped into UVs. For example, y 194 with height 150 gives a v of 1−344/350.
        GUI.DrawTextureWithTexCoords(target, skin, new Rect(x / 320f, 1f - (y + height) / 350f, width / 320f, height / 350f));
    }

    /// <summary>
    /// Tries the requested size, then two points smaller (at least 9), then binary-searches the
    /// longest prefix that fits with an ellipsis. It changes the shared style's fontSize and the
    /// shared content.
    /// </summary>
    private static void Caption(Rect area, string text, GUIStyle style, int size, Color color)
    {
        style.fontSize = size; content.text = text;
        if (style.CalcSize(content).x > area.width)
        {
            style.fontSize = Math.Max(9, size - 2);
            if (style.CalcSize(content).x > area.width)
            {
                int low = 0, high = text.Length;
                while (low < high)
                {
                    // Rounding mid up keeps the search moving when low and high differ by one.
                    int mid = (low + high + 1) / 2; content.text = text.Substring(0, mid) + "…";
                    if (style.CalcSize(content).x <= area.width) low = mid; else high = mid - 1;
                }
                // Avoids cutting a surrogate pair in half.
                if (low > 0 && char.IsHighSurrogate(text[low - 1])) low--;
                content.text = text.Substring(0, low) + "…";
            }
        }
        GUI.color = color; GUI.Label(area, content, style); GUI.color = Color.white;
    }

    /// <summary>
    /// The layout is 324 units wide and 150 units tall, taking 22% of the safe height, and its
    /// scale is capped at 1.633. A 1080×1920 safe area gives min(3.33, 2.82, 1.633)=1.633.
    /// </summary>
    private static float Scale(Rect safe) { return Mathf.Min(safe.width / 324f, safe.height * 0.22f / 150f, 1.6333333f); }
    /// <summary>
    /// Screen height of the shown panel for the current phase, scaled with the same factor as Draw.
    /// </summary>
    internal static float Bottom(Rect safe) { return (ShootOrDie.View.Phase == ShootOrDie.Phase.Gift ? 98 : 265) * Scale(safe); }

    private static void DrawDisc(ShootOrDie.Wheel w, float angle)
    {
        // Disc centre in layout units, with the origin at the panel's top centre and y pointing
        // down.
        Vector2 center = new(0f, 117f);
        Matrix4x4 previous = GUI.matrix;
        // A disc painted for another roster would place faces in the wrong wedges, so it is left
        // out until a repaint matches.
        if (disc && SameRoster(painted, w.Ids))
        {
            GUI.matrix = previous * Matrix4x4.TRS(center, Quaternion.Euler(0f, 0f, angle), Vector3.one);
            GUI.DrawTexture(new Rect(-63f, -63f, 126f, 126f), disc);
            GUI.matrix = previous;
        }
        Sprite(new Rect(-75f, 42f, 150f, 150f), 0, 194, 150, 150);
        if (w.Ids.Length > 1) Sprite(new Rect(-11.25f, 105.75f, 22.5f, 22.5f), 160, 194, 24, 24);
        int count = w.Ids.Length; float badgeWidth = Mathf.Min(46f, 228f / count);
        for (int index = 0; index < count; index++)
        {
            float radians = (angle + (index + 0.5f) * 360f / count) * Mathf.Deg2Rad;
            // Badges sit at wedge centres, clockwise from the top like the painted wedges. A
            // single golfer's badge sits below the centre.
            Vector2 anchor = count == 1 ? center + Vector2.down * 39f : center + new Vector2(Mathf.Sin(radians), -Mathf.Cos(radians)) * 50.25f;
            string name = Player(w.Ids[index])?.PlayerId?.PlayerName ?? "Golfer";
            Rect badge = new(anchor.x - badgeWidth / 2f, anchor.y - 5.5f, badgeWidth, 11f);
            GUI.color = Badge; GUI.DrawTexture(badge, Texture2D.whiteTexture);
            Caption(badge, name, label, 10, Cream);
        }
        // The pointer is drawn last, at the top where Angle stops the selected wedge.
        Sprite(new Rect(-8.5f, 37f, 17f, 18f), 217, 54, 17, 18);
    }

    internal static void Draw()
    {
        ShootOrDie.Wheel wheel = ShootOrDie.View;
        // Drawing only on Repaint skips the layout and input passes of the same frame.
        if (wheel.Phase == ShootOrDie.Phase.Hidden || Event.current.type != EventType.Repaint) return;
        LoadSkin(); Matrix4x4 globalMatrix = GUI.matrix; Color global = GUI.color;
        try
        {
            Rect safe = Screen.safeArea; float scale = Scale(safe); if (scale <= 0f) return;
            // Safe-area y counts from the bottom and GUI y from the top; this converts between
            // them and adds a 12-unit offset below the top.
            GUI.matrix = globalMatrix * Matrix4x4.TRS(new Vector3(safe.center.x, Screen.height - safe.yMax + 12f * scale), Quaternion.identity, new Vector3(scale, scale, 1f));
            double now = Expansion.Now;
            if (wheel.Phase == ShootOrDie.Phase.Gift)
            {
                // Gift shows only the banner, starting 5% larger and settling over 0.32 s.
                float emphasis = Mathf.Clamp01((float)(now - wheel.Start) / 0.32f), enlarge = Mathf.Lerp(1.05f, 1f, emphasis);
                GUI.matrix = ScaleAt(GUI.matrix, 36f, enlarge); Sprite(new Rect(-156f, 0f, 312f, 82f), 0f, 110f, 312f, 82f); return;
            }
            if (wheel.Ids.Length == 0) return;
            Sprite(new Rect(-114f, 0f, 228f, 44f), 0f, 0f, 228f, 44f);
            // The challenge timer rounds the seconds left up and never shows a negative number.
            string timer = wheel.Phase == ShootOrDie.Phase.Challenge ? Math.Max(0.0, Math.Ceiling(ChaosEvents.End(ChaosEvent.ShootOrDie) - now)).ToString() + " s" : wheel.Phase == ShootOrDie.Phase.Result ? "FINAL" : "DRAW";
            Caption(new Rect(55f, 3f, 51f, 33f), timer, serif, 16, Ink);
            DrawDisc(wheel, Angle(wheel, now));
            bool selected = wheel.Phase == ShootOrDie.Phase.Result;
            if (selected) { float emphasis = Mathf.Clamp01((float)(now - wheel.Start) / 0.32f), enlarge = Mathf.Lerp(1.05f, 1f, emphasis); GUI.matrix = ScaleAt(GUI.matrix, 210f, enlarge); }
            Sprite(new Rect(-93f, 180f, 186f, 66f), 0f, 45f, 186f, 66f);
            Caption(new Rect(-79f, 189f, 158f, 15f), selected ? "DRAWN GOLFER" : wheel.Ids.Length.ToString() + " AT RISK", label, 10, selected ? new Color32(255, 180, 161, 255) : Mint);
            string result = selected ? (Player(wheel.Selected)?.PlayerId?.PlayerName ?? "Golfer") : wheel.Phase == ShootOrDie.Phase.Spin ? "Drawing…" : "Hit your ball!";
            Caption(new Rect(-83f, 203f, 166f, 27f), result, serif, 21, Cream);
        }
        finally { GUI.matrix = globalMatrix; GUI.color = global; }
    }

    private static Matrix4x4 ScaleAt(Matrix4x4 matrix, float y, float scale)
    {
        // Scales about the horizontal line at y, which stays fixed. For y=210 and scale 1.05 it
        // shifts by −10.5, so 210·1.05−10.5=210.
        return matrix * Matrix4x4.TRS(new Vector3(0f, y * (1f - scale), 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
    }
}
