/*
 * Per-pixel float buffers sized from a NativeImage, stored as one float array per scanline.
 * NativeVectorMap interleaves Dim floats per pixel within each row, while NativeScalarMap keeps
 * one float per pixel. HDRCOLR packs four bytes that can be addressed by index.
 */
using System;

namespace MivoVo
{
    internal struct HDRCOLR
    {
        public byte r;
        public byte g;
        public byte b;
        public byte e;

        /// <summary>
        /// Index 0 to 2 reads r, g, b and any other index reads e, while the setter ignores indexes
        /// outside 0 to 3. So reading index 7 returns e, but writing it changes nothing.
        /// </summary>
        public byte this[int i]
        {
            get
            {
                if (i == 0)
                    return r;
                if (i == 1)
                    return g;
                if (i == 2)
                    return b;
                return e;
            }
            set
            {
                if (i == 0)
                    r = value;
                else if (i == 1)
                    g = value;
                else if (i == 2)
                    b = value;
                else if (i == 3)
                    e = value;
            }
        }
    }

    /// <summary>
    /// The image whose size the per-pixel buffers take.
    /// </summary>
    public class NativeImage
    {
        public NativeImage(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    public class NativeVectorMap
    {
        internal float[][] m_Scanlines;

        /// <summary>
        /// Allocates Height zeroed rows of Width × Dim floats; e.g. a 4×2 image with Dim 3 gives
        /// two rows of 12.
        /// </summary>
        public NativeVectorMap(NativeImage i, int channel=-9999, int weight = 0, int masked = 0, int dim=3)
        {
            m_Scanlines = new float[i.Height][];
            for (int n = 0; n < i.Height; n++)
                m_Scanlines[n] = new float[i.Width * dim];
            this.Channel = channel;
            this.Weight = weight;
            this.Masked = masked;
            Dim = dim;
        }

        /// <summary>
        /// Returns the live row array, so writes through it change the map.
        /// </summary>
        public float[] Scanline(int y)
        {
            return m_Scanlines[y];
        }

       /// <summary>
       /// Returns a fresh copy, so editing it leaves the map unchanged. Components sit at x*Dim
       /// onward; e.g. x 2 with Dim 3 reads floats 6 to 8.
       /// </summary>
       public float[] Pixel(int x, int y)
        {
            float[] s = Scanline(y);
            float[] p = new float[Dim];
            for (int n = 0; n < Dim; n++)
                p[n] = s[x * Dim + n];
            return p;
        }

        /// <summary>
        /// Copies as many floats as the row holds, so _Scanline needs at least Width × Dim entries;
        /// any extra entries are ignored.
        /// </summary>
        public void SetScanline(int y, float[] _Scanline)
        {
            float[] s = Scanline(y);
            for (int n = 0; n < s.Length; n++)
                s[n] = _Scanline[n];
        }

        public void SetPixel(int x, int y, float[] _Pixel)
        {
            float[] s = Scanline(y);
            for (int n = 0; n < Dim; n++)
                s[x * Dim + n] = _Pixel[n];
        }

        public int Weight { get; set; }
        public int Channel { get; set; }
        public int Masked { get; set; }
        public int Dim { get; set; }
    }

    public class NativeScalarMap
    {
        internal float[][] m_Scanlines;

        public NativeScalarMap(NativeImage i, int weight)
        {
            m_Scanlines = new float[i.Height][];
            for (int n = 0; n < i.Height; n++)
                m_Scanlines[n] = new float[i.Width];
            this.Weight = weight;
        }

        public float[] Scanline(int y)
        {
            return m_Scanlines[y];
        }

        public float Value(int x, int y)
        {
            return Scanline(y)[x];
        }

        /// <summary>
        /// _Scanline needs at least Width values; any beyond that are ignored.
        /// </summary>
        public void SetScanline(int y, float[] _Scanline)
        {
            float[] s = Scanline(y);
            for (int n = 0; n < s.Length; n++)
                s[n] = _Scanline[n];
        }

        public void SetValue(int x, int y, Single v)
        {
            Scanline(y)[x] = v;
        }

        public int Weight { get; set; }
    }

    public class ScanlineRange
    {
        public int Start;
        public int End;
        public bool bAlpha;
        public bool bBackground;
    }
}
