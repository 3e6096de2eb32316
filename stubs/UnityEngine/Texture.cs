// Stand-in for UnityEngine.Texture2D and RenderTexture (images on the GPU). Nothing is drawn:
// Texture2D keeps its pixels in memory (GetPixel/SetPixel/GetPixels/SetPixels/Apply work),
// EncodeToPNG writes a real PNG of them and LoadImage decodes plain 8-bit PNGs (other PNGs and
// JPEGs keep their size with white pixels). A RenderTexture holds no picture, so ReadPixels
// reads clear (transparent) pixels.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public class Texture : Object
    {
        protected int texWidth;
        protected int texHeight;

        public int width { get { return texWidth; } }

        public int height { get { return texHeight; } }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            texWidth = Math.Max(1, width);
            texHeight = Math.Max(1, height);
        }

        /// <summary>The pixels, rows bottom to top; made (transparent black) on first use.</summary>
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

        /// <summary>Coordinates outside the texture repeat (Unity's default wrap mode).</summary>
        private int Index(int x, int y)
        {
            x %= texWidth;
            y %= texHeight;
            return (y < 0 ? y + texHeight : y) * texWidth + (x < 0 ? x + texWidth : x);
        }

        public Color GetPixel(int x, int y)
        {
            return Pixels[Index(x, y)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            Pixels[Index(x, y)] = color;
        }

        public Color[] GetPixels()
        {
            Color32[] p = Pixels;
            Color[] result = new Color[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                result[i] = p[i];
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            Color32[] p = Pixels;
            for (int i = 0; i < p.Length && i < colors.Length; i++)
            {
                p[i] = colors[i];
            }
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])Pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        }

        public void Apply()
        {
        }

        public void Compress(bool highQuality)
        {
        }

        /// <summary>Copies from RenderTexture.active (or the screen); nothing is drawn there, so the pixels read are clear.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Color32[] p = Pixels;
            for (int y = Math.Max(0, destY); y < Math.Min(texHeight, destY + (int)source.height); y++)
            {
                for (int x = Math.Max(0, destX); x < Math.Min(texWidth, destX + (int)source.width); x++)
                {
                    p[y * texWidth + x] = new Color32(0, 0, 0, 0);
                }
            }
        }

        public byte[] EncodeToPNG()
        {
            return Internal.PngCodec.Encode(Pixels, texWidth, texHeight);
        }

        /// <summary>Takes the image's size and pixels; false (8x8, as Unity) when the bytes are no PNG or JPEG.</summary>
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
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            texWidth = width;
            texHeight = height;
        }

        /// <summary>The render target that ReadPixels reads from (null: the screen).</summary>
        public static RenderTexture active { get; set; }
    }
}
