/*
 * Loads images into a compact 32-bit pixel buffer and ties one to a named scene texture.
 * TextureMap keeps the name, source path, file time and an InternalBitmap, and marks textures
 * dirty when any of these change. It saves the image into the XML as an embedded PNG, so a loaded
 * scene need not find the file again. InternalBitmap holds pixels as four bytes each in blue,
 * green, red, alpha order, row by row with no padding. It can be built from a file, a Bitmap or
 * raw bytes, with large images shrunk to a pixel budget first.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Xml;

namespace MivoVo
{
    /// <summary>
    /// store a texture map.
    /// </summary>
    public class TextureMap : SceneObject
    {
        string m_Name; //name of map
        string m_FullPath; //full path to map
        InternalBitmap m_Map; //bitmap
        DateTime m_LastWriteUTC;
        public IntPtr pInternal; //if m_Map has been sent to the GPU, this is a dx2d bitmap object for OpenCL
        public int m_Internal;
        public TextureMap(Scene s, string name) : base(s)
        {
            m_Name = name;
            m_Internal = -1;
        }
        public static TextureMap Create(Scene s, string name, XmlNode n)
        {
            TextureMap map = new TextureMap(s, name);
            map.Read(n);
            return map;
        }
        public static TextureMap Create(Scene s, string filename)
        {
            try
            {
                // The object initializer runs the Map, FullPath and LastWriteUTC setters in that
                // order, and each marks textures dirty. A file that cannot be decoded gives a null
                // map and so a null result.
                TextureMap map = new TextureMap(s, Path.GetFileName(filename))
                {
                    Map = InternalBitmap.Create(filename),
                    FullPath = filename,
                    LastWriteUTC = File.GetLastWriteTimeUtc(filename)
                };
                return map.Map != null ? map : null;
            }
            catch
            {
                return null;
            }
        }
        public override void SetDirty(WhatBits b = WhatBits.Textures, bool ChangedOnly = false)
        {
            base.SetDirty(b, ChangedOnly);
        }
        public static TextureFileComponent GetTextureComponentFromFileName(string FileName)
        {
            
                //try some heuristics to avoid needing to input texture type on object
                try
                {
                    string lFilename = FileName.ToLowerInvariant();
                    // The tests run in order and the first match wins, so a name holding several
                    // tags takes the earliest group: "wall_color_rough.png" is Color and
                    // "metal_nor_height.png" is Normal. Short tags such as "_s." and "_b." match a
                    // suffix just before the extension, as in "brick_s.png".
                    if (lFilename.Contains("_color") || lFilename.Contains("_basecolor")  || lFilename.Contains("_diff") || lFilename.Contains("_d_") || lFilename.Contains("_d0") || lFilename.Contains("_d1"))
                    {
                        return TextureFileComponent.Color;
                    }
                    else if (lFilename.Contains("_rough"))
                    {
                        return TextureFileComponent.Roughness;
                    }
                    else if (lFilename.Contains("_s.") || lFilename.Contains("_s0") || lFilename.Contains("_s1") || lFilename.Contains("_spec"))
                    {
                        return TextureFileComponent.Smoothness;
                    }
                    else if (lFilename.Contains("_nor"))
                    {
                        return TextureFileComponent.Normal;
                    }
                    else if (lFilename.Contains("_height") || lFilename.Contains("_bump") || lFilename.Contains("_b.") || lFilename.Contains("_b0") || lFilename.Contains("_b1"))
                    {
                        return TextureFileComponent.Bump;
                    }
                }
                catch
                {
                }
            // A null name throws in ToLowerInvariant and lands here as Unknown, as does any name
            // with no tag.
            return TextureFileComponent.Unknown;
        }
        public string Name
        {
            get { return m_Name; }
            set
            {
                if(TryLockObject(10,1)>0)
                {
                    // The dirty mark is set before the new value is stored, all under the object
                    // lock. If the lock is not obtained, the name is not changed.
                    SetDirty(WhatBits.Textures);
                    m_Name = value;
                    UnlockObject();
                }
            }
        }
        public string FullPath
        {
            get
            {
                return m_FullPath;
            }
            set
            {
                if(TryLockObject(10,1)>0)
                {
                    SetDirty(WhatBits.Textures);
                    m_FullPath = value;
                    UnlockObject();
                }
            }
        }
        public InternalBitmap Map
        {
            get { return m_Map; }
            set
            {
                // This setter calls Lock rather than TryLockObject, so it does not take the
                // skip-on-failure path the other setters have.
                Lock();
                SetDirty(WhatBits.Textures);
                m_Map = value;
                Unlock();
            }
        }
        public DateTime LastWriteUTC
        {
            get
            {
                return m_LastWriteUTC;
            }
            set
            {
                if(TryLockObject(10,1)>0)
                {
                    SetDirty(WhatBits.Textures);
                    m_LastWriteUTC = value;
                    UnlockObject();
                }
            }
        }
        public override int Write(XmlWriter w)
        {
            base.Write(w);
            w.WriteElementString("Name", this.Name);
            w.WriteElementString("FullPath", this.FullPath);
            // The time is written with en-US rules, matching the parse in Read.
            w.WriteElementString("LastWriteUTC", m_LastWriteUTC.ToString(new CultureInfo("en-US")));
            if (Map != null)
            {
                // The embedded text is whatever Utils.BitmapOut makes of the PNG, and Read turns
                // it back with Utils.BitmapIn. A map without a bitmap writes no Embed element, so
                // Read must then load it from FullPath.
                w.WriteElementString("Embed", Utils.BitmapOut(Map.ToBitmap(), System.Drawing.Imaging.ImageFormat.Png));
            }
            return 1;
        }
        public override int Read(XmlNode n)
        {
            base.Read(n);
            XmlNode m = n.SelectSingleNode("Name");
            if (m != null)
            {
                Name = m.InnerText;
            }
            m = n.SelectSingleNode("FullPath");
            if (m != null)
            {
                FullPath = m.InnerText;
            }
            // An embedded image takes priority over loading from disk. LastWriteUTC is read only
            // with an embedded image, and it falls back to the current time if it cannot be
            // parsed.
            m = n.SelectSingleNode("Embed");
            if (m != null)
            {
                // Decoded images pass through FromNativeBitmap, which applies the default pixel
                // budget and leaves bHasAlpha false.
                Map = InternalBitmap.FromNativeBitmap(Utils.BitmapIn(m.InnerText));
                m = n.SelectSingleNode("LastWriteUTC");
                try
                {
                    if (m != null)
                        this.m_LastWriteUTC = DateTime.Parse(m.InnerText, new CultureInfo("en-US"));
                }
                catch
                {
                    m_LastWriteUTC = DateTime.UtcNow;
                }
            }
            else
            {
                // With no embedded image, the map is loaded from its full path.
                try
                {
                    // A missing or unreadable file returns -4 after Name and FullPath have already
                    // been set.
                    Map = InternalBitmap.Create(FullPath);
                    if (Map == null)
                        return -4;
                }
                catch
                {
                    return -4;
                }
            }
            return 1;
        }
    }
    /// <summary>
    /// helper structure to store an internal bitmap.
    /// </summary>
    public class InternalBitmap
    {
        /// <summary>
        /// Holds Width × Height × 4 bytes, blue first in each pixel; a 2 × 2 image takes 16 bytes,
        /// and pixel (x, y) starts at (y × Width + x) × 4.
        /// </summary>
        public byte[] m_Pixels;
        public bool bHasAlpha;
        private InternalBitmap(int w, int h)
        {
            m_Pixels = new byte[w * h * 4];
            Width = w;
            Height = h;
        }
        /// <summary>
        /// nMaxPixels defaults to 4 × 1024 × 1024 = 4,194,304 pixels, and zero or less turns off
        /// shrinking. Any failure, including a missing file, gives null.
        /// </summary>
        public static InternalBitmap Create(string filename, int nMaxPixels=4*1024*1024)
        {
            try
            {
                // bHasAlpha is true when the source pixel format carries either straight or
                // premultiplied alpha. The file's bitmap is disposed once its pixels are copied,
                // so the file is not held open.
                using (Bitmap bm = new Bitmap(filename))
                    return Create(bm, nMaxPixels, (bm.PixelFormat & System.Drawing.Imaging.PixelFormat.Alpha) != 0 || (bm.PixelFormat & System.Drawing.Imaging.PixelFormat.PAlpha) != 0);
            }
            catch
            {
                return null;
            }
        }
        public static InternalBitmap Create(Bitmap bmIn, int nMaxPixels=4*1024*1024, bool bHasAlpha=false)
        {
            try
            {
                // Resample may return bmIn itself, so the caller keeps ownership of the bitmap it
                // passed in.
                Bitmap bm = InternalBitmap.Resample(bmIn, nMaxPixels);
                
                InternalBitmap i = new InternalBitmap(bm.Width, bm.Height);
                i.bHasAlpha = bHasAlpha;
                int y, x, o;
                y = 0;
                o = 0;
                while (y < bm.Height)
                {
                    x = 0;
                    while (x < bm.Width)
                    {
                        // Each pixel is read with GetPixel and split into bytes in blue, green,
                        // red, alpha order, the same layout FromNativeBitmap gets from a
                        // Format32bppArgb copy.
                        Color c = bm.GetPixel(x, y);
                        i.m_Pixels[o] = c.B;
                        i.m_Pixels[o + 1] = c.G;
                        i.m_Pixels[o + 2] = c.R;
                        i.m_Pixels[o + 3] = c.A;
                        x = x + 1; o = o + 4;
                    }
                    y = y + 1;
                }
                return i;
            }
            catch
            {
                return null;
            }
        }
        public static InternalBitmap Create(byte[] dataIn, int w, int h)
        {
            try
            {
                InternalBitmap i = new InternalBitmap(w, h);
                // Throws, and so returns null, when dataIn holds fewer than w × h × 4 bytes; any
                // extra bytes are ignored.
                Array.Copy(dataIn, i.m_Pixels, w * h * 4);
                return i;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// invert the image.
        /// </summary>
        public void Invert()
        {

            // Only the three colour bytes are flipped, so 200 becomes 55; alpha at offset 3 is
            // left as it is.
            int y, x, o;
            y = 0;
            o = 0;
            while (y < this.Height)
            {
                x = 0;
                while (x < this.Width)
                {
                    this.m_Pixels[o] = (byte)(255 - this.m_Pixels[o]);
                    this.m_Pixels[o + 1] = (byte)(255 - this.m_Pixels[o + 1]);
                    this.m_Pixels[o + 2] = (byte)(255 - this.m_Pixels[o + 2]);
                    
                    x = x + 1; o = o + 4;
                }
                y = y + 1;
            }
        }
        public int Width { get; set; }
        public int Height { get; set; }
        internal static InternalBitmap FromNativeBitmap(System.Drawing.Bitmap bmIn, int nMaxPixels=4*1024*1024)
        {
            try
            {
                Bitmap bm = InternalBitmap.Resample(bmIn, nMaxPixels);

                InternalBitmap i = new InternalBitmap(bm.Width, bm.Height);
                Rectangle r = new Rectangle(0, 0, bm.Width, bm.Height);
                // Locking in Format32bppArgb converts any source format into rows of Width × 4
                // bytes, so one copy fills m_Pixels.
                System.Drawing.Imaging.BitmapData d = bm.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                System.Runtime.InteropServices.Marshal.Copy(d.Scan0, i.m_Pixels, 0, i.Width * 4 * i.Height);
                bm.UnlockBits(d);
                return i;
            }
            catch
            {
                return null;
            }
        }
        public Bitmap ToBitmap()
        {
            try
            {
                Rectangle r = new Rectangle(0, 0, Width, Height);
                // The caller owns the returned bitmap; its byte layout matches m_Pixels, so one
                // block copy fills it.
                System.Drawing.Bitmap b = new System.Drawing.Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                System.Drawing.Imaging.BitmapData d = b.LockBits(r, System.Drawing.Imaging.ImageLockMode.WriteOnly, b.PixelFormat);
                System.Runtime.InteropServices.Marshal.Copy(this.m_Pixels, 0, d.Scan0, this.Width * 4 * this.Height);
                b.UnlockBits(d);
                return b;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// resample the picture to be smaller
        /// </summary>
        static public Bitmap Resample(Bitmap bitmap, int nMaxPixels=4*1024*1024)
        {
            if (nMaxPixels <= 0) //means no limits
                return bitmap;
            // Width × Height is compared against the budget, and images at or under it come back
            // as the same object.
            int nCurrentPixels = bitmap.Width * bitmap.Height;
            if (nCurrentPixels <= nMaxPixels)
            {
                return bitmap; //don't need to resample
            }
            // Both sides scale by the square root of the ratio, so the aspect is kept and the area
            // lands just under the budget after rounding down. For example, 4000 × 3000 is
            // 12,000,000 pixels, sq ≈ 0.5912, giving 2364 × 1773 = 4,191,372.
            float sq = (float)Math.Sqrt((double)nMaxPixels / nCurrentPixels);
            int w = (int)(bitmap.Width * sq);
            int h = (int)(bitmap.Height * sq);

            Bitmap result = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(result))
            {
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

                g.DrawImage(bitmap, 0, 0, w, h);
            }

            return result;
        }
        /// <summary>
        /// colorize the texture with a color
        /// </summary>
        public void Colorize(Vec3 _C)
        {
            int nPixels = Width * Height;
            int i = 0; int j = 0;
            while (i < nPixels)
            {
                // The vector is built in red, green, blue order from the stored blue-first bytes,
                // each scaled to 0 to 1.
                Vec3 L = new Vec3(this.m_Pixels[j + 2] / 255f, this.m_Pixels[j + 1] / 255f, this.m_Pixels[j] / 255f);
                // Each pixel's brightness from Utils.RGBtoY scales the colour _C. Every output
                // channel is _C's channel times that brightness times 255, truncated to a byte,
                // and alpha is left as it is.
                Vec3 ncolor = _C * Utils.RGBtoY(L);

                this.m_Pixels[j + 2] = (byte)(ncolor[0] * 255);
                this.m_Pixels[j + 1] = (byte)(ncolor[1] * 255);
                this.m_Pixels[j] = (byte)(ncolor[2] * 255);
                
                i = i + 1;
                j = j + 4;
            }
        }            
    }
}
