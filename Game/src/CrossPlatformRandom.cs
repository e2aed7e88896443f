using System;

namespace Game
{
    /// <summary>
    /// A Random whose numbers depend on the seed alone (SplitMix64), so a seeded level fills and
    /// deals the same pieces on every platform and runtime.
    /// </summary>
    public class CrossPlatformRandom : Random
    {
        private ulong state;

        public CrossPlatformRandom(int seed)
        {
            state = (uint)seed;
        }

        private ulong NextUInt64()
        {
            ulong z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// The top 53 bits as a value in [0, 1).
        /// </summary>
        protected override double Sample()
        {
            return (NextUInt64() >> 11) * (1.0 / (1UL << 53));
        }

        public override double NextDouble()
        {
            return Sample();
        }

        public override int Next()
        {
            return Next(int.MaxValue);
        }

        public override int Next(int maxValue)
        {
            if (maxValue < 0)
            {
                throw new ArgumentOutOfRangeException("maxValue");
            }
            return (int)(Sample() * maxValue);
        }

        public override int Next(int minValue, int maxValue)
        {
            if (minValue > maxValue)
            {
                throw new ArgumentOutOfRangeException("minValue");
            }
            return (int)(minValue + (long)(Sample() * ((long)maxValue - minValue)));
        }
    }
}
