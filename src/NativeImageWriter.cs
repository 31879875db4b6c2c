/*
 * Writes an image file as a flat sequence of chunks through a BinaryWriter, so ints and floats go
 * out as four little-endian bytes. Each chunk begins with an int tag from NativeImageChunkType
 * and, except EndChunk, an int byte count before its payload. The constructor writes the comment,
 * version and resolution chunks and keeps the width for WriteScanline. Callers then append further
 * chunks, and Close must come last.
 */
namespace MivoVo
{
    using System;
    using System.IO;
    using System.Text;
    using System.Drawing;
    using System.Drawing.Imaging;

    public class NativeImageWriter
    {
        private int m_Width;
        private int m_Height;
        private BinaryWriter m_Writer;

        public NativeImageWriter(string fileName, int Width, int Height)
        {
            // FileMode.Create replaces an existing file of that name.
            m_Writer = new BinaryWriter(File.Open(fileName, FileMode.Create));

            string s = "nXt Native Image File";
            // Encoding.Unicode is UTF-16 little-endian, two bytes per character; the length counts
            // bytes.
            byte[] ba = Encoding.Unicode.GetBytes(s);

            m_Writer.Write((int)NativeImageChunkType.Comment);
            m_Writer.Write(ba.Length);
            m_Writer.Write(ba);

            // format
            m_Writer.Write((int)NativeImageChunkType.Version);
            m_Writer.Write(8);
            m_Writer.Write(2);
            m_Writer.Write(0);
            m_Writer.Write((int)NativeImageChunkType.Resolution);
            // Eight bytes: width then height.
            m_Writer.Write(8);

            m_Writer.Write(Width);
            m_Writer.Write(Height);

            m_Width = Width;
            m_Height = Height;
        }

        public void WriteExposure(float exposure, float contrast, bool removefireflies, float burn, float bias, bool nightmode = false, bool denoise = true, bool background = true)
        {
            m_Writer.Write((int)NativeImageChunkType.Exposure);
            // 32 bytes: eight four-byte values, with each bool stored as int 1 or 0.
            m_Writer.Write(32);

            m_Writer.Write(exposure);
            m_Writer.Write(contrast);
            m_Writer.Write(removefireflies ? 1 : 0);
            m_Writer.Write(burn);
            m_Writer.Write(bias);
            m_Writer.Write(nightmode ? 1 : 0);
            m_Writer.Write(denoise ? 1 : 0);
            m_Writer.Write(background ? 1 : 0);
        }

        public void WriteChannel(string Name, bool On, float Strength, Vec3 Col)
        {
            m_Writer.Write((int)NativeImageChunkType.Channel);
            byte[] ba = Encoding.Unicode.GetBytes(Name);
            // Covers the five four-byte values, the nested ChannelName tag and length, and the
            // name bytes; e.g. "Sun" is 6 UTF-16 bytes, giving 20 + 6 + 8 = 34.
            m_Writer.Write(5*sizeof(int) + ba.Length + 2*sizeof(int));
            m_Writer.Write(On ? 1 : 0);
            m_Writer.Write(Strength);
            m_Writer.Write(Col[0]);
            m_Writer.Write(Col[1]);
            m_Writer.Write(Col[2]);
            m_Writer.Write((int)NativeImageChunkType.ChannelName);
            m_Writer.Write(ba.Length);
            m_Writer.Write(ba);
        }

        public void WriteThumbnail(Bitmap b)
        {
            m_Writer.Write((int)NativeImageChunkType.Thumbnail);

            byte[] ba;
            using (MemoryStream stream = new MemoryStream())
            {
                // The payload is the bitmap encoded as PNG in memory.
                b.Save(stream, ImageFormat.Png);
                ba = stream.ToArray();
            }
            m_Writer.Write(ba.Length);
            m_Writer.Write(ba);
        }

        public void WriteMetadata(string xml)
        {
            m_Writer.Write((int)NativeImageChunkType.Metadata);

            // UTF-8 here, unlike the UTF-16 used for names.
            byte[] ba = Encoding.UTF8.GetBytes(xml);
            m_Writer.Write(ba.Length);
            m_Writer.Write(ba);
        }

        /// <summary>
        /// Only a fixed 12-byte descriptor of three ints; no pixel data is written here.
        /// </summary>
        public void WriteLuminanceImage(int Channel, int Weight, int Masked)
        {
            m_Writer.Write((int)NativeImageChunkType.LuminanceMap);
            m_Writer.Write(3 * sizeof(int)); // Size
            m_Writer.Write(Channel);
            m_Writer.Write(Weight);
            m_Writer.Write(Masked);
        }

        /// <summary>
        /// Encodes one row of Width × d floats: each is clamped below at minValue, scaled by 0.1
        /// and converted to Half, so 5.0 is stored as 0.5. Positive infinity becomes Half.MaxValue
        /// and NaN becomes 0. Values go out low byte first, the buffer passes through
        /// Utils.Compress, and the result is written with its length. Returns 1, or 0 if anything
        /// throws, as a too-short _S does.
        /// </summary>
        public int WriteScanline(Single[] _S, int d = 3, float minValue = 0)
        {
            try
            {
                int s = m_Width * d;

                byte[] buf = new byte[s * 2];

                m_Writer.Write((int)NativeImageChunkType.Scanline);

                Int32 n = 0, nb = 0;
                for (; n < s; n++)
                {
                    Half v = new Half(Math.Max(minValue, _S[n]) * 0.1f);
                    if (Half.IsPositiveInfinity(v))
                    {
                        v = Half.MaxValue;
                    }
                    else if (Half.IsNaN(v))
                        v = (Half)0;

                    UInt16 b16 = v.value;
                    buf[nb++] = (byte)(b16 & 0xff);
                    buf[nb++] = (byte)((b16 >> 8) & 0xff);
                }

                byte[] ba = Utils.Compress(buf);
                m_Writer.Write(ba.Length);
                m_Writer.Write(ba);

                return 1;
            }
            catch
            {
                return 0;
            }
        }

        public void WriteAlphaImage(int Weight)
        {
            m_Writer.Write((int)NativeImageChunkType.AlphaMap);
            m_Writer.Write(1 * sizeof(int)); // Size
            m_Writer.Write(Weight);
        }

        /// <summary>
        /// The same 12-byte three-int layout as the Normals and Background chunks below, each
        /// writing its own fixed first int.
        /// </summary>
        public void WriteAlbedoBuffer()
        {
            m_Writer.Write((int)NativeImageChunkType.Albedo);
            m_Writer.Write(3 * sizeof(int));
            m_Writer.Write(-999);
            m_Writer.Write(0);
            m_Writer.Write(0);
        }

         public void WriteNormalBuffer()
        {
            m_Writer.Write((int)NativeImageChunkType.Normals);
            m_Writer.Write(3 * sizeof(int));
            m_Writer.Write(-998);
            m_Writer.Write(0);
            m_Writer.Write(0);
        }

        public void WriteBackground()
        {
            m_Writer.Write((int)NativeImageChunkType.Background);
            m_Writer.Write(3 * sizeof(int));
            m_Writer.Write(-997);
            m_Writer.Write(0);
            m_Writer.Write(0);
        }

        /// <summary>
        /// One value per pixel, so _S needs at least Width entries.
        /// </summary>
        public int WriteScalarScanline(Single[] _S)
        {
            return WriteScanline(_S, 1);
        }

        /// <summary>
        /// Appends EndChunk, which carries no size, then closes the writer and its file.
        /// </summary>
        public void Close()
        {
            m_Writer.Write((int)NativeImageChunkType.EndChunk);
            m_Writer.Close();
        }
    }
}
