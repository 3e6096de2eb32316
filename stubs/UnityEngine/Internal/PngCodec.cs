// PNG writing and reading for the Texture2D stand-in (Unity does this natively): RGBA 8-bit PNG
// out; in: 8-bit non-interlaced PNGs of every colour type, other PNGs and JPEGs by size only.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine.Internal
{
    internal static class PngCodec
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] crcTable;

        /// <summary>Pixels are rows bottom to top (Unity's order); PNG rows run top to bottom.</summary>
        public static byte[] Encode(Color32[] pixels, int width, int height)
        {
            MemoryStream png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);

            byte[] header = new byte[13];
            WriteInt(header, 0, width);
            WriteInt(header, 4, height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(png, "IHDR", header);

            MemoryStream raw = new MemoryStream();
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                byte[] row = new byte[1 + width * 4];
                for (int y = height - 1; y >= 0; y--)
                {
                    row[0] = 0;
                    for (int x = 0; x < width; x++)
                    {
                        Color32 c = pixels[y * width + x];
                        row[1 + x * 4] = c.r;
                        row[2 + x * 4] = c.g;
                        row[3 + x * 4] = c.b;
                        row[4 + x * 4] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            WriteChunk(png, "IDAT", raw.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        public static bool Decode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = 0;
            height = 0;
            pixels = null;
            if (data == null)
            {
                return false;
            }
            if (data.Length > 8 && StartsWith(data, Signature))
            {
                return DecodePng(data, out width, out height, out pixels);
            }
            if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                return JpegSize(data, out width, out height, out pixels);
            }
            return false;
        }

        private static bool DecodePng(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = 0;
            height = 0;
            pixels = null;
            int bitDepth = 0;
            int colorType = 0;
            int interlace = 0;
            byte[] palette = null;
            byte[] transparency = null;
            MemoryStream idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = ReadInt(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int start = pos + 8;
                if (length < 0 || start + length > data.Length)
                {
                    break;
                }
                if (type == "IHDR")
                {
                    width = ReadInt(data, start);
                    height = ReadInt(data, start + 4);
                    bitDepth = data[start + 8];
                    colorType = data[start + 9];
                    interlace = data[start + 12];
                }
                else if (type == "PLTE")
                {
                    palette = Slice(data, start, length);
                }
                else if (type == "tRNS")
                {
                    transparency = Slice(data, start, length);
                }
                else if (type == "IDAT")
                {
                    idat.Write(data, start, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos = start + length + 4;
            }
            if (width <= 0 || height <= 0)
            {
                return false;
            }

            int channels;
            switch (colorType)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }

            pixels = new Color32[width * height];
            // 16-bit, sub-8-bit and interlaced PNGs come back at their real size but solid white
            // here, whereas Unity's LoadImage decodes their pixels; an indexed image with no
            // palette gets the same white fill.
            if (bitDepth != 8 || interlace != 0 || (colorType == 3 && palette == null))
            {
                Fill(pixels, new Color32(255, 255, 255, 255));
                return true;
            }

            byte[] raw;
            try
            {
                idat.Position = 0;
                using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
                using (MemoryStream output = new MemoryStream())
                {
                    z.CopyTo(output);
                    raw = output.ToArray();
                }
            }
            catch (InvalidDataException)
            {
                Fill(pixels, new Color32(255, 255, 255, 255));
                return true;
            }

            int stride = width * channels;
            if (raw.Length < (stride + 1) * height)
            {
                Fill(pixels, new Color32(255, 255, 255, 255));
                return true;
            }
            byte[] previous = new byte[stride];
            byte[] current = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int rowStart = y * (stride + 1);
                int filter = raw[rowStart];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? current[i - channels] : 0;
                    int b = previous[i];
                    int c = i >= channels ? previous[i - channels] : 0;
                    int x = raw[rowStart + 1 + i];
                    switch (filter)
                    {
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) / 2; break;
                        case 4: x += Paeth(a, b, c); break;
                    }
                    current[i] = (byte)x;
                }
                int target = (height - 1 - y) * width;
                for (int px = 0; px < width; px++)
                {
                    int o = px * channels;
                    Color32 color;
                    switch (colorType)
                    {
                        case 0:
                            color = new Color32(current[o], current[o], current[o], 255);
                            break;
                        case 2:
                            color = new Color32(current[o], current[o + 1], current[o + 2], 255);
                            break;
                        case 3:
                            int index = current[o];
                            byte alpha = transparency != null && index < transparency.Length ? transparency[index] : (byte)255;
                            color = index * 3 + 2 < palette.Length ? new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], alpha) : new Color32(0, 0, 0, 255);
                            break;
                        case 4:
                            color = new Color32(current[o], current[o], current[o], current[o + 1]);
                            break;
                        default:
                            color = new Color32(current[o], current[o + 1], current[o + 2], current[o + 3]);
                            break;
                    }
                    pixels[target + px] = color;
                }
                byte[] swap = previous;
                previous = current;
                current = swap;
            }
            return true;
        }

        private static bool JpegSize(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = 0;
            height = 0;
            pixels = null;
            int pos = 2;
            while (pos + 9 < data.Length)
            {
                if (data[pos] != 0xFF)
                {
                    pos++;
                    continue;
                }
                int marker = data[pos + 1];
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7) || marker == 0xFF)
                {
                    pos += marker == 0xFF ? 1 : 2;
                    continue;
                }
                int length = (data[pos + 2] << 8) | data[pos + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = (data[pos + 5] << 8) | data[pos + 6];
                    width = (data[pos + 7] << 8) | data[pos + 8];
                    if (width <= 0 || height <= 0)
                    {
                        return false;
                    }
                    // JPEG pixel data is never decoded here: the result has the frame's size but
                    // is solid white, whereas Unity's LoadImage decodes the actual image.
                    pixels = new Color32[width * height];
                    Fill(pixels, new Color32(255, 255, 255, 255));
                    return true;
                }
                pos += 2 + length;
            }
            return false;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a);
            int pb = Math.Abs(p - b);
            int pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc)
            {
                return a;
            }
            return pb <= pc ? b : c;
        }

        private static void Fill(Color32[] pixels, Color32 color)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }
        }

        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i])
                {
                    return false;
                }
            }
            return true;
        }

        private static byte[] Slice(byte[] data, int start, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(data, start, result, 0, length);
            return result;
        }

        private static int ReadInt(byte[] data, int pos)
        {
            return (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
        }

        private static void WriteInt(byte[] data, int pos, int value)
        {
            data[pos] = (byte)(value >> 24);
            data[pos + 1] = (byte)(value >> 16);
            data[pos + 2] = (byte)(value >> 8);
            data[pos + 3] = (byte)value;
        }

        private static void WriteChunk(Stream stream, string type, byte[] body)
        {
            byte[] head = new byte[8];
            WriteInt(head, 0, body.Length);
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            Array.Copy(typeBytes, 0, head, 4, 4);
            stream.Write(head, 0, 8);
            stream.Write(body, 0, body.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, typeBytes), body) ^ 0xFFFFFFFFu;
            byte[] tail = new byte[4];
            WriteInt(tail, 0, (int)crc);
            stream.Write(tail, 0, 4);
        }

        private static uint Crc(uint crc, byte[] bytes)
        {
            if (crcTable == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    table[n] = c;
                }
                crcTable = table;
            }
            foreach (byte b in bytes)
            {
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }
    }
}
