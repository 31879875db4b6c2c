/*
 * Supplies small float vector structs with componentwise arithmetic and geometry, plus a static
 * Utils class of helpers. These cover parsing vectors from XML text, building orthonormal frames,
 * bitmap encoding, scaling and blending, colour-space conversion, Deflate compression, unit
 * conversion and spherical coordinates. Localization runs as a chain: GetStringFileName probes
 * culture-named files through StringFileExists, LoadLocalizedStrings reads one section of the
 * chosen file into a dictionary, and GetLocalizedString looks keys up, falling back to the key
 * itself. The only shared state is the buffer size used by Compress and Decompress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Globalization;

namespace MivoVo
{
    /// <summary>
    /// Four-float vector, used here for RGBA colours in 0..1 (x=R, y=G, z=B, w=A) by ColorToVec4
    /// and Vec4ToColor.
    /// </summary>
    public struct Vec4
    {
        public float x, y, z, w;
        public Vec4(float _x, float _y, float _z, float _w) { x = _x; y = _y; z = _z; w = _w; }
        /// <summary>
        /// Unclamped linear interpolation: t=0 gives _A and t=1 gives _B. Between 0 and 8, t=0.25
        /// gives 2; a t outside 0..1 extrapolates.
        /// </summary>
        public static Vec4 Lerp(Vec4 _A, Vec4 _B, float t)
        {
            return _A + (_B - _A) * t;
        }
        public static Vec4 operator +(Vec4 _A, Vec4 _B)
        {
            return new Vec4(_A.x + _B.x, _A.y + _B.y, _A.z + _B.z, _A.w + _B.w);
        }
        public static Vec4 operator -(Vec4 _A, Vec4 _B)
        {
            return new Vec4(_A.x - _B.x, _A.y - _B.y, _A.z - _B.z, _A.w - _B.w);
        }
        public static Vec4 operator *(Vec4 _V, float f)
        {
            return new Vec4(_V.x * f, _V.y * f, _V.z * f, _V.w * f);
        }
    }
    /// <summary>
    /// As a struct it is copied on assignment and when passed. Mutating members such as NormalizeL
    /// or the indexer setter therefore change only the copy they are called on.
    /// </summary>
    public struct Vec3
    {
        public float x, y, z;

        public Vec3(Vec3 _V) { x = _V.x; y = _V.y; z = _V.z; }
        /// <summary>
        /// Reads the first three elements; a shorter array throws IndexOutOfRangeException.
        /// </summary>
        public Vec3(float[] _V) { x = _V[0]; y = _V[1]; z = _V[2]; }
        public Vec3(float _x, float _y, float _z) { x = _x; y = _y; z = _z; }
        public Vec3(double _x, double _y, double _z) { x = (float)_x; y = (float)_y; z = (float)_z; }
        public Vec3(float f) { x = f; y = f; z = f; }
        public float[] ToFloatArray() { return new float[] { x, y, z }; }

        /// <summary>
        /// Index 1 maps to y and 2 maps to z. Every other index, including 0, negative numbers and
        /// 3 or above, maps to x instead of throwing.
        /// </summary>
        public float this[int index]
        {
            get
            {
                if (index == 1)
                    return y;
                else if (index == 2)
                    return z;
                else
                    return x;
            }
            set
            {
                if (index == 1)
                    y = value;
                else if (index == 2)
                    z = value;
                else
                    x = value;
            }
        }
        public static Vec3 operator -(Vec3 _A)
        {
            return new Vec3(-_A.x, -_A.y, -_A.z);
        }
        /// <summary>
        /// Componentwise product, not a dot or cross product: (1,2,3)*(2,2,2) = (2,4,6).
        /// </summary>
        public static Vec3 operator *(Vec3 _A, Vec3 _B)
        {
            return new Vec3(_A.x * _B.x, _A.y * _B.y, _A.z * _B.z);
        }
        public static Vec3 operator *(Vec3 _V, float f)
        {
            return new Vec3(_V.x * f, _V.y * f, _V.z * f);
        }
        public static Vec3 operator /(Vec3 _V, float f)
        {
            return new Vec3(_V.x / f, _V.y / f, _V.z / f);
        }
        public static Vec3 operator +(Vec3 _A, Vec3 _B)
        {
            return new Vec3(_A.x + _B.x, _A.y + _B.y, _A.z + _B.z);
        }
        public static Vec3 operator -(Vec3 _A, Vec3 _B)
        {
            return new Vec3(_A.x - _B.x, _A.y - _B.y, _A.z - _B.z);
        }
        public bool Equals(Vec3 _A)
        {
            // Exact float equality per component, so values that differ only by rounding compare
            // unequal.
            return x == _A.x && y == _A.y && z == _A.z;
        }
        public override bool Equals(object obj)
        {
            // A null or different type gives false; otherwise ValueType's default field comparison
            // decides.
            if (obj == null || this.GetType() != obj.GetType())
                return false;
            else
                return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            // XOR of the component hashes, so permuted vectors such as (1,2,3) and (3,2,1) share a
            // hash.
            return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode();
        }
        public static bool operator ==(Vec3 a, Vec3 b)
        {
            if (Object.ReferenceEquals(a, b))
            {
                return true;
            }
            if ((object)a == null || (object)b == null)
            {
                return false;
            }
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }
        public static bool operator !=(Vec3 a, Vec3 b)
        {
            return !(a == b);
        }
        /// <summary>
        /// Componentwise minimum: Min((1,5,2),(3,0,2)) = (1,0,2).
        /// </summary>
        public static Vec3 Min(Vec3 _A, Vec3 _B)
        {
            return new Vec3(_A[0] < _B[0] ? _A[0] : _B[0], _A[1] < _B[1] ? _A[1] : _B[1], _A[2] < _B[2] ? _A[2] : _B[2]);
        }
        public static float MaxComponent(Vec3 _A)
        {
            return _A[MaxIndex(_A)];
        }
        /// <summary>
        /// Ties go to the later index because each comparison is strict: (1,1,0) returns 1 and
        /// (2,2,2) returns 2.
        /// </summary>
        public static int MaxIndex(Vec3 _A)
        {
            if (_A[0] > _A[1])
                return _A[0] > _A[2] ? 0 : 2;
            else
                return _A[1] > _A[2] ? 1 : 2;
        }
        /// <summary>
        /// Returns the signed component with the largest magnitude, not its absolute value:
        /// (-3,1,2) gives -3.
        /// </summary>
        public static float MaxComponentAbs(Vec3 _A)
        {
            return _A[MaxIndexAbs(_A)];
        }
        public static int MaxIndexAbs(Vec3 _A)
        {
            if (Math.Abs(_A[0]) > Math.Abs(_A[1]))
                return Math.Abs(_A[0]) > Math.Abs(_A[2]) ? 0 : 2;
            else
                return Math.Abs(_A[1]) > Math.Abs(_A[2]) ? 1 : 2;
        }
        public static Vec3 Max(Vec3 _A, Vec3 _B)
        {
            return new Vec3(_A[0] > _B[0] ? _A[0] : _B[0], _A[1] > _B[1] ? _A[1] : _B[1], _A[2] > _B[2] ? _A[2] : _B[2]);
        }
        public float Length()
        {
            return (float)Math.Sqrt(x * x + y * y + z * z);
        }
        /// <summary>
        /// Returns a new unit vector and leaves this one unchanged. A zero-length vector yields
        /// (0,0,0) rather than the NaN that dividing by zero would give.
        /// </summary>
        public Vec3 Normalize()
        {
            float fLength = Length();
            return fLength == 0.0f ? new Vec3(0.0f) : new Vec3(this / fLength);
        }
        /// <summary>
        /// Normalizes in place and returns the length measured before scaling. Lengths at or below
        /// 1e-7 leave the vector untouched, so a caller can test the returned length to detect a
        /// degenerate input.
        /// </summary>
        public float NormalizeL()
        {
            // From PBRT
            float fLength = Length();
            if (Math.Abs(fLength) > 1.0e-7f)
            {
                float fScale = 1.0f / fLength;
                x *= fScale;
                y *= fScale;
                z *= fScale;
            }
            return fLength;
        }
        public static float Dot(Vec3 _A, Vec3 _B)
        {
            return _A[0] * _B[0] + _A[1] * _B[1] + _A[2] * _B[2];
        }
        /// <summary>
        /// Right-handed cross product: Cross((1,0,0),(0,1,0)) = (0,0,1).
        /// </summary>
        public static Vec3 Cross(Vec3 _A, Vec3 _B)
        {
            return new Vec3(_A.y * _B.z - _A.z * _B.y, _A.z * _B.x - _A.x * _B.z, _A.x * _B.y - _A.y * _B.x);
        }
        /// <summary>
        /// Multiplies by the upper 3x3 of the matrix and adds its fourth column (m_03, m_13, m_23).
        /// The bottom row is never read, so there is no perspective divide.
        /// </summary>
        public static Vec3 TransformPoint(Matrix m, Vec3 _V)
        {
            return new Vec3(_V[0] * m.m_00 + _V[1] * m.m_01 + _V[2] * m.m_02 + m.m_03,
                            _V[0] * m.m_10 + _V[1] * m.m_11 + _V[2] * m.m_12 + m.m_13,
                            _V[0] * m.m_20 + _V[1] * m.m_21 + _V[2] * m.m_22 + m.m_23);
        }
        /// <summary>
        /// Same as TransformPoint but without the fourth column, so directions are not offset by
        /// it.
        /// </summary>
        public static Vec3 TransformVec(Matrix m, Vec3 _V)
        {
            return new Vec3(_V[0] * m.m_00 + _V[1] * m.m_01 + _V[2] * m.m_02,
                            _V[0] * m.m_10 + _V[1] * m.m_11 + _V[2] * m.m_12,
                            _V[0] * m.m_20 + _V[1] * m.m_21 + _V[2] * m.m_22);
        }
        /// <summary>
        /// A negative component gives NaN, as Math.Sqrt does for negatives.
        /// </summary>
        public Vec3 Sqrt()
        {
            return new Vec3((float)Math.Sqrt(x), (float)Math.Sqrt(y), (float)Math.Sqrt(z));
        }
        public static Vec3 Lerp(Vec3 _A, Vec3 _B, float t)
        {
            return _A + (_B - _A) * t;
        }
    }

    public struct Vec2
    {
        public float x, y;
        public Vec2(float _x, float _y) { x = _x; y = _y; }
        /// <summary>
        /// As in Vec3, index 1 is y and every other index is x.
        /// </summary>
        public float this[int index]
        {
            get
            {
                if (index == 1)
                    return y;
                else
                    return x;
            }
            set
            {
                if (index == 1)
                    y = value;
                else
                    x = value;
            }
        }
        /// <summary>
        /// Componentwise division; a zero component in _W gives infinity or NaN under IEEE float
        /// rules.
        /// </summary>
        public static Vec2 operator /(Vec2 _V, Vec2 _W)
        {
            return new Vec2(_V.x / _W.x, _V.y / _W.y);
        }
        public static Vec2 Min(Vec2 _A, Vec2 _B)
        {
            return new Vec2(_A[0] < _B[0] ? _A[0] : _B[0], _A[1] < _B[1] ? _A[1] : _B[1]);
        }
        public static Vec2 Max(Vec2 _A, Vec2 _B)
        {
            return new Vec2(_A[0] > _B[0] ? _A[0] : _B[0], _A[1] > _B[1] ? _A[1] : _B[1]);
        }
    }

    public struct IVec3
    {
        public int i0, i1, i2;
        public IVec3(int _i0, int _i1, int _i2) { i0 = _i0; i1 = _i1; i2 = _i2; }
        /// <summary>
        /// Indexes 1 and 2 select i1 and i2; any other index selects i0.
        /// </summary>
        public int this[int index]
        {
            get
            {
                if (index == 1)
                    return i1;
                else if (index == 2)
                    return i2;
                else
                    return i0;
            }
            set
            {
                if (index == 1)
                    i1 = value;
                else if (index == 2)
                    i2 = value;
                else
                    i0 = value;
            }
        }

    }

    public static class Utils
    {
        /// <summary>
        /// Parses whitespace-separated numbers with XmlConvert, which reads the XML number format
        /// whatever the current culture. Missing trailing values repeat the last one read: "2"
        /// gives (2,2,2) and "1 2" gives (1,2,2). Values after the third are ignored.
        /// </summary>
        public static Vec3 ReadVec3(string innerText)
        {
            Vec3 ret;
            ret.x = 0.0f;
            ret.y = 0.0f;
            ret.z = 0.0f;

            string[] substrings = innerText.Split();
            if (substrings.Length != 0)
            {
                ret.x = XmlConvert.ToSingle(substrings[0]);
                ret.y = XmlConvert.ToSingle(substrings[Math.Min(1, substrings.Length - 1)]);
                ret.z = XmlConvert.ToSingle(substrings[Math.Min(2, substrings.Length - 1)]);
            }

            return ret;
        }

        /// <summary>
        /// Same scheme for two values: "5" gives (5,5).
        /// </summary>
        public static Vec2 ReadVec2(string innerText)
        {
            Vec2 ret;
            ret.x = 0.0f;
            ret.y = 0.0f;

            string[] substrings = innerText.Split();
            if (substrings.Length != 0)
            {
                ret.x = XmlConvert.ToSingle(substrings[0]);
                ret.y = XmlConvert.ToSingle(substrings[Math.Min(1, substrings.Length - 1)]);
            }

            return ret;
        }

        /// <summary>
        /// Builds two axes perpendicular to _Z. When _Z lies near the z axis (x and y both under
        /// s), X comes from (z,0,-x); otherwise it comes from (-y,x,0). Either choice avoids a
        /// near-zero vector before Normalize. Y = Z x X, which is unit length only if _Z is. For
        /// example, _Z=(0,0,1) gives X=(1,0,0) and Y=(0,1,0).
        /// </summary>
        public static void ArbAxes(Vec3 _Z, ref Vec3 _X, ref Vec3 _Y, float s = 0.0001f)
        {
            // From PBRT v3
            if (Math.Abs(_Z[0]) < s && Math.Abs(_Z[1]) < s)
            {
                // z is V1, map around it
                _X[0] = _Z[2];
                _X[1] = 0f;
                _X[2] = -_Z[0];
            }
            else
            {
                _X[0] = -_Z[1];
                _X[1] = _Z[0];
                _X[2] = 0f;
            }
            _X = _X.Normalize();
            _Y = Vec3.Cross(_Z, _X);
        }

        public static float AngleBetweenTwoVectors(Vec3 _N, Vec3 _A, Vec3 _B)
        {
            // Compute angle b/w two vectors, using N to disambiguate
            Vec3 _C = Vec3.Cross(_A, _B);
            // Atan2 of |A x B| and A·B gives the unsigned angle in 0..π. The sign then follows
            // whether the cross product points along _N. With A=(1,0,0) and B=(0,1,0), N=(0,0,1)
            // gives +π/2 and N=(0,0,-1) gives -π/2.
            float fA = (float)Math.Atan2(_C.Length(), Vec3.Dot(_A, _B));
            return Vec3.Dot(_N, _C) >= 0.0f ? fA : -fA;
        }

        // Image conversions
        public static string BitmapOut(Bitmap b, ImageFormat f)
        {
            // Encodes the bitmap in format f into memory and returns the bytes as Base64 text,
            // which BitmapIn turns back into a Bitmap.
            MemoryStream ms = new MemoryStream();
            b.Save(ms, f);
            ms.Position = 0;
            byte[] imageBytes = ms.ToArray();
            ms.Close();

            return Convert.ToBase64String(imageBytes);
        }
        public static Bitmap BitmapIn(string base64String)
        {
            // Malformed Base64 throws FormatException here. A GDI+ Bitmap needs its source stream
            // open for its whole lifetime, so ms is not disposed.
            byte[] imageBytes = Convert.FromBase64String(base64String);
            MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
            ms.Write(imageBytes, 0, imageBytes.Length);

            return new Bitmap(ms, false);
        }
        /// <summary>
        /// Fits the texture's image inside a 24x24 transparent ARGB icon, keeping the aspect ratio
        /// and centring it on the short axis. A 100x50 image gives tf=2, so h=12, y=6 and full
        /// width. A 50x100 image gives tf=0.5, so w=12 and x=6. Returns null when the map produces
        /// no image.
        /// </summary>
        public static Bitmap ImageToIcon(TextureMap tm)
        {
            Image im = tm.Map.ToBitmap();
            if (im == null)
                return null;

            Bitmap ic = new Bitmap(24, 24, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            float tf = (float)im.Width / (float)im.Height;
            int w, h, x, y;
            if (tf <= 1.0f)
            {
                w = (int)(tf * ic.Width);
                x = (24 - w) / 2;
                h = ic.Height;
                y = 0;
            }
            else
            {
                h = (int)(((float)ic.Height) / tf);
                y = (24 - h) / 2;
                w = ic.Width;
                x = 0;
            }
            Graphics g = Graphics.FromImage(ic);
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(im, x, y, w, h);
            g.Dispose();

            return ic;
        }

        /// <summary>
        /// Scales b toward a w-by-w box. For w under 128 the scale is w/128; otherwise the source
        /// size is kept. Each side is then capped at w on its own, so the aspect ratio holds only
        /// when neither cap applies. With w=64, a 100x50 image becomes 50x25 and a 256x128 image
        /// becomes 64x64. On an exception, whatever bitmap smallImage last held is returned.
        /// </summary>
        public static Bitmap ResizeImage(Bitmap b, int w = 64)
        {
            Bitmap smallImage = new Bitmap(w, w);
            try
            {
                float scaleFactor = w < 128 ? (float)w / 128f : 1.0f;
                // The w-by-w placeholder is disposed once the correctly sized bitmap exists.
                Bitmap blank = smallImage;
                smallImage = new Bitmap(Math.Min(w, (int)((float)b.Width * scaleFactor)), Math.Min((int)((float)b.Height * scaleFactor), w));
                blank.Dispose();

                using (Graphics g = Graphics.FromImage(smallImage))
                {
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.DrawImage(b, 0, 0, smallImage.Width, smallImage.Height);
                }

                return smallImage;
            }
            catch
            {
                // no-op
                return smallImage;
            }
        }
        public static Vec4 ColorToVec4(Color c)
        {
            // Maps each 0..255 channel to 0..1: 255 gives 1.0 and 51 gives 0.2.
            return new Vec4((float)c.R / 255.0f, (float)c.G / 255.0f, (float)c.B / 255.0f, (float)c.A / 255.0f);
        }
        public static Color Vec4ToColor(Vec4 _C)
        {
            // Casting truncates, so 0.5 becomes 127. A component outside 0..1 gives a channel that
            // Color.FromArgb rejects with ArgumentException.
            return Color.FromArgb((int)(_C.w * 255f), (int)(_C.x * 255f), (int)(_C.y * 255f), (int)(_C.z * 255f));
        }
        /// <summary>
        /// Blends two bitmaps pixel by pixel over the size of a, with the same unclamped t as
        /// Vec4.Lerp; b must be at least as large. Any exception ends the loop and returns the
        /// partly blended copy, or null if copying a failed.
        /// </summary>
        public static Bitmap Lerp(Bitmap a, Bitmap b, float t)
        {
            Bitmap mix = null;

            try
            {
                mix = new Bitmap(a);
                for (int j = 0; j < a.Height; j++)
                {
                    for (int i = 0; i < a.Width; i++)
                    {
                        Vec4 _A = Utils.ColorToVec4(a.GetPixel(i, j));
                        Vec4 _B = Utils.ColorToVec4(b.GetPixel(i, j));
                        Vec4 _C = Vec4.Lerp(_A, _B, t);
                        mix.SetPixel(i, j, Utils.Vec4ToColor(_C));
                    }
                }
            }
            catch
            {

            }
            return mix;
        }
        /// <summary>
        /// Takes hue in degrees and saturation and value in 0..1. Zero saturation yields grey at V.
        /// Otherwise the hue picks a 60-degree sector i and a fraction within it, and p, q and t
        /// are the channel levels for that sector. HSV (90,1,1) gives i=1, fraction 0.5, p=0, q=0.5
        /// and t=0.5, so case 1 returns RGB (0.5,1,0).
        /// </summary>
        public static void HSVtoRGB(Vec3 HSV, out Vec3 RGB)
        {
            // From shaders.h on page 891 of RTR_2ED_CodeUpdate.zip
            if (HSV.y == 0.0f)
            {
                RGB.x = HSV.z;
                RGB.y = HSV.z;
                RGB.z = HSV.z;
            }
            else
            {
                float hue = HSV.x / 60.0f;
                int i = (int)Math.Floor(hue);
                hue -= i;

                float p = HSV.z * (1.0f - HSV.y);
                float q = HSV.z * (1.0f - (HSV.y * hue));
                float t = HSV.z * (1.0f - (HSV.y * (1.0f - hue)));

                // A negative hue gives a negative i, and C# % keeps the sign, so such hues land in
                // the default case.
                switch (i % 6)
                {
                    case 0:
                        RGB.x = HSV.z;
                        RGB.y = t;
                        RGB.z = p;
                        break;
                    case 1:
                        RGB.x = q;
                        RGB.y = HSV.z;
                        RGB.z = p;
                        break;
                    case 2:
                        RGB.x = p;
                        RGB.y = HSV.z;
                        RGB.z = t;
                        break;
                    case 3:
                        RGB.x = p;
                        RGB.y = q;
                        RGB.z = HSV.z;
                        break;
                    case 4:
                        RGB.x = t;
                        RGB.y = p;
                        RGB.z = HSV.z;
                        break;
                    // Sector 5 lands here; H=360 wraps to sector 0.
                    default:
                        RGB.x = HSV.z;
                        RGB.y = p;
                        RGB.z = q;
                        break;
                }
            }
        }

        /// <summary>
        /// Inverse of HSVtoRGB: V = max, S = (max-min)/max, and hue in degrees. Greys have no hue,
        /// so they take hueOverride, which lets a caller supply the hue to keep. For RGB (1,0.5,0):
        /// max 1, min 0, delta 1, S=1, and red is the max, so H = 0.5*60 = 30.
        /// </summary>
        public static void RGBtoHSV(Vec3 RGB, out Vec3 HSV, float hueOverride = 0.0f)
        {
            // From shaders.h on page 893 of RTR_2ED_CodeUpdate.zip
            if (RGB[0] == RGB[1] && RGB[1] == RGB[2])
            {
                HSV.x = hueOverride;
                HSV.y = 0.0f;
                HSV.z = RGB[0];
            }
            else
            {
                float minVal;
                float maxVal = Math.Max(RGB.x, Math.Max(RGB.y, RGB.z));
                minVal = Math.Min(RGB.x, Math.Min(RGB.y, RGB.z));

                HSV.x = 0.0f;
                HSV.z = maxVal;

                float delta = maxVal - minVal;
                if (maxVal != 0.0)
                    HSV.y = delta / maxVal;
                else
                    HSV.y = 0.0f;

                if (HSV.y != 0.0f)
                {
                    if (RGB.x == maxVal)
                        HSV.x = (RGB.y - RGB.z) / delta;
                    else if (RGB.y == maxVal)
                        HSV.x = 2.0f + (RGB.z - RGB.x) / delta;
                    else
                        HSV.x = 4.0f + (RGB.x - RGB.y) / delta;

                    HSV.x *= 60.0f;

                    // Hues on the magenta side come out negative: RGB (1,0,0.5) gives -0.5*60 =
                    // -30, which wraps to 330.
                    if (HSV.x < 0.0f)
                        HSV.x += 360.0f;
                }
            }

            // Protect against hue == 360.0f
            HSV.x = Math.Max(0.0f, Math.Min(359.9999f, HSV.x));
        }

        /// <summary>
        /// Weighted sum of linear RGB giving luminance. The weights add up to 1, so (1,1,1) maps to
        /// 1 and pure green maps to 0.71516.
        /// </summary>
        public static float RGBtoY(Vec3 _RGB)
        {
            // From shaders.h on page 893 of RTR_2ED_CodeUpdate.zip
            return 0.212671f * _RGB[0] + 0.71516f * _RGB[1] + 0.072169f * _RGB[2];
        }

        public static Vec3 ColToVec3(byte r, byte g, byte b)
        {
            // Byte channels become 0..1, computed in double before narrowing to float.
            return new Vec3((double)r / 255.0, (double)g / 255.0, (double)b / 255.0);
        }

        public static float AlphaToFloat(byte a)
        {
            return (float)a / 255.0f;
        }

        /// <summary>
        /// A 1 MiB buffer placed in front of the Deflate stream by Compress and Decompress.
        /// </summary>
        private static int BUFFER_SIZE = 1048576;

        /// <summary>
        /// Produces raw Deflate data with no gzip or zlib header, so Decompress or another
        /// raw-Deflate reader must read it back. Null input throws ArgumentNullException.
        /// </summary>
        public static byte[] Compress(byte[] inputData)
        {
            if (inputData == null)
                throw new System.ArgumentNullException("inputData must be non-null");

            using (var compressIntoMs = new MemoryStream())
            {
                using (var gzs = new BufferedStream(new System.IO.Compression.DeflateStream(compressIntoMs,
                 System.IO.Compression.CompressionMode.Compress), BUFFER_SIZE))
                {
                    gzs.Write(inputData, 0, inputData.Length);
                }

                // ToArray runs only after the inner using has disposed the buffered and Deflate
                // streams, because that disposal writes the final compressed block.
                // MemoryStream.ToArray still works after that disposal has closed the stream.
                return compressIntoMs.ToArray();
            }
        }

        public static byte[] Decompress(byte[] inputData)
        {
            if (inputData == null)
                throw new System.ArgumentNullException("inputData must be non-null");

            using (var compressedMs = new MemoryStream(inputData))
            {
                using (var decompressedMs = new MemoryStream())
                {
                    using (var gzs = new BufferedStream(new System.IO.Compression.DeflateStream(compressedMs,
                        System.IO.Compression.CompressionMode.Decompress), BUFFER_SIZE))
                    {
                        // Copies until the Deflate stream ends; corrupt input throws
                        // InvalidDataException.
                        gzs.CopyTo(decompressedMs);
                    }

                    return decompressedMs.ToArray();
                }
            }
        }

        /// <summary>
        /// Linear search of the installed GDI+ encoders by exact, case-sensitive MIME string such
        /// as "image/jpeg". Returns null when none matches.
        /// </summary>
        public static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// Converts a length from the named display unit to meters, using DisplayUnitType names: 10
        /// Inches gives 0.254. Meters, and any unrecognised string including null, return val
        /// unchanged.
        /// </summary>
        public static float DisplayUnitsToModelUnits(string units, float val)
        {
            if (units == "Millimeters")
                return val * 0.001f;
            else if (units == "Inches")
                return val * 0.0254f;
            else if (units == "Feet")
                return val * 0.3048f;
            else if (units == "Meters")
                return val;
            return val;
        }

        /// <summary>
        /// Inverse of DisplayUnitsToModelUnits: 0.3048 in Feet gives 1 and 0.5 in Millimeters gives
        /// 500. Unrecognised names return val unchanged.
        /// </summary>
        public static float ModelUnitsToDisplayUnits(string units, float val)
        {
            if (units == "Millimeters")
                return val * 1000f;
            else if (units == "Inches")
                return val / 0.0254f;
            else if (units == "Feet")
                return val / 0.3048f;
            else if (units == "Meters")
                return val;
            return val;
        }

        /// <summary>
        /// Extension method that appends the items in order and returns the list's last node. That
        /// node is null when both the list and items are empty.
        /// </summary>
        public static LinkedListNode<T> AppendList<T>(this LinkedList<T> source, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                source.AddLast(item);
            }

            return source.Last;
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Math.PI narrowed to float, so Degrees and Radians work in float precision and a round
        /// trip can differ in the last bits.
        /// </summary>
        public static float PI { get { return (float)Math.PI; } }

        public static float Degrees(float radians)
        {
            return radians * 180f / PI;
        }

        public static float Radians(float degrees)
        {
            return degrees * PI / 180f;
        }

        /// <summary>
        /// theta is measured from +z, and phi runs around z from +x toward +y; the result has unit
        /// length. theta=π/2 with phi=0 gives about (1,0,0).
        /// </summary>
        public static Vec3 SphericalToCartesian(float theta, float phi)
        {
            double r = Math.Sin(theta);
            return new Vec3(r * Math.Cos(phi), r * Math.Sin(phi), Math.Cos(theta));
        }

        /// <summary>
        /// Inverse of SphericalToCartesian for unit vectors, with theta in 0..π and phi in -π..π. A
        /// z outside -1..1, as from an unnormalized vector, makes Acos return NaN.
        /// </summary>
        public static void CartesianToSpherical(Vec3 _P, out float theta, out float phi)
        {
            theta = (float)Math.Acos(_P.z);
            phi = (float)Math.Atan2(_P.y, _P.x);
        }

        /// <summary>
        /// Maps two numbers in 0..1 to a point in the unit disk. Taking the square root of u for
        /// the radius spreads points evenly by area instead of clustering them at the centre.
        /// u=0.25 and v=0.25 give radius 0.5 at angle π/2, i.e. (0,0.5).
        /// </summary>
        public static Vec2 RandomPointInDisk(float u, float v)
        {
            double su = Math.Sqrt(u);
            double t = 2.0 * Math.PI * v;
            return new Vec2((float)(su * Math.Cos(t)), (float)(su * Math.Sin(t)));
        }

        /// <summary>
        /// First loads the XML from its UTF-8 bytes through a stream. If that throws for any
        /// reason, it parses the string with LoadXml, whose own exceptions reach the caller.
        /// </summary>
        public static void LoadStringIntoXmlDocument(XmlDocument xmlDocument, string xmlString)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(xmlString)))
                {
                    ms.Flush();
                    ms.Position = 0;
                    xmlDocument.Load(ms);
                }
            }
            catch
            {
                xmlDocument.LoadXml(xmlString);
            }
        }

        /// <summary>
        /// Searches the Languages folder beside the executing assembly for a strings file named
        /// from n. Because n goes into a Directory.GetFiles search pattern, any wildcards in it
        /// match. Returns the first match; any exception, such as a missing folder, yields false
        /// with fullPath null.
        /// </summary>
        public static bool StringFileExists(string n, out string fullPath)
        {
            fullPath = null;
            string fileName = "ArStudioStrings." + n + ".xml";
            try
            {
                string[] files = System.IO.Directory.GetFiles(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Languages"), fileName);
                if (files != null && files.Length > 0)
                {
                    fullPath = files[0];
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Tries the most specific name first: the full UI culture (e.g. fr-CA), then the
        /// two-letter language (fr), then that language plus wildcards, then en-US. Returns null
        /// when none is found.
        /// </summary>
        public static string GetStringFileName()
        {
            try
            {
                string fullPath;
                if (StringFileExists(CultureInfo.CurrentUICulture.Name, out fullPath))
                    return fullPath;

                if (StringFileExists(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, out fullPath))
                    return fullPath;

                // Each ? is a search-pattern wildcard, so this can find another regional file of
                // the same language, such as fr-FR when fr-CA is absent.
                if (StringFileExists(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + "???", out fullPath))
                    return fullPath;

                if (StringFileExists("en-US", out fullPath))
                    return fullPath;

            }
            catch
            {

            }

            return null;
        }
        
        /// <summary>
        /// Returns key-to-text pairs from the named child of the strings file's root element. It
        /// returns null when no file is found or loading fails, and an empty dictionary when the
        /// section is absent.
        /// </summary>
        public static Dictionary<string, string> LoadLocalizedStrings(string section)
        {
            try
            {
                string fileName = GetStringFileName();
                if (fileName == null)
                    return null;

                Dictionary<string, string> LocalizedStrings = new Dictionary<string, string>();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(fileName);
                XmlNode node = xmlDocument.DocumentElement.SelectSingleNode(section);
                if (node != null)
                {
                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        XmlNode child = node.ChildNodes[i];
                        try
                        {
                            if (child.Attributes != null)
                            {
                                // A child without a key attribute leaves key null; the resulting
                                // exception is caught below, so that child is skipped. The first
                                // entry for a key wins.
                                XmlAttribute key = child.Attributes["key"];
                                if (!LocalizedStrings.ContainsKey(key.Value))
                                {
                                    // Text preference: a non-empty localized attribute, then a
                                    // non-empty english attribute, then the key itself, so every
                                    // accepted key gets some text.
                                    XmlAttribute localized = child.Attributes["localized"];
                                    if (localized != null && localized.Value != "")
                                    {
                                        LocalizedStrings.Add(key.Value, localized.Value);
                                    }
                                    else
                                    {
                                        localized = child.Attributes["english"];
                                        if (localized != null && localized.Value != "")
                                        {
                                            LocalizedStrings.Add(key.Value, localized.Value);
                                        }
                                        else
                                        {
                                            LocalizedStrings.Add(key.Value, key.Value);
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                return LocalizedStrings;
            }
            catch
            {

            }
            return null;
        }
        /// <summary>
        /// Falls back to the key itself when the dictionary is null, lacks the key or maps it to an
        /// empty string.
        /// </summary>
        public static string GetLocalizedString(string key, Dictionary<string, string> LocalizedStrings)
        {
            string value;
            if (LocalizedStrings != null && LocalizedStrings.TryGetValue(key, out value) && value != "")
                return value;
            return key;
        }

        /// <summary>
        /// True only while the current local time is not later than a fixed cutoff written into the
        /// code; afterwards it returns false.
        /// </summary>
        public static bool Init()
        {
            return DateTime.Now <= new DateTime(2022, 6, 1);
        }
    }
}
