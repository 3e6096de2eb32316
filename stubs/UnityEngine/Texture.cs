// Stand-in for UnityEngine.Texture, Texture2D and RenderTexture (images on the GPU). Nothing is
// drawn: Texture2D keeps its pixels in memory (GetPixel/SetPixel/GetPixels/SetPixels/Apply work),
// EncodeToPNG writes a real PNG of them, LoadImage decodes plain 8-bit PNGs (other images keep
// their size with white pixels). A RenderTexture holds no picture, so ReadPixels reads clear
// (transparent) pixels.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        YUY2 = 21,
        PVRTC_RGB2 = 30,
        PVRTC_RGBA2 = 31,
        PVRTC_RGB4 = 32,
        PVRTC_RGBA4 = 33,
        ETC_RGB4 = 34,
        ATC_RGB4 = 35,
        ATC_RGBA8 = 36,
        EAC_R = 41,
        ETC2_RGB = 45,
        ETC2_RGBA1 = 46,
        ETC2_RGBA8 = 47
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGBFloat = 11,
        DefaultHDR = 9,
        RFloat = 14,
        RHalf = 15
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public class Texture : Object
    {
        protected int texWidth;
        protected int texHeight;

        public virtual int width
        {
            get { return texWidth; }
            set { texWidth = value; }
        }

        public virtual int height
        {
            get { return texHeight; }
            set { texHeight = value; }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }

        public Vector2 texelSize
        {
            get { return new Vector2(1f / Math.Max(1, width), 1f / Math.Max(1, height)); }
        }

        public IntPtr GetNativeTexturePtr()
        {
            return IntPtr.Zero;
        }
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        private TextureFormat textureFormat;
        private bool hasMipMaps;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
            : this(width, height, format, mipmap, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipmap, bool linear)
        {
            texWidth = Math.Max(1, width);
            texHeight = Math.Max(1, height);
            textureFormat = format;
            hasMipMaps = mipmap;
        }

        public TextureFormat format { get { return textureFormat; } }

        public int mipmapCount
        {
            get
            {
                if (!hasMipMaps)
                {
                    return 1;
                }
                int n = 1;
                int size = Math.Max(texWidth, texHeight);
                while (size > 1)
                {
                    size >>= 1;
                    n++;
                }
                return n;
            }
        }

        public override int width
        {
            get { return texWidth; }
            set { throw new NotSupportedException("Texture2D width is read-only; use Resize."); }
        }

        public override int height
        {
            get { return texHeight; }
            set { throw new NotSupportedException("Texture2D height is read-only; use Resize."); }
        }

        public static Texture2D whiteTexture { get { return Filled(Color.white); } }
        public static Texture2D blackTexture { get { return Filled(Color.black); } }

        private static Texture2D Filled(Color c)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Color32 c32 = c;
            for (int i = 0; i < t.Pixels.Length; i++)
            {
                t.Pixels[i] = c32;
            }
            return t;
        }

        /// <summary>The pixel store, rows bottom to top; made (transparent black) on first use.</summary>
        private Color32[] Pixels
        {
            get
            {
                if (pixels == null)
                {
                    pixels = new Color32[texWidth * texHeight];
                }
                return pixels;
            }
        }

        private int Wrap(int v, int size)
        {
            if (v >= 0 && v < size)
            {
                return v;
            }
            if (wrapMode == TextureWrapMode.Clamp)
            {
                return v < 0 ? 0 : size - 1;
            }
            int m = v % size;
            return m < 0 ? m + size : m;
        }

        public Color GetPixel(int x, int y)
        {
            return Pixels[Wrap(y, texHeight) * texWidth + Wrap(x, texWidth)];
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * texWidth - 0.5f;
            float fy = v * texHeight - 0.5f;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        public void SetPixel(int x, int y, Color color)
        {
            Pixels[Wrap(y, texHeight) * texWidth + Wrap(x, texWidth)] = color;
        }

        public Color[] GetPixels()
        {
            return GetPixels(0, 0, texWidth, texHeight);
        }

        public Color[] GetPixels(int miplevel)
        {
            return GetPixels();
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Color[] result = new Color[blockWidth * blockHeight];
            Color32[] p = Pixels;
            for (int row = 0; row < blockHeight; row++)
            {
                for (int col = 0; col < blockWidth; col++)
                {
                    result[row * blockWidth + col] = p[(y + row) * texWidth + x + col];
                }
            }
            return result;
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])Pixels.Clone();
        }

        public Color32[] GetPixels32(int miplevel)
        {
            return GetPixels32();
        }

        public void SetPixels(Color[] colors)
        {
            SetPixels(0, 0, texWidth, texHeight, colors);
        }

        public void SetPixels(Color[] colors, int miplevel)
        {
            SetPixels(colors);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight)
            {
                Debug.LogError("SetPixels: array size must be at least width*height of the block.");
                return;
            }
            Color32[] p = Pixels;
            for (int row = 0; row < blockHeight; row++)
            {
                for (int col = 0; col < blockWidth; col++)
                {
                    p[(y + row) * texWidth + x + col] = colors[row * blockWidth + col];
                }
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            SetPixels32(0, 0, texWidth, texHeight, colors);
        }

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            SetPixels32(colors);
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight)
            {
                Debug.LogError("SetPixels32: array size must be at least width*height of the block.");
                return;
            }
            Color32[] p = Pixels;
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(colors, row * blockWidth, p, (y + row) * texWidth + x, blockWidth);
            }
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public void Compress(bool highQuality)
        {
        }

        public bool Resize(int width, int height)
        {
            texWidth = Math.Max(1, width);
            texHeight = Math.Max(1, height);
            pixels = null;
            return true;
        }

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            textureFormat = format;
            hasMipMaps = hasMipMap;
            return Resize(width, height);
        }

        /// <summary>Copies from RenderTexture.active (or the screen); nothing is ever drawn there, so the pixels read are clear.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Color32[] p = Pixels;
            int w = (int)source.width;
            int h = (int)source.height;
            for (int row = 0; row < h; row++)
            {
                int y = destY + row;
                if (y < 0 || y >= texHeight)
                {
                    continue;
                }
                for (int col = 0; col < w; col++)
                {
                    int x = destX + col;
                    if (x >= 0 && x < texWidth)
                    {
                        p[y * texWidth + x] = new Color32(0, 0, 0, 0);
                    }
                }
            }
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            ReadPixels(source, destX, destY);
        }

        public byte[] EncodeToPNG()
        {
            return Internal.PngCodec.Encode(Pixels, texWidth, texHeight);
        }

        /// <summary>Loads a PNG (plain 8-bit ones decoded) or JPEG (size only, white pixels); false if neither.</summary>
        public bool LoadImage(byte[] data)
        {
            int w;
            int h;
            Color32[] decoded;
            if (!Internal.PngCodec.Decode(data, out w, out h, out decoded))
            {
                texWidth = 8;
                texHeight = 8;
                pixels = null;
                return false;
            }
            texWidth = w;
            texHeight = h;
            pixels = decoded;
            return true;
        }

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            return LoadImage(data);
        }

        public byte[] GetRawTextureData()
        {
            Color32[] p = Pixels;
            byte[] raw = new byte[p.Length * 4];
            for (int i = 0; i < p.Length; i++)
            {
                raw[i * 4] = p[i].r;
                raw[i * 4 + 1] = p[i].g;
                raw[i * 4 + 2] = p[i].b;
                raw[i * 4 + 3] = p[i].a;
            }
            return raw;
        }

        public void LoadRawTextureData(byte[] data)
        {
            Color32[] p = Pixels;
            for (int i = 0; i < p.Length && i * 4 + 3 < data.Length; i++)
            {
                p[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            }
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> temporaries = new List<RenderTexture>();
        private bool created;

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            texWidth = width;
            texHeight = height;
            this.depth = depth;
            this.format = format;
        }

        /// <summary>The render target that ReadPixels reads from (null: the screen).</summary>
        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }

        public bool Create()
        {
            created = true;
            return true;
        }

        public void Release()
        {
            created = false;
        }

        public bool IsCreated()
        {
            return created;
        }

        public void DiscardContents()
        {
        }

        public static RenderTexture GetTemporary(int width, int height)
        {
            return GetTemporary(width, height, 0);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            RenderTexture rt = new RenderTexture(width, height, depthBuffer);
            temporaries.Add(rt);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            temporaries.Remove(temp);
        }
    }
}
