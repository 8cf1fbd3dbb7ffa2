/*
 * Seeded pseudo-random generator. Each random() call advances _currentSeed and scales it to a
 * double, and getDouble and getInteger turn that into ranges, so the same seed always gives the
 * same sequence.
 */
using UnityEngine;
using System;

namespace UnityGameEngine.Utilities
{
    public class Rndm
    {
        protected uint _seed;
        protected uint _currentSeed;

        public Rndm(uint seed = 1)
        {
            _seed = _currentSeed = seed;
        }

        public uint seed
        {
            get
            {
                return _seed;
            }
            set
            {
                // Setting seed restarts the sequence from that value.
                _seed = _currentSeed = value;
            }
        }

        public uint currentSeed
        {
            get
            {
                return _currentSeed;
            }
        }

        public double random()
        {
            // The step is seed * 16807 mod 2147483647, with the multiply done on ulong so it
            // does not wrap. Seed 1 gives 16807, which is about 0.0000078 after division.
            ulong t = (ulong)_currentSeed * 16807;
            // A current seed of 0 stays 0, so every later call returns only the small added
            // offset.
            uint t1 = (uint)(t % 2147483647);

            _currentSeed = t1;

            double t2 = t1 / 2147483647.0;
            // For a non-zero state, t1 runs from 1 to 2147483646, so the result stays above 0 and
            // below 1.
            return t2 + 0.000000000233;
        }

        /// <summary>
        /// With only one argument, the range is [0, min); for example, getDouble(10) returns
        /// random()*10.
        /// </summary>
        public double getDouble(double min, double max = double.NaN)
        {
            if (double.IsNaN(max))
            {
                max = min;
                min = 0;
            }
            return random() * (max - min) + min;
        }

        /// <summary>
        /// With only one argument, the result runs from 0 to min-1; getInteger(6) yields 0 to 5
        /// because random() stays below 1.
        /// </summary>
        public int getInteger(int min, int max = Int32.MaxValue)
        {
            if(max == Int32.MaxValue)
            {
                max = min;
                min = 0;
            }
            double t = getDouble(min, max);
            return (int)Math.Floor(t);
        }
    }
}
