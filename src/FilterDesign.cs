using System;
using System.Threading.Tasks;
using Mapack;
using Agilent.Common.MemoryManager;
using Agilent.CommonBaseband.DspLib;

namespace Agilent.Physics.Dsp
{
    /// <summary>
    /// A wideband filter design utility.
    /// 
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class enables the design and implementation of a narrowband filter in
    /// the frequency domain. The input is expected to be two array segments.  The
    /// first array segment of same size as the second containing frequency data in Hz.
    /// The values of the data are expected to be start of the bin values for real
    /// input sequences.  For I/Q data the values are expected to be the center of the
    /// bin values.  The second array segment is expected to contain magnitude data in
    /// dB for magnitude filters and phase data in degrees assuming a square root
    /// Nyquist phase weighting.  An optional third array can be specified to provide 
    /// weights for the non-linear least squares fitting algorithm. If providing 
    /// weighting data the third array must be the same size as the first and second
    /// array.
    /// </para>
    /// <para>
    /// This class is written with the intent that it will design a filter 
    /// quickly.  Therefor, a linear system fitting algorithm is used to get 
    /// the filter coefficients.  For a truly optimal result, another algorithm
    /// needs to be used, but it would require more computation time.  If this
    /// filter design technique is applied to your problem and you are having
    /// trouble with achieving an optimal filter fit (for example, you might
    /// discover that the band edges are being fit poorly due to the lack of
    /// weighting parameters) then an algorithm that can specify errors on each
    /// of the data points being fit could possibly provide a method to create
    /// filters that are optimal.
    /// </para>
    /// <para>
    /// The design algorithm operates by solving a linear system to get the 
    /// filter coefficients. The test results show that the design process
    /// is fast even for very long filters (order = 10000).
    /// </para>
    /// <para>
    /// The magnitude filter fitting algorithm works by solving the linear
    /// system: 
    /// W*A * coef = W*v, for coef.  
    /// where A is a matrix containing the basis sinusoid values evaluated at 
    /// each of the input frequency locations, v is a vector containing the
    /// magnitude measurement at each of the input frequency locations, W is a
    /// diagonal matrix containing the weighting parameters, coef is a vector of 
    /// coefficients to be solved for.  The output vector should then be 
    /// hermite-mirrored to complete the filter description.
    /// </para>
    /// <para>
    /// The phase and magnitude filter fit is accomplished by doing the magnitude
    /// fit to the desired magnitude, doing the same fit to the desired phase, 
    /// then adding the coefficients at the appropriate locations in the frequency
    /// domain before converting the filter back to the time domain.
    /// </para>
    /// </remarks>
    public class FilterDesign
    {
        /// <summary>
        /// Fits a filter that will match the magnitude response specified by the input parameters.
        /// </summary>
        /// <param name="frequencies">Array of frequency locations for input magnitude data in Frequency Domain, specified in Hertz. If complex filter, the frequencies are from lower bin edge up</param>
        /// <param name="magnitudes">Frequency domain magnitude values in dB</param>
        /// <param name="Fs">Sample rate associated with the filter that will be created</param>
        /// <param name="order">Number of filter taps</param>
        /// <param name="squareUp">If true, square up the filter before the algorithm concludes</param>
        /// <returns>array of filter coefficients scalled by the sample rate for time-domain convolution with the signal to be filtered</returns>
        public static Complex[] MagnitudeFilterFit(ArraySegmentEx<double> frequencies, ArraySegmentEx<double> magnitudes, double Fs, int order, bool squareUp)
        {
            return MagnitudeFilterFit(frequencies, magnitudes, null, Fs, order, squareUp);
        }

        /// <summary>
        /// Fits a filter that will match the magnitude response specified by the input parameters.
        /// </summary>
        /// <param name="frequencies">Array of frequency locations for input magnitude and weight data in Frequency Domain, specified in Hertz. If complex filter, the frequencies are from lower bin edge up</param>
        /// <param name="magnitudes">Frequency domain magnitude values in dB</param>
        /// <param name="weights">Weighting vector in same size as magnitudes. If used, the weighted least squares algorithm will be used to do the fit using the weights.</param>
        /// <param name="Fs">Sample rate associated with the filter that will be created</param>
        /// <param name="order">Number of filter taps</param>
        /// <param name="squareUp">If true, square up the filter before the algorithm concludes</param>
        /// <returns>array of filter coefficients scalled by the sample rate for time-domain convolution with the signal to be filtered</returns>
        public static Complex[] MagnitudeFilterFit(ArraySegmentEx<double> frequencies, ArraySegmentEx<double> magnitudes, ArraySegmentEx<double> weights, double Fs, int order, bool squareUp)
        {
            double[] frequenciesBuffer = frequencies.InnerArray();
            int frequenciesBufferOffset = frequencies.InnerLowerBound;
            double[] magnitudesBuffer = magnitudes.InnerArray();
            int magnitudesBufferOffset = magnitudes.InnerLowerBound;
            double[] weightedBuffer = null;
            int weightedBufferOffset = 0;

            if (weights != null)
            {
                weightedBuffer = weights.InnerArray();
                weightedBufferOffset = weights.InnerLowerBound;
            }

            // Coefficient vector layout: index 0 is the DC term, 1..order are cosine terms,
            // order+1..2*order are sine terms, so order 3 gives 7 unknowns.
            int vars = 2 * order + 1;

            if (frequencies.Length != magnitudes.Length || (weights != null && frequencies.Length != weights.Length))
            {
                throw new ArgumentException("Frequency array, magnitude array, and weights array must be the same size.");
            }

            // number of input points
            int N = frequencies.Length;
            // Omega for each point is 2*pi*f/Fs, so a frequency at Fs/4 maps to pi/2 radians.
            double T = 1 / Fs;
            Matrix A, Y, B;
            Complex[] coefficients;

            // Without squaring up, an N by vars overdetermined system is handed to Solve, which
            // needs N of at least vars rows to have a least-squares answer.
            if (!squareUp)
            {
                // old straight-forward Least Squares

                Y = new Matrix(N, vars);
                A = new Matrix(N, 1);

                for (int i = 0; i < N; i++)
                {
                    // With no weights array, every point gets weight 1 and the fit becomes
                    // ordinary least squares.
                    double weight = weightedBuffer != null ? weightedBuffer[weightedBufferOffset + i] : 1;
                    // build the matrix to solve using weights as supplied
                    for (int j = 0; j < vars; j++)
                    {
                        double omega = frequenciesBuffer[frequenciesBufferOffset + i] * T * 2 * Math.PI;
                        double val = GetBasis(j, order, omega);

                        Y[i, j] = weight * val;
                    }
                    A[i, 0] = weight * magnitudesBuffer[magnitudesBufferOffset + i];
                }
            }
            else  // squore matrices least squares
            {
                // Squaring up builds the normal equations (Y'WY) coef = Y'Wv directly, so the
                // matrix stays vars by vars no matter how many input points there are.
                Y = new Matrix(vars, vars);
                A = new Matrix(vars, 1);

                object lockObject = new Object();
                for (int i = 0; i < vars; i++)
                {
                    double ysum = 0;
                    // Only the lower triangle is computed; the mirror assignment below fills the
                    // upper half because the normal matrix is symmetric.
                    for (int j = 0; j <= i; j++)
                    {
                        double sum = 0;
                        // The parallel sum over points is order-dependent in floating point, so
                        // repeated runs can differ in the last bits.
                        Parallel.For(0, N, k =>
                        {
                            double w = weightedBuffer != null ? weightedBuffer[weightedBufferOffset + k] : 1;
                            double omega = frequenciesBuffer[frequenciesBufferOffset + k] * T * 2 * Math.PI;
                            double row = GetBasis(i, order, omega);
                            double col = GetBasis(j, order, omega);
                            double val = w * row * col;
                            double yval = w * row * magnitudesBuffer[magnitudesBufferOffset + k];

                            // Both accumulators are shared across parallel iterations, so every
                            // update must stay under the lock.
                            lock (lockObject)
                            {
                                sum += val;
                                // ysum takes the weighted projection on the first j only, so
                                // row i of the right-hand side holds it once.
                                ysum += j == 0 ? yval : 0;
                            }
                        });

                        Y[i, j] = sum;
                        Y[j, i] = sum;    // Y is symetric
                    }
                    A[i, 0] = ysum;
                }
            }
            B = Y.Solve(A);
            coefficients = new Complex[vars];

            // The DC term sits at the centre tap, so the output length is 2*order+1, symmetric
            // about index order.
            coefficients[order] = new Complex(B[0, 0], 0);
            for (int i = 1; i <= order; i++)
            {
                // Each cosine and sine pair is split in half across the positive and negative
                // taps; conjugate symmetry puts the imaginary part back onto a real response.
                coefficients[order + i] = new Complex(B[i, 0] / 2, B[order + i, 0] / 2);
                coefficients[order - i] = coefficients[order + i].Conj();
            }

            return coefficients;
        }

        /// <summary>
        /// Fits a filter that will match the response specified by the input parameters.
        /// </summary>
        /// <param name="frequencies">Array of frequency locations for input magnitude and phase data in Frequency Domain, specified in Hertz. If complex filter, the frequencies are from lower bin edge up</param>
        /// <param name="magnitudes">Frequency domain magnitude values in dB</param>
        /// <param name="phases">Frequency domain phase values in degrees</param>
        /// <param name="Fs">Sample rate associated with the filter that will be created</param>
        /// <param name="order">Number of filter taps</param>
        /// <param name="squareUp">If true, square up the filter before the algorithm concludes</param>
        /// <returns>array of filter coefficients scalled by the sample rate for time-domain convolution with the signal to be filtered</returns>
        public static Complex[] MagnitudePhaseFilterFit(ArraySegmentEx<double> frequencies, ArraySegmentEx<double> magnitudes, ArraySegmentEx<double> phases, double Fs, int order, bool squareUp)
        {
            return MagnitudePhaseFilterFit(frequencies, magnitudes, phases, null, Fs, order, squareUp);
        }

        /// <summary>
        /// Fits a filter that will match the response specified by the input parameters.
        /// </summary>
        /// <param name="frequencies">Array of frequency locations for input magnitude and phase data in Frequency Domain, specified in Hertz. If complex filter, the frequencies are from lower bin edge up</param>
        /// <param name="magnitudes">Frequency domain magnitude values in dB</param>
        /// <param name="phases">Frequency domain phase values in degrees</param>
        /// <param name="weights">Weighting vector in same size as magnitudes. If used, the weighted least squares algorithm will be used to do the fit using the weights.</param>
        /// <param name="Fs">Sample rate associated with the filter that will be created</param>
        /// <param name="order">Number of filter taps</param>
        /// <param name="squareUp">If true, square up the filter before the algorithm concludes</param>
        /// <returns>array of filter coefficients scalled by the sample rate for time-domain convolution with the signal to be filtered</returns>
        public static Complex[] MagnitudePhaseFilterFit(ArraySegmentEx<double> frequencies, ArraySegmentEx<double> magnitudes, ArraySegmentEx<double> phases, ArraySegmentEx<double> weights, double Fs, int order, bool squareUp)
        {
            if (frequencies.Length != phases.Length || frequencies.Length != magnitudes.Length || (weights != null && frequencies.Length != weights.Length))
            {
                throw new ArgumentException("All array segments must be of equal length.");
            }

            double[] magnitudesBuffer = magnitudes.InnerArray();
            int magnitudesBufferOffset = magnitudes.InnerLowerBound;
            double[] phasesBuffer = phases.InnerArray();
            int phasesBufferOffset = phases.InnerLowerBound;


            // The caller's magnitude and phase buffers are overwritten in place with the cartesian
            // parts, so the caller's arrays no longer hold the original values after this call.
            for (int i = 0; i < magnitudes.Length; i++)
            {
                double magVal = magnitudesBuffer[magnitudesBufferOffset + i];
                double phaseVal = phasesBuffer[phasesBufferOffset + i];

                // these are put into cartesian space so that there will be no conflicts when 180 degrees apart
                magnitudesBuffer[magnitudesBufferOffset + i] = magVal * Math.Cos(phaseVal);
                phasesBuffer[phasesBufferOffset + i] = magVal * Math.Sin(phaseVal);
            }

            // Both fits share the same frequencies, weights and order, so magC and phaseC have
            // equal lengths and can be added tap by tap.
            Complex[] magC = MagnitudeFilterFit(frequencies, magnitudes, weights, Fs, order, squareUp);
            Complex[] phaseC = MagnitudeFilterFit(frequencies, phases, weights, Fs, order, squareUp);

            Complex j = new Complex(0, 1);
            for (int i = 0; i < magC.Length; i++)
            {
                // Adding j times the fit to the second part joins the two real fits into one
                // complex response.
                magC[i] += j * phaseC[i];
            }
            return magC;
        }

        /// <summary>
        /// Fits a filter that will match the response specified by the input parameters.
        /// </summary>
        /// <param name="frequencies">Array of frequency locations for input magnitude and phase data in Frequency Domain, specified in Hertz. If complex filter, the frequencies are from lower bin edge up</param>
        /// <param name="magnitudes">Frequency domain magnitude values in dB</param>
        /// <param name="phases">Frequency domain phase values in degrees</param>
        /// <param name="Fs">Sample rate associated with the filter that will be created</param>
        /// <param name="magOrder">Number of filter taps for the magnitude response</param>
        /// <param name="phaseOrder">Number of filter taps for the phase response</param>
        /// <param name="squareUp">If true, square up the filter before the algorithm concludes</param>
        /// <returns>array of filter coefficients scalled by the sample rate for time-domain convolution with the signal to be filtered</returns>
        public static Complex[] MagnitudePhaseFilterFit(ArraySegmentEx<double> frequencies, ArraySegmentEx<double> magnitudes, ArraySegmentEx<double> phases, double Fs, int magOrder, int phaseOrder, bool squareUp)
        {
            if (frequencies.Length != phases.Length || frequencies.Length != magnitudes.Length)
            {
                throw new ArgumentException("All array segments must be of equal length.");
            }

            double[] magnitudesBuffer = magnitudes.InnerArray();
            int magnitudesBufferOffset = magnitudes.InnerLowerBound;

            // The magnitude fit must run before its buffer is overwritten with ones on the next
            // lines.
            Complex[] magC = MagnitudeFilterFit(frequencies, magnitudes, null, Fs, magOrder, squareUp);

            for (int i = 0; i < magnitudes.Length; i++)
            {
                // Forcing unit magnitude makes the second fit carry phase only, so the magnitude
                // is not applied twice when the two filters are convolved.
                magnitudesBuffer[magnitudesBufferOffset + i] = 1;
            }

            Complex[] phaseC = MagnitudePhaseFilterFit(frequencies, magnitudes, phases, null, Fs, phaseOrder, squareUp);

            // The result has magOrder*2+1 + phaseOrder*2+1 - 1 taps; for example orders 2 and 3
            // give 5+7-1 = 11.
            return Convolve(magC, phaseC);
        }

        /// <summary>
        /// Index 0 returns 1, indices 1..order return cos(i*omega), and higher indices return
        /// sin((i-order)*omega).
        /// </summary>
        private static double GetBasis(int i, int order, double omega)
        {
            double val;
            if (i == 0)
            {
                val = 1;
            }
            else if (i <= order)
            {
                val = Math.Cos(omega * i);
            }
            else
            {
                int j = i - order;
                val = Math.Sin(omega * j);
            }
            return val;
        }

        /// <summary>
        /// This is full linear convolution; the output length is x.Length + y.Length - 1.
        /// </summary>
        private static Complex[] Convolve(Complex[] x, Complex[] y)
        {
            Complex[] output = new Complex[x.Length + y.Length - 1];

            for (int m = 0; m < output.Length; m++)
            {
                Complex sum = new Complex(0, 0);
                for (int n = 0; n < y.Length; n++)
                {
                    int k = m - n;
                    if (k < 0)
                    {
                        // n only increases inside this loop, so once k is negative every later n
                        // is also out of range.
                        break;
                    }
                    if (k < x.Length)
                    {
                        sum += x[k] * y[n];
                    }
                }
                output[m] = sum;
            }
            return output;
        }

        private static double[] s_halfBandFilterAIF1G = new double[] {
            0.3164569315564292,
           -0.10065608615767585,
            0.05494288268556352,
           -0.03397756532486146,
            0.021710445818603666,
           -0.013785834694268497,
            0.008496970950995721,
           -0.004986043929625583,
            0.0027275163897818593,
           -0.0013509759442683442,
            0.0005760704520848182,
           -0.00019757227922328813
        };

        /// <summary>
        /// The filter array is modified in place. Indices wrap modulo its length, so delay may be
        /// any value and taps are read circularly.
        /// </summary>
        static public void DownSampleBy2(Complex[] filter, int delay)
        {
            int len = filter.Length;

            // Filter every second tap, from delay on, with the half-band filter.
            for (int k = 0, i = delay; k < len; k += 2, i += 2)
            {
                while (i >= len)
                    i -= len;

                Complex ac = filter[i];
                for (int filt = 0, outi = i + 1, ini = i - 1; filt < s_halfBandFilterAIF1G.Length; filt++, outi += 2, ini -= 2)
                {
                    while (outi >= len)
                        outi -= len;

                    while (ini < 0)
                        ini += len;

                    // Half-band taps act symmetrically on neighbours at odd distances 1, 3, 5 and
                    // so on; the factor 2 is applied to each table value as stored.
                    ac += 2 * s_halfBandFilterAIF1G[filt] * (filter[outi] + filter[ini]);
                }

                filter[i] = ac;
            }

            // Pack the filtered taps around delay, one apart, and clear the taps past a quarter
            // of the length on each side.
            int mid = len >> 1;

            // odd or even DQPSK filter
            for (int k = 0, i = delay, j = delay - 2, outi = delay, odj = delay - 1; k < len; k += 2, i += 2, j -= 2, outi += 1, odj -= 1)
            {
                while (i >= len)
                    i -= len;

                while (outi >= len)
                    outi -= len;

                while (j < 0)
                    j += len;

                while (odj < 0)
                    odj += len;

                filter[outi] = k < mid ? filter[i] : 0;
                filter[odj] = k < mid ? filter[j] : 0;
            }
        }
    }
}
