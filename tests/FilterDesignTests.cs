/*
 * Checks FilterDesign's fits against 64 frequencies from 0 to Fs/2. Each test builds magnitudes or
 * phases from a known series or tap set, runs the fit, and compares the taps it gives, or their
 * response, with the source. Response reads the taps as centred, with tap order+n carrying
 * e^(-j*w*n), and AssertResponse compares that at every frequency to nine decimal places. The last
 * test checks DownSampleBy2 against the pulse it was given, decimated and cut off at a quarter of
 * the length on each side.
 */
using System;
using System.Linq;
using Agilent.Common.MemoryManager;
using Agilent.CommonBaseband.DspLib;
using Xunit;

namespace Agilent.Physics.Dsp.Tests
{
    public class FilterDesignTests
    {
        private const double Fs = 1000;

        // 64 points from 0 to Fs/2.
        private static readonly double[] s_frequencies = Enumerable.Range(0, 64).Select(i => i * Fs / 2 / 63).ToArray();

        private static double Omega(double f)
        {
            // Maps hertz to radians per sample, so Fs/2 becomes pi.
            return 2 * Math.PI * f / Fs;
        }

        private static ArraySegmentEx<double> Segment(double[] data)
        {
            // A null passes through unchanged, so the fits can be tried without weights.
            return data == null ? null : new ArraySegmentEx<double>(data);
        }

        // H(w) = sum of taps[order + n] * e^(-j*w*n).
        private static System.Numerics.Complex Response(Complex[] taps, double w)
        {
            // A tap array of length 2*order+1 gives back order through integer division, for
            // example 7/2 = 3.
            int order = taps.Length / 2;
            System.Numerics.Complex sum = 0;
            for (int n = -order; n <= order; n++)
            {
                sum += new System.Numerics.Complex(taps[order + n].re, taps[order + n].im) * System.Numerics.Complex.Exp(new System.Numerics.Complex(0, -w * n));
            }
            return sum;
        }

        private static void AssertResponse(Complex[] taps, Func<double, System.Numerics.Complex> expected)
        {
            foreach (double f in s_frequencies)
            {
                System.Numerics.Complex actual = Response(taps, Omega(f));
                Assert.Equal(expected(Omega(f)).Real, actual.Real, 9);
                Assert.Equal(expected(Omega(f)).Imaginary, actual.Imaginary, 9);
            }
        }

        [Fact]
        public void MagnitudeFitGivesBackTheSeriesByBothPathsWithAndWithoutWeights()
        {
            double[] cos = { 1, 0.5, 0.2, 0.1 };
            double[] sin = { 0, 0.05, 0.02, 0.01 };
            // Taps of c/2 + j*s/2 at +n and c/2 - j*s/2 at -n add up to c*cos(wn) + s*sin(wn)
            // under Response's convention, which is why the expected taps below are halves.
            double[] magnitudes = s_frequencies.Select(f => Enumerable.Range(0, 4).Sum(n => cos[n] * Math.Cos(n * Omega(f)) + sin[n] * Math.Sin(n * Omega(f)))).ToArray();
            // The weights repeat 1, 2, 3. The series is exact, so the weights are not expected to
            // change the taps.
            double[] weights = s_frequencies.Select((f, i) => 1.0 + i % 3).ToArray();

            foreach (bool squareUp in new[] { false, true })
            {
                foreach (double[] w in new[] { null, weights })
                {
                    Complex[] taps = FilterDesign.MagnitudeFilterFit(Segment(s_frequencies), Segment(magnitudes), Segment(w), Fs, 3, squareUp);

                    Assert.Equal(7, taps.Length);
                    Assert.Equal(1, taps[3].re, 9);
                    Assert.Equal(0, taps[3].im, 9);
                    for (int i = 1; i <= 3; i++)
                    {
                        Assert.Equal(cos[i] / 2, taps[3 + i].re, 9);
                        Assert.Equal(sin[i] / 2, taps[3 + i].im, 9);
                        Assert.Equal(cos[i] / 2, taps[3 - i].re, 9);
                        Assert.Equal(-sin[i] / 2, taps[3 - i].im, 9);
                    }
                }
            }

            // 63 magnitudes against 64 frequencies throws, and so do 63 weights in the next line.
            Assert.Throws<ArgumentException>(() => FilterDesign.MagnitudeFilterFit(Segment(s_frequencies), Segment(new double[63]), Fs, 3, false));
            Assert.Throws<ArgumentException>(() => FilterDesign.MagnitudeFilterFit(Segment(s_frequencies), Segment(magnitudes), Segment(new double[63]), Fs, 3, false));
        }

        [Fact]
        public void MagnitudePhaseFitMatchesTheComplexResponse()
        {
            // The response of known taps for n = -2..2, handed in as magnitude and phase in radians.
            System.Numerics.Complex[] known = { new(0.1, -0.2), new(0.3, 0.1), new(1, 0.5), new(-0.2, 0.4), new(0.05, 0) };
            // The response of the known taps is written with the same e^(-j*w*n) convention as
            // Response, so AssertResponse can compare the two directly.
            Func<double, System.Numerics.Complex> h = w => Enumerable.Range(-2, 5).Aggregate(System.Numerics.Complex.Zero, (s, n) => s + known[n + 2] * System.Numerics.Complex.Exp(new System.Numerics.Complex(0, -w * n)));

            Complex[] taps = FilterDesign.MagnitudePhaseFilterFit(Segment(s_frequencies), Segment(s_frequencies.Select(f => h(Omega(f)).Magnitude).ToArray()),
                Segment(s_frequencies.Select(f => h(Omega(f)).Phase).ToArray()), Fs, 2, true);

            Assert.Equal(5, taps.Length);
            AssertResponse(taps, h);
        }

        [Fact]
        public void TwoOrderFitConvolvesTheMagnitudeFitWithTheUnitPhaseFit()
        {
            double[] magnitudes = s_frequencies.Select(f => 1 + 0.3 * Math.Cos(Omega(f))).ToArray();
            double[] phases = s_frequencies.Select(f => -2 * Omega(f)).ToArray();

            // A magnitude order of 1 gives 3 taps and a phase order of 2 gives 5, so their
            // convolution has 3 + 5 - 1 = 7.
            Complex[] taps = FilterDesign.MagnitudePhaseFilterFit(Segment(s_frequencies), Segment(magnitudes), Segment(phases), Fs, 1, 2, false);

            Assert.Equal(3 + 5 - 1, taps.Length);
            // The phase of -2w is a two-sample delay, so the expected response is the magnitude
            // series times e^(-j2w).
            AssertResponse(taps, w => (1 + 0.3 * Math.Cos(w)) * System.Numerics.Complex.Exp(new System.Numerics.Complex(0, -2 * w)));
        }

        // A Gaussian pulse, well inside the half-band filter's passband, turning slowly in phase.
        private static Complex Pulse(int n)
        {
            // The pulse has a width of 6 samples and turns 0.2 radians per sample.
            return Complex.Exp(new Complex(-(n / 6.0) * (n / 6.0), 0.2 * n));
        }

        [Fact]
        public void DownSampleBy2FiltersAndDecimatesAroundTheDelay()
        {
            const int len = 128, delay = 64;
            Complex[] filter = Enumerable.Range(0, len).Select(n => Pulse(n - delay)).ToArray();

            FilterDesign.DownSampleBy2(filter, delay);

            // The half-band filter's passband gain is 2; every other tap is kept, and the taps past a
            // quarter of the length on each side are cleared.
            for (int n = 0; n < len; n++)
            {
                int m = n - delay;
                // Output n = 70 gives m = 6 and is expected to hold 2*Pulse(12). Outside [-32, 32)
                // every tap is expected to be zero.
                Complex expected = m >= -len / 4 && m < len / 4 ? 2 * Pulse(2 * m) : 0;
                Assert.Equal(expected.re, filter[n].re, 2e-4);
                Assert.Equal(expected.im, filter[n].im, 2e-4);
            }
        }
    }
}
