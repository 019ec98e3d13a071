/*
 * Produces random integers by scaling the RndHandler.Rnd() value and flooring it, with Get, Max
 * and MinMax all routed through DoRnd.
 */
using System;
using UnityEngine;

namespace ExternalTools.Common.Tools
{
    public sealed class Rnd
    {
        private static int DoRnd(int nMax)
        {
            // A zero or negative maximum yields 0, so MinMax returns nMin whenever nMax is not
            // above nMin.
            if (nMax <= 0) return 0;

            int nRndMaxValue = nMax;

            // The +1 makes nMax itself reachable, but it is skipped at int.MaxValue to avoid
            // overflow; e.g. MinMax(3, 7) gives 3 + floor(Rnd() * 5).
            if (nRndMaxValue < int.MaxValue)
                nRndMaxValue += 1;

            return (int)Math.Floor(RndHandler.Rnd() * nRndMaxValue);
        }

        public static int Get()
        {
            return DoRnd(int.MaxValue);
        }

        public static int Max(int nMax)
        {
            return DoRnd(nMax);
        }

        public static int MinMax(int nMin, int nMax)
        {
            return nMin + DoRnd(nMax - nMin);
        }
    }
}
