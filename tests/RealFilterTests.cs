/*
 * Checks RealFilter against a direct evaluation of its response, with taps stored as a real centre
 * tap followed by (re, im) pairs, so five entries make three taps. Each test builds a filter and
 * samples its response with Synthesize over a grid of points. It then compares the samples either
 * with Formula or with the samples taken before Offset, Trim or DownSampleBy2 changed the filter.
 */
using System;
using System.Linq;
using Agilent.CommonBaseband.DspLib;
using Xunit;

namespace Agilent.Physics.Dsp.Tests
{
    public class RealFilterTests
    {
        // The centre tap, then the (re, im) pairs of taps 1 and 2.
        private static readonly double[] s_taps = { 1.0, 0.3, -0.2, 0.1, 0.05 };

        // y = Re(h(0)) + 2 * sum(n=1 to size-1) Re(h(n) * w^-n), the formula of Synthesize's doc comment.
        private static double Formula(double[] taps, System.Numerics.Complex w)
        {
            double y = taps[0];
            // Pair n sits at indices 2n-1 and 2n, so the loop stops once 2n reaches the length;
            // with five entries n runs 1 and 2.
            for (int n = 1; 2 * n < taps.Length; n++)
            {
                y += 2 * (new System.Numerics.Complex(taps[2 * n - 1], taps[2 * n]) * System.Numerics.Complex.Pow(w, -n)).Real;
            }
            return y;
        }

        private static double Formula(double[] taps, double f)
        {
            // f is in cycles per sample, so it maps to w = e^(i2πf) on the unit circle.
            return Formula(taps, System.Numerics.Complex.Exp(new System.Numerics.Complex(0, 2 * Math.PI * f)));
        }

        private static double[] Synthesize(RealFilter filter, int length, double start, double step)
        {
            double[] buffer = new double[length];
            filter.Synthesize(buffer, length, start, step);
            return buffer;
        }

        [Fact]
        public void SynthesizeGivesTheResponseOfItsDocComment()
        {
            RealFilter filter = new RealFilter(s_taps);
            Assert.Equal(3, filter.Size);

            // Ten points from -0.3 in steps of 0.07, the last at 0.33.
            double[] y = Synthesize(filter, 10, -0.3, 0.07);
            for (int k = 0; k < 10; k++)
            {
                Assert.Equal(Formula(s_taps, -0.3 + 0.07 * k), y[k], 12);
            }

            // w(k) = start * step^k, here off the unit circle.
            filter.Synthesize(y, 10, new Complex(0.9, 0.2), new Complex(1.01, 0.3));
            for (int k = 0; k < 10; k++)
            {
                System.Numerics.Complex w = new System.Numerics.Complex(0.9, 0.2) * System.Numerics.Complex.Pow(new System.Numerics.Complex(1.01, 0.3), k);
                Assert.Equal(Formula(s_taps, w), y[k], 9);
            }
        }

        [Fact]
        public void OffsetMovesTheResponseByTheOffset()
        {
            double[] before = Synthesize(new RealFilter(s_taps), 20, -0.5, 0.05);
            RealFilter filter = new RealFilter(s_taps);
            filter.Offset(0.1);
            // Starting the grid 0.1 higher means after[k] is taken at f+0.1 where before[k] was
            // taken at f, so equal values show the offset moved the response up by 0.1.
            double[] after = Synthesize(filter, 20, -0.4, 0.05);

            for (int k = 0; k < 20; k++)
            {
                Assert.Equal(before[k], after[k], 12);
            }
        }

        [Fact]
        public void TrimDropsSmallTrailingTapsButNeverTheCentreTap()
        {
            RealFilter filter = new RealFilter(new double[] { 1, 1e-9, 0, 0.5, 0, 1e-6, 0 });
            // Tap 3 (1e-6, 0) is small and trailing so it goes, but tap 1 (1e-9, 0) stays because
            // tap 2 (0, 0.5) follows it.
            filter.Trim();
            Assert.Equal(3, filter.Size);

            // Tap 2's magnitude 0.5 is below 0.6, so it goes, and then tap 1 goes too.
            filter.Trim(0.6);
            Assert.Equal(1, filter.Size);

            filter = new RealFilter(new double[] { 1e-9, 1e-9, 0 });
            filter.Trim();
            // Every tap here is small, yet the centre tap still stays.
            Assert.Equal(1, filter.Size);
        }

        [Fact]
        public void DownSampleBy2KeepsThePassbandOnTheHalvedRate()
        {
            // A Gaussian low-pass filter turning slowly in phase, well inside the half-band passband.
            double[] taps = new double[49];
            taps[0] = 1;
            for (int n = 1; n <= 24; n++)
            {
                // The weight falls to exp(-16) at n = 24, so the last taps add almost nothing.
                double g = Math.Exp(-(n / 6.0) * (n / 6.0));
                taps[2 * n - 1] = g * Math.Cos(0.2 * n);
                taps[2 * n] = g * Math.Sin(0.2 * n);
            }
            RealFilter filter = new RealFilter(taps);
            double[] before = Synthesize(filter, 41, -0.2, 0.01);

            filter.DownSampleBy2();
            // Halving the rate doubles each frequency in cycles per sample, so the grid -0.2 to
            // 0.2 in steps of 0.01 becomes -0.4 to 0.4 in steps of 0.02.
            double[] after = Synthesize(filter, 41, -0.4, 0.02);

            // Within the half-band filter's passband ripple, 1e-4 of the peak.
            Assert.True(filter.Size < 25);
            for (int k = 0; k < 41; k++)
            {
                Assert.Equal(before[k], after[k], 1e-4 * before.Max());
            }
        }
    }
}
