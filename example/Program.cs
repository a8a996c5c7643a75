using System;
using System.Diagnostics;
using System.Linq;
using Agilent.Common.MemoryManager;
using Agilent.CommonBaseband.DspLib;
using Agilent.Physics.Dsp;
using Agilent.SA.BackusDsp;

namespace Agilent.Physics.Dsp.Example
{
    /// <summary>
    /// The library's example: fits a filter to a magnitude response and synthesizes it with
    /// RealFilter, then times a received chirp and fits its equalizer taps and SNR.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // A low-pass magnitude response at 32 points from 0 to Fs/2, fitted with order 8.
            const double Fs = 1000;
            const int order = 8;
            double[] frequencies = Enumerable.Range(0, 32).Select(i => i * Fs / 2 / 31).ToArray();
            double[] magnitudes = frequencies.Select(f => 1 / (1 + Math.Pow(f / 200, 4))).ToArray();
            Complex[] taps = FilterDesign.MagnitudeFilterFit(new ArraySegmentEx<double>(frequencies), new ArraySegmentEx<double>(magnitudes), Fs, order, false);

            // RealFilter takes the centre tap, then the (re, im) pair of each tap on the positive side.
            double[] realTaps = new double[2 * order + 1];
            realTaps[0] = taps[order].re;
            for (int n = 1; n <= order; n++)
            {
                realTaps[2 * n - 1] = taps[order + n].re;
                realTaps[2 * n] = taps[order + n].im;
            }
            double[] response = new double[32];
            new RealFilter(realTaps).Synthesize(response, 32, 0, 0.5 / 31);

            Console.WriteLine("frequency  wanted  fitted");
            for (int i = 0; i < 32; i += 4)
            {
                Console.WriteLine("{0,9:F1}  {1:F4}  {2:F4}", frequencies[i], magnitudes[i], response[i]);
            }

            // A chirp exp(j*beta*t^2) of 201 points through a three-path channel, starting at sample 50
            // of 400, with noise of power 0.001.
            const int points = 201, start = 50, chirpOrder = 3;
            const double beta = 0.02, noisePower = 0.001;
            System.Numerics.Complex[] channel = { 0.2, new System.Numerics.Complex(0.6, 0.7), new System.Numerics.Complex(0, -0.1) };
            Random random = new Random(7);
            double[] signal = new double[2 * 400];
            for (int m = 0; m < points; m++)
            {
                System.Numerics.Complex sum = 0;
                for (int d = -1; d <= 1; d++)
                {
                    double t = m - d - (points - 1) / 2.0;
                    sum += channel[d + 1] * System.Numerics.Complex.Exp(new System.Numerics.Complex(0, beta * t * t));
                }
                signal[2 * (start + m)] = sum.Real + Math.Sqrt(noisePower / 2) * (random.NextDouble() - 0.5) * Math.Sqrt(12);
                signal[2 * (start + m) + 1] = sum.Imaginary + Math.Sqrt(noisePower / 2) * (random.NextDouble() - 0.5) * Math.Sqrt(12);
            }
            DspVector received = new DspVector(signal, true);

            ChirpFitHelper helper = new ChirpFitHelper(beta, 0, points, chirpOrder, 0, -20, null, TraceEventType.Information);
            Console.WriteLine();
            Console.WriteLine("coarse start: {0}", helper.CoarseAdjust(received));
            helper.ZeroMaxTapOffset();
            bool fine = helper.FineAdjust(received, out int adjust, out double maxTap);
            Console.WriteLine("fine adjust: {0} (converged {1}), max tap {2:F3}", adjust, fine, maxTap);

            // Tap n stands for a delay of chirpOrder - n samples.
            var solved = helper.SolveTaps(helper.CrossCorrelateResult);
            for (int n = 0; n < solved.Count; n++)
            {
                Console.WriteLine("tap {0} (delay {1,2}): {2:F4} {3:+0.0000;-0.0000}j", n, chirpOrder - n, solved[n].Real, solved[n].Imaginary);
            }

            helper.CalculateNoise(received, adjust, solved, false, 2, out double snr, out double phaseNoise, out double[] magError, out double[] phaseError);
            double expected = 10 * Math.Log10(channel.Sum(c => c.Magnitude * c.Magnitude) / noisePower);
            Console.WriteLine("SNR: {0:F2} dB (channel power over noise power: {1:F2} dB), phase noise {2:F3} degrees", snr, expected, phaseNoise);
        }
    }
}
