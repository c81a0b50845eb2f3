/*
 * Writes depth data to disk as grayscale PNG or single-channel OpenEXR. The PNG path builds a zlib
 * stream by hand around a deflate body, filters every row with the up predictor, and wraps the
 * result in IHDR, IDAT and IEND chunks checked by a table-driven CRC-32. The 16-bit variant first
 * splits samples into big-endian byte pairs. The EXR writer emits a fixed attribute header for one
 * float channel, an offset table and uncompressed scanlines.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZDepth
{
    /// <summary>Minimal PNG and single-channel EXR writers.</summary>
    internal static class ImageWriters
    {
        public static void WritePng8(string path, int width, int height, byte[] pixels)
        {
            WritePng(path, width, height, 8, pixels);
        }

        public static void WritePng16(string path, int width, int height, ushort[] pixels)
        {
            var bytes = new byte[pixels.Length * 2];
            for (int i = 0; i < pixels.Length; i++)
            {
                bytes[2 * i] = (byte)(pixels[i] >> 8); // PNG is big-endian
                bytes[2 * i + 1] = (byte)pixels[i];
            }
            WritePng(path, width, height, 16, bytes);
        }

        private static void WritePng(string path, int width, int height, int bitDepth, byte[] samples)
        {
            // Bytes per row without the filter byte: width for 8-bit, 2 * width for 16-bit.
            int rowBytes = width * bitDepth / 8;
            var raw = new MemoryStream();
            // DeflateStream emits raw deflate only, so the two-byte zlib header here and the
            // Adler-32 trailer below are written around it.
            raw.WriteByte(0x78);
            raw.WriteByte(0x01);
            // Adler-32 sums start at a = 1 and b = 0 and run over the uncompressed filtered rows,
            // filter bytes included.
            uint a = 1, b = 0;
            // leaveOpen keeps raw usable after the deflate stream is disposed; disposing flushes
            // the final block before the checksum is appended.
            using (var deflate = new DeflateStream(raw, CompressionLevel.Optimal, true))
            {
                // Filter type 2 (up) on every row: depth is smooth, so the
                // vertical predictor leaves mostly small values to code.
                var row = new byte[rowBytes + 1];
                row[0] = 2;
                for (int y = 0; y < height; y++)
                {
                    int src = y * rowBytes;
                    for (int i = 0; i < rowBytes; i++)
                        row[i + 1] = (byte)(samples[src + i] - (y > 0 ? samples[src - rowBytes + i] : 0));
                    deflate.Write(row, 0, row.Length);
                    foreach (var t in row)
                    {
                        a = (a + t) % 65521;
                        b = (b + a) % 65521;
                    }
                }
            }
            // Adler-32 trailer, with b in the high half, written big-endian after the compressed
            // data.
            WriteBigEndian(raw, (b << 16) | a);

            var bytes = raw.ToArray();
            using (var stream = File.Create(path))
            {
                stream.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var header = new MemoryStream();
                WriteBigEndian(header, (uint)width);
                WriteBigEndian(header, (uint)height);
                header.WriteByte((byte)bitDepth);
                header.WriteByte(0); // grayscale
                // Compression, filter and interlace methods, all 0: deflate, standard filtering,
                // no interlacing.
                header.WriteByte(0);
                header.WriteByte(0);
                header.WriteByte(0);
                Chunk(stream, "IHDR", header.ToArray());
                Chunk(stream, "IDAT", bytes);
                Chunk(stream, "IEND", new byte[0]);
            }
        }

        /// <summary>
        /// Writes one PNG chunk: the big-endian length of the data alone, the four-byte type, the
        /// data, then a CRC-32 over type and data, seeded with all ones and inverted at the end.
        /// </summary>
        private static void Chunk(Stream s, string type, byte[] data)
        {
            var tag = Encoding.ASCII.GetBytes(type);
            WriteBigEndian(s, (uint)data.Length);
            s.Write(tag, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = Crc32(Crc32(0xFFFFFFFFu, tag), data) ^ 0xFFFFFFFFu;
            WriteBigEndian(s, crc);
        }

        private static void WriteBigEndian(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        /// <summary>
        /// Standard reflected CRC-32 lookup table, built once; each entry is its byte value run
        /// through eight shift-and-XOR steps.
        /// </summary>
        private static readonly uint[] CrcTable = BuildCrcTable();

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>
        /// Unfinalized update: the caller seeds and inverts, which lets Chunk feed type and data in
        /// two calls.
        /// </summary>
        private static uint Crc32(uint crc, byte[] data)
        {
            foreach (var b in data)
                crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        public static void WriteExr(string path, int width, int height, float[] z)
        {
            using (var f = File.Create(path))
            using (var w = new BinaryWriter(f))
            {
                // BinaryWriter writes little-endian, the byte order EXR uses, so ints and floats
                // go out directly.
                w.Write(0x01312f76); // magic
                w.Write(2);          // version 2, uncompressed scanlines

                // Channel list size 19: the name and its terminator (2), the pixel type (4),
                // pLinear plus three reserved bytes (4), two sampling factors (8) and the closing
                // null (1).
                Attribute(w, "channels", "chlist", 19, () =>
                {
                    w.Write(Encoding.ASCII.GetBytes("Z\0"));
                    w.Write(2); // FLOAT
                    w.Write(0); // pLinear + reserved
                    w.Write(1); // xSampling
                    w.Write(1); // ySampling
                    w.Write((byte)0); // end of channel list
                });
                Attribute(w, "compression", "compression", 1, () => w.Write((byte)0));
                Attribute(w, "dataWindow", "box2i", 16, () => { w.Write(0); w.Write(0); w.Write(width - 1); w.Write(height - 1); });
                Attribute(w, "displayWindow", "box2i", 16, () => { w.Write(0); w.Write(0); w.Write(width - 1); w.Write(height - 1); });
                Attribute(w, "lineOrder", "lineOrder", 1, () => w.Write((byte)0));
                Attribute(w, "pixelAspectRatio", "float", 4, () => w.Write(1f));
                Attribute(w, "screenWindowCenter", "v2f", 8, () => { w.Write(0f); w.Write(0f); });
                Attribute(w, "screenWindowWidth", "float", 4, () => w.Write(1f));
                w.Write((byte)0); // end of header

                // Offset table with one 8-byte offset per scanline, each pointing past the table.
                // Each block holds a 4-byte y, a 4-byte byte count and 4 * width bytes of floats,
                // so at width 100 the offsets step by 408.
                long tableStart = f.Position;
                long rowBytes = 4L * width;
                long payloadStart = tableStart + 8L * height;
                for (int y = 0; y < height; y++)
                    w.Write(payloadStart + y * (8L + rowBytes));
                for (int y = 0; y < height; y++)
                {
                    w.Write(y);
                    w.Write((int)rowBytes);
                    for (int x = 0; x < width; x++)
                        w.Write(z[y * width + x]);
                }
            }
        }

        /// <summary>
        /// Each attribute is name, type, byte size and value; size must match exactly what value
        /// writes, or readers will misparse the header.
        /// </summary>
        private static void Attribute(BinaryWriter w, string name, string type, int size, System.Action value)
        {
            w.Write(Encoding.ASCII.GetBytes(name + "\0" + type + "\0"));
            w.Write(size);
            value();
        }
    }
}
