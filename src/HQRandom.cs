/*
 * Generates pseudo-random numbers from a four-word xorshift state, seeded through System.Random
 * either from a given value or from the tick count.
 */
using System;

namespace MivoVo
{
    //
    // Note - non-deterministic as of Mono/Linux Env - different seed on each run
    //
    public class HQRandom
    {
        private uint x, y, z, w;
        /// <summary>
        /// Shared by all instances and bumped on each unseeded Seed call, so instances made within
        /// one tick still get different seeds.
        /// </summary>
        static uint diff = 0;

        public HQRandom()
        {
            Seed();
        }
        public HQRandom(uint seed)
        {
            Seed(seed);
        }

        public uint RandInt()
        {
            uint t = x ^ (x << 11); x = y; y = z; z = w; return w = w ^ (w >> 19) ^ t ^ (t >> 8);
        }
        public float Rand() { return (float)(RandInt() * 2.328306e-10); }
        public void Seed() { Seed((uint)Environment.TickCount + (diff++)); }
        public void Seed(uint t) { var r = new Random((int)t); x = (uint)r.Next(); y = (uint)r.Next(); z = (uint)r.Next(); w = (uint)r.Next(); }
    }
}
