/*
 * Holds the raw bytes of a Radiance HDR image as a scene object, saves them to XML as base64 Embed
 * elements, and turns them into an 8-bit preview. Load parses the header and the resolution line,
 * then decodes each scanline through ReadScanline, which handles run-length encoded lines and
 * passes flat or older lines to ReadOldScanline. ToColors samples the decoded image to the output
 * size and tone-maps it into 0..1. ToBitmap or ToBytes then pack the result as four bytes per
 * pixel in blue, green, red, alpha order. The Name and LastWriteUTC setters take the scene object
 * lock and mark the Hdr bit dirty.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
namespace MivoVo
{
    public class Hdr : SceneObject
    {
        /// <summary>
        /// The whole file, header included; Load walks it with a byte index, and Read and Write
        /// carry it as base64.
        /// </summary>
        public byte[] m_Data;
        string m_Name;
        DateTime m_LastWriteUTC;

        public Hdr(Scene s, string name) : base(s)
        {
            m_Name = name;
        }

        /// <summary>
        /// The name passed in is replaced when the node holds a Name element.
        /// </summary>
        public static Hdr Create(Scene s, string name, XmlNode n)
        {
            Hdr hdr = new Hdr(s, name);
            hdr.Read(n);
            return hdr;
        }

        /// <summary>
        /// Returns null for a null or empty path and for any exception while reading the file or
        /// its timestamp, so callers need only a null check.
        /// </summary>
        public static Hdr Create(Scene s, string filename)
        {
            try
            {
                if (filename == null || filename == "") return null; // No file - can't create
                // The timestamp goes through its property rather than the field, so this takes the
                // lock and marks the object dirty.
                return new Hdr(s, filename) { m_Data = File.ReadAllBytes(filename), LastWriteUTC = File.GetLastWriteTimeUtc(filename) };
            }
            catch { return null; }
        }

        /// <summary>
        /// Only the default differs from the base, so a bare SetDirty() call marks the Hdr bit.
        /// </summary>
        public override  void SetDirty(WhatBits b = WhatBits.Hdr, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }

        public string Name { get { return m_Name; } set { Lock(); SetDirty(WhatBits.Hdr); m_Name = value; Unlock(); } }
        public DateTime LastWriteUTC { get { return m_LastWriteUTC; } set { Lock(); SetDirty(WhatBits.Hdr); m_LastWriteUTC = value; Unlock(); } }


        /// <summary>
        /// Returns null when Load fails; otherwise the bitmap is filled one row at a time from the
        /// tone-mapped image.
        /// </summary>
        public Bitmap ToBitmap(int widthOut = 500, int heightOut = 250)
        {
            int widthIn, heightIn;
            var lumImage = Load(out widthIn, out heightIn);
            if (lumImage == null)
                return null;
            Vec3[][] outImage = ToColors(lumImage, widthIn, heightIn, widthOut, heightOut);

            Bitmap bmp = new Bitmap(widthOut, heightOut);

            var rect = new System.Drawing.Rectangle(0, 0, widthOut, heightOut);
            BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.WriteOnly, bmp.PixelFormat);
            
            IntPtr dataPtr = bmpData.Scan0;
            // With a positive stride, memory row y receives outImage row heightOut-1-y (with
            // heightOut 250, row 0 gets row 249); with a negative stride, rows are taken in order.
            bool iBottomUp = (bmpData.Stride < 0);
            int i3Stride = iBottomUp ? -bmpData.Stride : bmpData.Stride;
            
            byte[] pixelData = new byte[bmpData.Stride];
            for (int y = 0; y < heightOut; y++)
            {
                int i = iBottomUp ? y : heightOut - 1 - y;
                for (int x = 0, j=0; x < widthOut; x++, j+=4)
                {
                    // outImage is already clamped to 0..1 by ToColors, so multiplying by 255 fits
                    // a byte.
                    pixelData[j] = (byte)(outImage[i][x][2] * 255);
                    pixelData[j + 1] = (byte)(outImage[i][x][1] * 255);
                    pixelData[j + 2] = (byte)(outImage[i][x][0] * 255);
                    pixelData[j + 3] = 255;
                }
                // Update Image
                Marshal.Copy(pixelData, 0, dataPtr, i3Stride);
                dataPtr += i3Stride;
            }
            bmp.UnlockBits(bmpData);

            return bmp;
        }
        /// <summary>
        /// Works on an image that is already decoded and packs it tightly at widthOut*4 bytes per
        /// row with no padding, last outImage row first; 500x250 gives 500000 bytes. Any exception
        /// yields null.
        /// </summary>
        public byte[] ToBytes(Vec3[][] lumImage, int widthIn, int heightIn, int widthOut = 500, int heightOut = 250)
        {
            try
            {
                Vec3[][] outImage = ToColors(lumImage, widthIn, heightIn, widthOut, heightOut);

                byte[] pixelData = new byte[widthOut*4*heightOut];
                uint k = 0;
                for (int y = 0; y < heightOut; y++)
                {
                    int i = heightOut- 1 - y;
                    for (int x = 0; x < widthOut; x++)
                    {
                        pixelData[k] = (byte)(outImage[i][x][2] * 255);
                        pixelData[k + 1] = (byte)(outImage[i][x][1] * 255);
                        pixelData[k + 2] = (byte)(outImage[i][x][0] * 255);
                        pixelData[k + 3] = 255;
                        k += 4;
                    }
                }
                return pixelData;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The timestamp is written with en-US culture so Read can parse it with the same culture.
        /// Data over 100MB is split across several Embed elements: for 250MB, c goes 250, 150, 50,
        /// -50, and the chunks are 100, 100 and 50MB.
        /// </summary>
        public override int Write(XmlWriter w)
        {
            w.WriteElementString("Name", Name);
            w.WriteElementString("LastWriteUTC", m_LastWriteUTC.ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-US")));
            if (m_Data != null)
            {
                int c = m_Data.Length;
                int o = 0;
                int s = 100 * 1024 * 1024; // 100MB
                if (c > s)
                {
                    while (true)
                    {
                        int k = Math.Min(s, c);
                        byte[] d = new byte[k];
                        Array.Copy(m_Data, o, d, 0, k);
                        w.WriteElementString("Embed", Convert.ToBase64String(d));
                        c -= s;
                        if (c <= 0)
                            break;
                        o += s;
                    }
                }
                else
                    w.WriteElementString("Embed", Convert.ToBase64String(m_Data));
            }
            return 1;
        }

        /// <summary>
        /// Name goes through its property, with the lock and dirty bit, while the timestamp goes
        /// straight into the field. Embed elements are joined in document order, which undoes the
        /// chunking done by Write.
        /// </summary>
        public override int Read(XmlNode n)
        {
            XmlNode sn = n.SelectSingleNode("Name"); 
            if(sn != null) 
                Name = sn.InnerText;
            sn = n.SelectSingleNode("LastWriteUTC");
            if (sn != null)
                m_LastWriteUTC = Convert.ToDateTime(sn.InnerText, System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
            XmlNodeList nl = n.SelectNodes("Embed");
            if (nl != null)
            {
                m_Data = new byte[0];
                for (int i=0; i < nl.Count; i++)
                    m_Data = m_Data.Concat(Convert.FromBase64String(nl.Item(i).InnerText)).ToArray();
            }
            return 1;
        }

        //
        // Returns a full ray for output colors
        // Inverts Y axis so it will output orientation matching that of written data
        // If hdr file has positive Y axis (+Y) for +Height, output matches the file data, based on the RAD spec
        // 
        public Vec3[][] Load(out int w, out int h)
        {
            // w and h stay 0 unless a resolution line is parsed; any exception, such as reading
            // past the end of m_Data or a malformed number, returns null.
            w = h = 0;
            int iData = 0;
            try
            {
                // dome header - read until blank line
                while (m_Data[iData++] != '\n' || m_Data[iData] != '\n') { }
                iData++;
                int j = iData;
                while (m_Data[iData++] != '\n') { }
                // For "-Y 512 +X 1024", dim[2][1] is 'X', so w is 1024, h is 512, and iInvY is
                // true because the Y sign is '-'.
                var dim = System.Text.Encoding.ASCII.GetString(m_Data, j, iData - j).Split();
                if (dim[2][1] == 'X') w = Convert.ToInt32(dim[3]);
                else if (dim[0][1] == 'X') w = Convert.ToInt32(dim[1]);

                // With '-Y', the file's first scanline lands in the last image row; with '+Y',
                // file order is kept.
                bool iInvY = true;
                if (dim[0][1] == 'Y') { h = Convert.ToInt32(dim[1]);iInvY = dim[0][0] == '-'; }
                else if (dim[2][1] == 'Y') { h = Convert.ToInt32(dim[3]); iInvY = dim[2][0] == '-'; }

                if (w <= 0 || h <= 0) return null;
                // Every scanline takes at least one 4-byte record, so the remaining data bounds the height
                if (w > int.MaxValue / 4 || h > (m_Data.Length - iData) / 4) return null;

                Vec3[][] image = new Vec3[h][];
                int row;
                for (int y = 0; y < h; y++)
                {
                    row = iInvY ? h - y - 1 : y;
                    image[row] = new Vec3[w];
                }

                // read scanlines
                byte[] scanline = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    row = iInvY ? h - y - 1 : y;
                    // Load seperated RGB[3] data
                    if (ReadScanline(ref iData, w, scanline) < 0)
                        return null;
                    for(int x=0, iLine = 0; x < w; x++, iLine += 4)
                    {
                        // An exponent byte of 0 means black, whatever the other bytes hold.
                        if (scanline[iLine + 3] == 0)
                        {
                            image[row][x][0] = image[row][x][1] = image[row][x][2] = 0f;
                        }
                        else
                        {
                            // Each channel is (byte + 0.5) * 2^(exponent - 136) * 683; for
                            // example, exponent 136 and red 100 give 100.5 * 683 = 68641.5.
                            int e = scanline[iLine + 3] - 128 - 8;
                            double denom = Math.Pow(2, e);
                            // With my hdr's - avg value is 30 max of 48k*48k*48k. Pixels are about 5k - model was designed for pixels up to 100k, so just average that
                            denom *= 683;
                            image[row][x][0] = (float)((scanline[iLine + 0] + 0.5) * denom);
                            image[row][x][1] = (float)((scanline[iLine + 1] + 0.5) * denom);
                            image[row][x][2] = (float)((scanline[iLine + 2] + 0.5) * denom);
                        }
                    }
                }
                return image;
            }
            catch { return null; }
        }

        /// <summary>
        /// Fills colr with w pixels and moves iData past them. Widths outside 8..32767, and lines
        /// not starting with byte 2, are read as flat or old-style data. Returns -1 only when the
        /// encoded width differs from w.
        /// </summary>
        int ReadScanline(ref int iData, int w, byte[] colr)
        {
            if (w < 8 || w > 32767)
                return ReadOldScanline(ref iData, w, colr, 0);

            if (m_Data[iData] != 2)
                return ReadOldScanline(ref iData, w, colr, 0);
            ++iData;
            colr[1] = m_Data[iData++];
            colr[2] = m_Data[iData++];
            int b = m_Data[iData++];

            // A valid header is 2, 2, then the width's high byte with its top bit clear. Otherwise
            // those four bytes are the first plain pixel, so they fill colr[0..3] and the other
            // w-1 pixels are read from offset 4.
            if (colr[1] != 2 || (colr[2] & 128) > 0)
            {
                colr[0] = 2;
                colr[3] = (byte)b;
                return ReadOldScanline(ref iData, w - 1, colr, 4);
            }

            // For example, the bytes 2, 2, 4, 0 encode width 1024.
            if ((colr[2] << 8 | b) != w)
                return -1;

            b = 0;
            // Each channel is stored for the whole line before the next; index (x << 2) + b puts
            // channel b of pixel x into its slot in the interleaved buffer.
            while(b < 4)
            {
                for (int x = 0; x < w; )
                {
                    int code = m_Data[iData++];
                    // A code above 128 repeats the next byte code-128 times, so 131 gives three
                    // copies. Otherwise, code literal bytes follow, and 128 itself takes this
                    // literal branch.
                    if (code > 128)
                    {
                        // run
                        code &= 127;
                        int val = m_Data[iData++];
                        while (code-- > 0)
                            colr[(x++ << 2) + b] = (byte)val;
                    }
                    else
                    {
                        // non-run
                        while (code-- > 0)
                        {
                            int val = m_Data[iData++];
                            colr[(x++ << 2) + b] = (byte)val;
                        }
                    }
                }
                ++b;
            }
            return 0; // Success
        }

        /// <summary>
        /// A pixel of 1, 1, 1, n is not kept as a pixel; it repeats the previous pixel n &lt;&lt;
        /// rshift times. Each marker that follows another adds 8 to the shift, so 1,1,1,3 then
        /// 1,1,1,2 gives 3 copies and then 512 more. An ordinary pixel resets the shift.
        /// </summary>
        int ReadOldScanline(ref int iData, int w, byte[] colr, int j = 0)
        {
            int rshift = 0;
            while(w > 0)
            {
                colr[j] = m_Data[iData++];
                colr[j + 1] = m_Data[iData++];
                colr[j + 2] = m_Data[iData++];
                colr[j + 3] = m_Data[iData++];
                if (colr[j] == 1 && colr[j + 1] == 1 && colr[j + 2] == 1)
                {
                    // Run
                    for(int i=colr[j + 3] << rshift; i > 0; i--)
                    {
                        int k = j - 4;
                        colr[j] = colr[k];
                        colr[j + 1] = colr[k + 1];
                        colr[j + 2] = colr[k + 2];
                        colr[j + 3] = colr[k + 3];
                        j += 4;
                        w -= 1;
                    }
                    rshift += 8;
                }
                else
                {
                    // non Run
                    j += 4;
                    w -= 1;
                    rshift = 0;
                }
            }
            return 0; // Success
        }

        // Also invert colors for output - HDR file defines negative Y as left-hand. Flip that
        internal Vec3[][] ToColors(Vec3[][] lumImage, int widthIn, int heightIn, int widthOut = 500, int heightOut = 250)
        {
            Vec3[][] outImage = new Vec3[heightOut][];
            for (int y = 0; y < heightOut; y++)
                outImage[y] = new Vec3[widthOut];

            // Sampling is nearest lower index: 1024 in and 500 out gives a step of 2.048, so
            // output column 10 reads input column 20.
            double hStep = (double)widthIn / widthOut;
            double vStep = (double)heightIn / heightOut;
            // Find average Luminance - From Tone Mapping in HDRI lab manual
            double sum = 0, Lmax = 0;
            for (int y = 0; y < heightOut; y++)
            {
                int j = (int)(y * vStep);
                for (int x = 0; x < widthOut; x++)
                {
                    int i = (int)(x * hStep);

                    // Only luminances whose log is positive, that is above 1, add to sum, yet the
                    // average below still divides by every output pixel.
                    double Lum = 0.212671f * lumImage[j][i][0] + 0.715160f * lumImage[j][i][1] + 0.072169f * lumImage[j][i][2];
                    Lmax = Math.Max(Lum, Lmax);
                    if (Lum > 0 && !double.IsInfinity(Lum) && !double.IsNaN(Lum))
                    {
                        Lum = Math.Log(Lum);
                        if (Lum > 0 && !double.IsInfinity(Lum) && !double.IsNaN(Lum))
                            sum += Lum;
                    }
                }
            }
            // This is near 1.0 - day, and as low as 0.0000003 for dungeon scenes
            double LFull = (sum > 0) ? 1.0 / Math.Exp(sum / (widthOut * heightOut)) : 0; // Mean luminance

            // Ends as 1 over the square of a quarter of the capped, 0.9-scaled peak times LFull,
            // or 0 when that product is 0.
            double Ldmax = 0.25 * Math.Min(100000, Lmax * 0.9f) * LFull;
            Ldmax = Ldmax > 0 ? 1 / Ldmax : 0; // Maximum scene luminance
            Ldmax *= Ldmax;
            for (int y = 0; y < heightOut; y++)
            {
                // Here i is the input row and j the input column, the reverse of the first pass.
                int i = (int)(y * vStep);
                for (int x = 0; x < widthOut; x++)
                {
                    int j = (int)(x * hStep);
                    // Normalize - https://15462.courses.cmu.edu/fall2021/lecture/hdrdisplaymapping
                    float Lum = 0.212671f * lumImage[i][j][0] + 0.715160f * lumImage[i][j][1] + 0.072169f * lumImage[i][j][2];
                    if (Lum > 0)
                    {
                        outImage[y][x] = lumImage[i][j] / Lum;

                        // Just use the "key" of this, rather than the key_value
                        // Then map with the L / (1 + L) preservation function (where L is the "key")
                        float newLuminance = 0.25f * Lum * (float)LFull;
                        // With Ldmax 0 this is L/(1+L): for a gray pixel, whose channels equal its
                        // luminance, L = 1 gives 0.5 per channel, and the square root below gives
                        // about 0.707.
                        newLuminance = newLuminance * (1 + newLuminance * (float)Ldmax) / (1 + newLuminance);

                        outImage[y][x] *= newLuminance;

                        outImage[y][x] = outImage[y][x].Sqrt();
                        // The clamp keeps every channel in 0..1, so the byte conversion in
                        // ToBitmap and ToBytes stays within 0..255.
                        outImage[y][x] = Vec3.Max(new Vec3(0), Vec3.Min(new Vec3(1), outImage[y][x]));
                    }
                    else outImage[y][x] = new Vec3(0);
                }
            }

            return outImage;
        }
    }
}
