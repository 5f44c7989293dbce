// Stand-in for the parts of Unity that the plugin calls. There is no GPU here: a texture keeps its pixels (level 0 of
// its mip chain, rows from the bottom as in Unity) in memory, so what the plugin reads, writes and copies is real.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private bool _destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Marks the object destroyed at once, so it tests false straight away; Unity only destroys
        /// it after the current frame's update.
        /// </summary>
        public static void Destroy(Object obj) => obj._destroyed = true;

        /// <summary>False for null and for a destroyed object.</summary>
        public static implicit operator bool(Object? exists) => exists is not null && !exists._destroyed;
    }

    [Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32 }

    public class Texture : Object
    {
        internal Color32[] Pixels;

        internal Texture(int width, int height, GraphicsFormat format, int mipmaps)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = format;
            mipmapCount = mipmaps;
            Pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public GraphicsFormat graphicsFormat { get; }
        public int mipmapCount { get; }
        public bool isReadable { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;

        internal void CopyRows(Texture source, int sourceX, int sourceY, int width, int height, int x, int y)
        {
            for (var row = 0; row < height; row++)
            {
                Array.Copy(source.Pixels, (sourceY + row) * source.width + sourceX, Pixels, (y + row) * this.width + x, width);
            }
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : base(width, height, FormatOf(textureFormat, linear), mipChain ? (int)Math.Log2(Math.Max(width, height)) + 1 : 1)
        {
            format = textureFormat;
            isReadable = true;
        }

        public TextureFormat format { get; }

        public Color GetPixel(int x, int y) => Readable().Pixels[y * width + x];

        public void SetPixels32(Il2CppStructArray<Color32> colors) => colors.AsSpan().CopyTo(Readable().Pixels);

        /// <summary>Copies a rectangle of the active render texture into this texture's pixels.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) =>
            CopyRows(RenderTexture.active!, (int)source.x, (int)source.y, (int)source.width, (int)source.height, destX, destY);

        /// <summary>
        /// Neither uploads the pixels nor rebuilds mipmaps, as Unity's Apply does; only the
        /// readable flag can change.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => isReadable &= !makeNoLongerReadable;

        private Texture2D Readable() => isReadable ? this : throw new InvalidOperationException($"Texture '{name}' is not readable");

        private static GraphicsFormat FormatOf(TextureFormat format, bool linear) => format switch
        {
            TextureFormat.BGRA32 => linear ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.B8G8R8A8_SRGB,
            TextureFormat.RGB24 => linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB,
            _ => linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB,
        };
    }

    public sealed class Texture2DArray : Texture
    {
        /// <summary>
        /// Depth, format and mipChain are ignored here: one layer of RGBA32 sRGB pixels and one mip
        /// level, where Unity keeps a layer for each depth.
        /// </summary>
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
            : base(width, height, GraphicsFormat.R8G8B8A8_SRGB, 1)
        {
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height, GraphicsFormat format) : base(width, height, format, 1)
        {
        }

        public static RenderTexture? active { get; set; }

        /// <summary>
        /// Each call makes a new texture, ignoring the depth buffer and format, with no pool for
        /// ReleaseTemporary to return it to, unlike Unity.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new(width, height, readWrite == RenderTextureReadWrite.sRGB ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies the pixels raw from the corner, unscaled and without colour conversion; Unity
        /// draws the source stretched over the whole destination.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => dest.CopyRows(source, 0, 0, source.width, source.height, 0, 0);

        /// <summary>Level 0 alone is kept, so other levels have nothing to copy.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            // The element indices are ignored here, where Unity copies into the named slice.
            if (srcMip == 0 && dstMip == 0) dst.CopyRows(src, srcX, srcY, srcWidth, srcHeight, dstX, dstY);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color32(Color c) => new(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));

        private static byte Byte(float value) => (byte)MathF.Round(Math.Clamp(value, 0, 1) * 255);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Linear = 1, sRGB = 2 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0 }

    public static class Application
    {
        /// <summary>The game's version; none here.</summary>
        public static string version { get; set; } = "";
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        R8G8B8_UNorm = 3, R8G8B8A8_UNorm = 4, R8G8B8_SRGB = 7, R8G8B8A8_SRGB = 8, B8G8R8A8_UNorm = 84, B8G8R8A8_SRGB = 88,
    }

    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) =>
            format is GraphicsFormat.R8G8B8_SRGB or GraphicsFormat.R8G8B8A8_SRGB or GraphicsFormat.B8G8R8A8_SRGB;
    }
}
