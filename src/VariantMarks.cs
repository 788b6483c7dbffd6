using HarmonyLib;
using Mirror;
using UnityEngine;

// Marks enhanced-item pickups with a lightning bolt over the item. With the marker layer the bolts go through
// CourseBlur.DrawBolt, so they blur with the HUD; without it they are drawn with IMGUI on Repaint.
internal static class VariantMarks
{
    private const int Size = 32;
    private static Sprite bolt;

    /// <summary>The markers need no patch; installing draws the bolt sprite once.</summary>
    internal static void Install(Harmony h)
    {
        if (bolt == null) bolt = MakeBolt();
    }

    internal static bool WorldVisible() => bolt != null && GameManager.Camera != null
        && GameManager.Camera.isActiveAndEnabled;

    internal static void Draw(uint pickupNetId)
    {
        if (!NetworkClient.spawned.TryGetValue(pickupNetId, out var identity) || identity == null
            || !identity.gameObject.activeInHierarchy) return;
        // The bolt floats 0.6 m above the item. Points behind the camera have a negative depth.
        var screen = GameManager.Camera.WorldToScreenPoint(identity.transform.position + Vector3.up * .6f);
        if (screen.z <= 0f) return;
        // 48 pixels at 5 m or nearer, shrinking with distance to 16, scaled with screen height
        // against 1080 within 0.75–2.
        float pixels = Mathf.Clamp(240f / screen.z, 16f, 48f) * Mathf.Clamp(Screen.height / 1080f, .75f, 2f);
        if (CourseBlur.HasMarkerLayer) CourseBlur.DrawBolt(new Vector2(screen.x, screen.y), pixels, bolt);
        // IMGUI counts y from the top.
        else GUI.DrawTexture(new Rect(screen.x - pixels / 2f, Screen.height - screen.y - pixels / 2f, pixels, pixels),
            bolt.texture);
    }

    private static readonly Vector2[] Shape =
        { new(19, 31), new(6, 14), new(14, 14), new(10, 1), new(26, 19), new(17, 19), new(24, 31) };

    private static Sprite MakeBolt()
    {
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        var pixels = new Color32[Size * Size];
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                if (!Inside(x + .5f, y + .5f)) continue;
                // A pixel with a neighbour outside the shape is the dark rim; the rest is yellow.
                bool rim = !Inside(x - .5f, y + .5f) || !Inside(x + 1.5f, y + .5f)
                    || !Inside(x + .5f, y - .5f) || !Inside(x + .5f, y + 1.5f);
                pixels[y * Size + x] = rim ? new Color32(70, 40, 0, 255) : new Color32(255, 214, 40, 255);
            }
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(.5f, .5f));
        sprite.name = "Enhanced item";
        return sprite;
    }

    /// <summary>Even-odd test: a point is inside when a ray to its right crosses the outline an odd number of times.</summary>
    private static bool Inside(float x, float y)
    {
        bool inside = false;
        for (int i = 0, j = Shape.Length - 1; i < Shape.Length; j = i++)
            if ((Shape[i].y > y) != (Shape[j].y > y)
                && x < (Shape[j].x - Shape[i].x) * (y - Shape[i].y) / (Shape[j].y - Shape[i].y) + Shape[i].x)
                inside = !inside;
        return inside;
    }
}
