// Stand-in for UnityEngine textures: Texture, Texture2D (pixels kept in memory, PNG size read by LoadImage), RenderTexture, Sprite, Font.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum SpriteMeshType { FullRect = 0 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        internal bool isReadable = true;
        public bool ignoreMipmapLimit { get; set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored: pixels are always held as one Color32
        /// array with no mip levels, whereas Unity allocates the requested format and mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }
        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; white.SetPixels32(Fill(16, new Color32(255, 255, 255, 255))); }
                return white;
            }
        }
        static Color32[] Fill(int n, Color32 c) { var a = new Color32[n]; Array.Fill(a, c); return a; }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[Math.Max(0, w * h)]; }
        void Readable() { if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); }
        public void SetPixels32(Color32[] colors) { Readable(); Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public void SetPixels(Color[] colors) { Readable(); for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public Color32[] GetPixels32() { Readable(); return (Color32[])pixels.Clone(); }
        /// <summary>
        /// Only makeNoLongerReadable has an effect: updateMipmaps is ignored and nothing is
        /// uploaded, whereas Unity copies the pixels to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        // Copies from the active render texture; nothing is rendered here, so the area reads as clear pixels.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Readable();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (destX + x < width && destY + y < height) pixels[(destY + y) * width + destX + x] = default;
        }
        /// <summary>
        /// Data that is not PNG, such as JPEG, gives false here, while Unity's LoadImage also
        /// decodes JPEG.
        /// </summary>
        internal bool Load(byte[] data, bool markNonReadable)
        {
            // Reads the size from the PNG header (IHDR); the pixel data is not decoded and stays white.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            Resize(w, h); Array.Fill(pixels, new Color32(255, 255, 255, 255));
            if (markNonReadable) isReadable = false;
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data, markNonReadable);
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data, false);
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        /// <summary>
        /// This always creates a new texture, and ReleaseTemporary destroys it, whereas Unity hands
        /// out temporary textures from a pool and takes them back into it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.FullRect, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public sealed class Font : Object
    {
        public int fontSize { get; private set; }
        public string[] fontNames { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { fontNames = fontnames, fontSize = size, name = fontnames?.Length > 0 ? fontnames[0] : "" };
    }
}
