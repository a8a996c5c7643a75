/*
 * Checks ChirpFitHelper against a synthetic received chirp. Received builds the signal from the
 * known taps and the helper's own chirp buffer, placed at a known start. Each test then runs the
 * helper's steps on that signal and compares the results with values worked out from the known
 * taps: coarse and fine timing, the tap solve with and without the weight, noise and SNR, phase
 * normalization and trace output. The trace test changes the static PhysicsTrace level, so it puts
 * the level back to Off in its finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using Agilent.Common.MemoryManager;
using Agilent.Physics.Logging;
using Agilent.SA.BackusDsp;
using MathNet.Numerics.LinearAlgebra.Complex;
using Xunit;

namespace Agilent.Physics.Dsp.Tests
{
    // One class, so that its tests run one after another while the tracing test changes PhysicsTrace.
    public class ChirpFitHelperTests
    {
        /// <summary>
        /// The chirp fills samples 60 to 260 of 400, which leaves room on both sides for the
        /// shifted correlations the tests run, such as Start - 2 and Start + 2.
        /// </summary>
        private const int Points = 201, Order = 3, Start = 60, Length = 400;

        /// <summary>
        /// There are 2*Order+1 = 7 taps. The one at index Order is 0.6+0.8j, with magnitude 1, so
        /// the correlation peak is expected near index Order.
        /// </summary>
        private static readonly Complex[] s_taps =
        {
            new(0.01, 0.02), new(-0.05, 0.01), new(0.1, -0.05), new(0.6, 0.8), new(0.05, 0.1), new(-0.02, 0.03), new(0.01, 0)
        };

        /// <summary>
        /// A null buffer still gives a ChirpBuffer, which Received reads. The -20 is the dB level
        /// that the constrained solve is expected to reach at frequencies +-Order.
        /// </summary>
        private static ChirpFitHelper Helper(double beta = 0.02, double offset = 0, double weight = 0)
        {
            return new ChirpFitHelper(beta, offset, Points, Order, weight, -20, null, TraceEventType.Information);
        }

        // The received I/Q signal: sum of taps[n] * conj(ideal chirp from sample n), placed at Start,
        // with complex Gaussian noise of the given power.
        private static DspVector Received(ChirpFitHelper helper, double noisePower = 0)
        {
            // The buffer holds Points + 2*Order = 207 samples, so index n + m reaches at most 6 +
            // 200 = 206, its last sample.
            ArraySegmentEx<double> chirp = helper.ChirpBuffer;
            double[] signal = new double[2 * Length];
            Random random = new Random(1);
            Func<double> noise = () => Math.Sqrt(-noisePower * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
            for (int m = 0; m < Points; m++)
            {
                Complex sum = 0;
                for (int n = 0; n < s_taps.Length; n++)
                {
                    // Received sample m combines chirp samples m through m+6. The middle tap lines
                    // it up with chirp sample m+Order, so the central 201 of the 207 buffer
                    // samples act as the ideal chirp.
                    sum += s_taps[n] * new Complex(chirp[2 * (n + m)], -chirp[2 * (n + m) + 1]);
                }
                signal[2 * (Start + m)] = sum.Real + noise();
                signal[2 * (Start + m) + 1] = sum.Imaginary + noise();
            }
            return new DspVector(signal, true);
        }

        private static DenseVector SolveAtStart(ChirpFitHelper helper, DspVector signal)
        {
            // The correlation fills CrossCorrelateResult, which SolveTaps then reads, so it has to
            // run first.
            helper.CrossCorrelateSignal(signal, Start, out double maxTap);
            return helper.SolveTaps(helper.CrossCorrelateResult);
        }

        [Fact]
        public void SetUpBuildsTheChirpInTheCallersBufferAndRejectsOrderBelowOne()
        {
            // The buffer holds 2*(201+6) doubles, one I/Q pair for each of the 207 chirp samples.
            double[] buffer = new double[2 * (Points + 2 * Order)];
            ChirpFitHelper helper = new ChirpFitHelper(0.02, 0.3, Points, Order, 0, -20, new ArraySegmentEx<double>(buffer), TraceEventType.Information);

            Assert.Same(buffer, helper.ChirpBuffer.InnerArray());
            for (int k = 0; k < buffer.Length / 2; k++)
            {
                // The time axis is centred and shifted by the offset. For k = 0, t = -103 - 0.3 =
                // -103.3, and each sample holds exp(-j*beta*t^2).
                double t = -(Points + 2 * Order - 1) / 2.0 - 0.3 + k;
                Assert.Equal(Math.Cos(0.02 * t * t), buffer[2 * k], 12);
                Assert.Equal(-Math.Sin(0.02 * t * t), buffer[2 * k + 1], 12);
            }

            // An order of 0 is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => new ChirpFitHelper(0.02, 0, Points, 0, 0, -20, null, TraceEventType.Information));
        }

        [Fact]
        public void CoarseAdjustFindsTheStartOfTheChirp()
        {
            ChirpFitHelper helper = Helper();
            // CoarseAdjust both returns the start it found and stores it in Start.
            Assert.Equal(Start, helper.CoarseAdjust(Received(helper)));
            Assert.Equal(Start, helper.Start);
        }

        [Fact]
        public void FineTimingGivesBackTheSampleAdjustment()
        {
            ChirpFitHelper helper = Helper();
            DspVector signal = Received(helper);
            helper.ZeroMaxTapOffset();

            helper.Start = Start;
            Assert.True(helper.FineAdjust(signal, out int adjust, out double maxTap));
            // At the true start no adjustment is needed, and the peak falls at index Order to
            // within 0.05.
            Assert.Equal(0, adjust);
            Assert.Equal(Order, maxTap, 0.05);

            foreach (int off in new[] { -2, -1, 1, 2 })
            {
                // Correlating off samples away returns -off and moves the peak to Order + off. For
                // example, off = 2 returns -2 with the peak near 5.
                Assert.Equal(-off, helper.CrossCorrelateSignal(signal, Start + off, out maxTap));
                Assert.Equal(Order + off, maxTap, 0.05);
            }

            // Started one sample late, FineAdjust moves back and finds the peak where it should be.
            helper.Start = Start + 1;
            Assert.True(helper.FineAdjust(signal, out adjust, out maxTap));
            Assert.Equal(-1, adjust);

            // A chirp that began one sample before the data: from start 0 the adjustment points
            // before the signal, so the start stays at 0 and the fine tune reports the failure.
            DspVector early = new DspVector(signal.Data.Skip(2 * (Start + 1)).ToArray(), true);
            helper.Start = 0;
            Assert.False(helper.FineAdjust(early, out adjust, out maxTap));
            // The adjustment is reported even though the fine tune fails.
            Assert.Equal(-1, adjust);

            // SetMaxTap takes the peak of the last correlation as the reference instead.
            helper.CrossCorrelateSignal(signal, Start + 1, out maxTap);
            // After a correlation at Start + 1 the peak is near Order + 1, and once SetMaxTap
            // takes that as the reference, the same start gives an adjustment of 0.
            helper.SetMaxTap();
            Assert.Equal(0, helper.CrossCorrelateSignal(signal, Start + 1, out maxTap));
        }

        [Fact]
        public void SolveTapsRecoversTheTapsAndHoldsTheConstraints()
        {
            // The signal is noise-free and built from the helper's own buffer, so the taps come
            // back to within 1e-9 for the fractional offset as well.
            foreach (double offset in new[] { 0, 0.3 })
            {
                ChirpFitHelper helper = Helper(offset: offset);
                DenseVector taps = SolveAtStart(helper, Received(helper));
                for (int n = 0; n < s_taps.Length; n++)
                {
                    Assert.Equal(0, (taps[n] - s_taps[n]).Magnitude, 1e-9);
                }
            }

            // With the weight on and a small beta, the response at the constrained frequencies (index
            // +-Order of 2*pi/(2*Order+1)), scaled as SolveTaps scales it, comes to -20 dB.
            ChirpFitHelper constrained = Helper(beta: 0.005, weight: 1);
            DenseVector solved = SolveAtStart(constrained, Received(constrained));
            Complex scale = Points / constrained.CrossCorrelateResult[Order];
            // The frequency grid steps by 2*pi/7, so +-Order are its outermost points.
            double omega = 2 * Math.PI / (2 * Order + 1);
            foreach (int freq in new[] { Order, -Order })
            {
                Complex response = Enumerable.Range(-Order, 2 * Order + 1).Aggregate(Complex.Zero,
                    (sum, n) => sum + Complex.Exp(Complex.ImaginaryOne * freq * n * omega) * solved[n + Order] * scale);
                // -20 dB in amplitude is 10^(-20/20) = 0.1, and it is expected to be real.
                Assert.Equal(0.1, response.Real, 1e-3);
                Assert.Equal(0, response.Imaginary, 1e-3);
            }
        }

        [Fact]
        public void CalculateNoiseMeasuresSnrAndPhaseNoise()
        {
            ChirpFitHelper helper = Helper();
            DspVector clean = Received(helper);
            helper.Start = Start;
            // Passing true asks for error arrays, one entry per the given count of 11.
            helper.CalculateNoise(clean, 0, SolveAtStart(helper, clean), true, 11, out double snr, out double phaseNoise, out double[] magError, out double[] phaseError);

            Assert.True(snr > 200);
            Assert.True(phaseNoise < 1e-9);
            Assert.Equal(11, magError.Length);
            Assert.Equal(11, phaseError.Length);
            Assert.All(magError.Concat(phaseError), e => Assert.Equal(0, e, 1e-9));

            // Noise of power 0.01 against taps of power sum |taps|^2.
            DspVector noisy = Received(helper, 0.01);
            // Passing false leaves magError null, as asserted below.
            helper.CalculateNoise(noisy, 0, SolveAtStart(helper, noisy), false, 11, out snr, out phaseNoise, out magError, out phaseError);

            // The sum of |taps|^2 is 1.0295, and 1.0295 / 0.01 = 102.95, which is about 20.13 dB,
            // checked to within 1 dB.
            Assert.Equal(10 * Math.Log10(s_taps.Sum(t => t.Magnitude * t.Magnitude) / 0.01), snr, 1.0);
            Assert.InRange(phaseNoise, 1, 10);
            Assert.Null(magError);
        }

        [Fact]
        public void NormalizeCoefficientTurnsTheMiddleTapsPhaseToZero()
        {
            ChirpFitHelper helper = Helper();
            helper.CrossCorrelateSignal(Received(helper), Start, out double maxTap);

            Complex normalized = helper.NormalizeCoefficient();
            // The normalizer has unit magnitude and turns the middle correlation value onto the
            // positive real axis.
            Complex middle = normalized * helper.CrossCorrelateResult[Order];

            Assert.Equal(1, normalized.Magnitude, 12);
            Assert.True(middle.Real > 0);
            Assert.Equal(0, middle.Imaginary, 9);
        }

        [Fact]
        public void MessagesReachTheTraceListenersOnlyWhenTheLevelLetsThemThrough()
        {
            StringWriter writer = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(writer);
            // Trace.Listeners is global, so the finally block removes the listener and restores
            // Off so that other tests are not affected.
            Trace.Listeners.Add(listener);
            try
            {
                PhysicsTrace.TraceLevel = SourceLevels.Information;
                ChirpFitHelper helper = Helper();
                helper.Start = Start;
                helper.FineAdjust(Received(helper), out int adjust, out double maxTap);
                Assert.Contains("Chirp Matrix Condition", writer.ToString());
                Assert.Contains("Fine Adjust start", writer.ToString());

                writer.GetStringBuilder().Clear();
                // SourceLevels.Warning covers only the Critical, Error and Warning bits.
                // PhysicsTrace.Trace ANDs the event type with the level, so events at Information
                // are dropped and the writer is expected to stay empty.
                PhysicsTrace.TraceLevel = SourceLevels.Warning;
                helper = Helper();
                helper.Start = Start;
                helper.FineAdjust(Received(helper), out adjust, out maxTap);
                Assert.Equal("", writer.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                PhysicsTrace.TraceLevel = SourceLevels.Off;
            }
        }
    }
}
