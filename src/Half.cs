using System;

namespace MivoVo
{
    /// <summary>
    /// IEEE 754 binary16 value, as stored in the scanlines of a native image. value holds the raw
    /// bits.
    /// </summary>
    public struct Half
    {
        public UInt16 value;

        public static readonly Half MaxValue = new Half { value = 0x7BFF };

        /// <summary>
        /// Rounds to the nearest half, ties to even; values past MaxValue give infinity and NaN
        /// stays NaN.
        /// </summary>
        public Half(float f)
        {
            uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(f), 0);
            uint sign = (bits >> 16) & 0x8000;
            int exp = (int)((bits >> 23) & 0xFF) - 112; // rebias from 127 to 15
            uint mant = bits & 0x7FFFFF;
            if (exp == 0xFF - 112)
            {
                value = (UInt16)(sign | 0x7C00 | (mant != 0 ? 0x200u : 0));
                return;
            }
            if (exp >= 31)
            {
                value = (UInt16)(sign | 0x7C00);
                return;
            }
            int shift = 13;
            if (exp <= 0)
            {
                if (exp < -10)
                {
                    value = (UInt16)sign;
                    return;
                }
                // subnormal: the implicit leading one becomes part of the mantissa
                mant |= 0x800000;
                shift = 14 - exp;
                exp = 0;
            }
            uint h = ((uint)exp << 10) | (mant >> shift);
            uint rest = mant & ((1u << shift) - 1);
            uint halfway = 1u << (shift - 1);
            // a carry out of the mantissa moves on into the exponent, up to infinity
            if (rest > halfway || (rest == halfway && (h & 1) != 0))
                h++;
            value = (UInt16)(sign | h);
        }

        public static explicit operator Half(float f)
        {
            return new Half(f);
        }

        public static bool IsPositiveInfinity(Half h)
        {
            return h.value == 0x7C00;
        }

        public static bool IsNaN(Half h)
        {
            return (h.value & 0x7C00) == 0x7C00 && (h.value & 0x03FF) != 0;
        }
    }
}
