using System;
using Agilent.CommonBaseband.DspLib;

namespace Agilent.Physics.Dsp
{
    /// <summary>
    /// A filter that works on doubles using complex taps only to efficiently filter with complex exponential responses.
    /// </summary>
    public class RealFilter
    {
        Complex[] m_taps;
        int m_size;

        /// <summary>
        /// Construct a new filter.
        /// </summary>
        public RealFilter()
        {
        }

        /// <summary>
        /// Construct a new filter from the given taps.
        /// </summary>
        /// <param name="taps">The taps of this filter. The length of this array must be odd.</param>
        public RealFilter(double[] taps)
        {
            SetTaps(taps);
        }

        /// <summary>
        /// Return the size of this filter.
        /// </summary>
        public int Size { get { return m_size; } }

        /// <summary>
        /// Set the taps of this filter. This method can be used to re-use an existing instance of
        /// this class in an effort to pre-allocate memory in advance.
        /// </summary>
        /// <param name="taps">The taps of this filter. The length of this array must be odd.</param>
        public void SetTaps(double[] taps)
        {
            int len = taps.Length;
            // Only the centre tap and the positive side are stored. An odd length 2N+1 gives N+1
            // entries: for example, 7 doubles give a size of 4.
            m_size = (len + 1) >> 1;
            // The array is only grown, never shrunk, so a reused instance keeps its larger buffer
            // and m_size marks the valid part.
            if (m_taps == null || m_size > m_taps.Length)
            {
                m_taps = new Complex[m_size];
            }


            // taps[0] is the real centre tap, and each later pair (taps[j], taps[j+1]) is read as
            // the real and imaginary parts of one complex tap.
            m_taps[0] = taps[0];
            for (int k = 1, j = 1; k < m_size; ++k)
            {
                double r = taps[j++];
                double i = taps[j++];

                m_taps[k] = new Complex(r, i);
            }
        }

        /// <summary>
        /// Perform a virtual re-tuning of this filter.
        /// </summary>
        /// <param name="offset">The offset to shift this filter's taps by as a fraction, usually between -0.5 and 0.5, though not nessesary</param>
        public void Offset(double offset)
        {
            // Shift the taps of this filter by a fractional 'offset' 
            // Exhibits the effect of retuning the filter higher (or lower) by 'offset'
            if (Math.Abs(offset) > 1e-5)
            {
                double arg = 2.0 * offset * Math.PI;
                Complex rot = Complex.Exp(new Complex(0, arg)); // rotation factor
                Complex twiddle = rot; // streaming multiplication

                for (int i = 1; i < m_size; ++i)
                {
                    // Tap n is multiplied by rot^n, so the centre tap keeps its phase and
                    // conjugate symmetry is preserved.
                    m_taps[i] *= twiddle;
                    twiddle *= rot;
                }
            }
        }

        /// <summary>
        /// Synthesize this filter into an output buffer. Since the taps are conjugate symmetric,
        /// each output sample is real:
        /// <para>y(k) = Re(h(0)) + 2 * sum(n=1 to size-1) Re(h(n) * w(k)^-n)</para>
        /// where w(k) = e^(j*2*pi*(start + k*step)).
        /// </summary>
        /// <param name="buffer">The output buffer to write to.</param>
        /// <param name="length">The length of the output buffer</param>
        /// <param name="start">The normalized frequency of the first output sample.</param>
        /// <param name="step">The normalized frequency increment between output samples.</param>
        public void Synthesize(double[] buffer, int length, double start, double step)
        {
            Synthesize(buffer, length,
                       Complex.Exp(new Complex(0, Math.PI * 2 * start)),
                       Complex.Exp(new Complex(0, Math.PI * 2 * step)));
        }

        /// <summary>
        /// Synthesize this filter into an output buffer. Since the taps are conjugate symmetric,
        /// each output sample is real:
        /// <para>y(k) = Re(h(0)) + 2 * sum(n=1 to size-1) Re(h(n) * w(k)^-n)</para>
        /// where w(k) = start * step^k.
        /// </summary>
        /// <param name="buffer">The output buffer to write to.</param>
        /// <param name="length">The length of the output buffer</param>
        /// <param name="start">The complex rotation factor of the first output sample.</param>
        /// <param name="step">The rotation factor applied between successive output samples.</param>
        public void Synthesize(double[] buffer, int length, Complex start, Complex step)
        {
            // Dividing by start and step gives the w(k)^-n terms of the sum, and rot is advanced
            // once per output sample.
            var rot = 1.0 / start;
            step = 1.0 / step;
            for(int k=0; k<length; ++k)
            {
                buffer[k] = m_taps[0].re;
                Complex twiddle = rot;
                for(int i=1; i<m_size; ++i)
                {
                    buffer[k] += 2 * (m_taps[i] * twiddle).re;
                    twiddle *= rot;
                }

                rot *= step;
            }
        }

        /// <summary>
        /// Trim this filter to remove small trailing taps, using a default magnitude threshold.
        /// </summary>
        public void Trim()
        {
            Trim(1e-5);
        }

        /// <summary>
        /// Trim this filter to remove small trailing taps.
        /// </summary>
        /// <param name="eps">The tap magnitude to use to determine a trailing tap</param>
        public void Trim(double eps)
        {
            int k = m_size - 1;
            // The post-decrement tests m_taps[k] and moves k down together, so m_size becomes k +
            // 1 exactly when tap k is below eps. The loop stops at the first tap at or above eps,
            // and the centre tap is never removed, so m_size stays at least 1.
            while (k > 0 && m_taps[k--].Mag() < eps)
            {
                m_size = k + 1;
            }
        }

        public void DownSampleBy2()
        {
            /* The inner loop implements the following equation for filtering with a half band filter
             * before decimating by 2:
             *  y(k) = x(k) + 2 * sum( h(n)*( x(k + 2*n + 1) + x(k - 2*n - 1) ), n = 0 to N-1 )
             *  
             *  h holds the odd-offset taps of the half band filter s_halfBandFilterAIF500.
             *  The taps stored in this class are conjugate symmetric, i.e. x(-n) = conj(x(n)).
             */

            int numTaps = s_halfBandFilterAIF500.Length;

            // The convolution widens the one-sided support by 2*numTaps - 1. For example, 16
            // half-band taps and a size of 4 give 35 taps.
            int numDecimatedTaps = 2*numTaps + m_size - 1;
            if (numDecimatedTaps > m_taps.Length)
            {
                var taps = new Complex[numDecimatedTaps];
                Array.Copy(m_taps, taps, m_size);
                m_taps = taps;
            }

            // Only even indices are computed, because DecimateBy2 keeps only even indices. Output
            // k overwrites m_taps[k] while later k still read indices above it, which have not
            // been overwritten yet. Negative indices reach at most m_size - 1, and those are not
            // rewritten for k in that range.
            for (int k = 0; k < numDecimatedTaps; k += 2)
            {
                // Even offsets from the centre contribute only through the centre tap of the
                // half-band filter, whose weight here is 1.
                Complex sum = k < m_size ? m_taps[k] : 0.0;

                for (int n = 0; n < numTaps; ++n)
                {
                    double filterTap = s_halfBandFilterAIF500[n];
                    int tapOffsetFromCenter = 2 * n + 1;

                    int tapIndexPositive = k + tapOffsetFromCenter;
                    int tapIndexNegative = k - tapOffsetFromCenter;

                    Complex tapPositive = tapIndexPositive < m_size ? m_taps[tapIndexPositive] : 0.0;
                    // A negative index reads the mirrored tap conjugated, since h(-n) =
                    // conj(h(n)); indices past m_size on either side count as zero.
                    Complex tapNegative = tapIndexNegative >= 0 ? (tapIndexNegative < m_size ? m_taps[tapIndexNegative] : 0.0) : (-tapIndexNegative < m_size ? m_taps[-tapIndexNegative].Conj() : 0.0);

                    sum += 2*filterTap * (tapPositive + tapNegative);
                }

                m_taps[k] = sum;
            }

            m_size = numDecimatedTaps;
            DecimateBy2();
            Trim();
        }

        public void DecimateBy2()
        {
            int k;
            // The centre tap at index 0 stays where it is, and even tap k moves to k/2.
            for (k = 2; k < m_size; k += 2)
            {
                int i = k >> 1;
                m_taps[i] = m_taps[k];
            }

            // k leaves the loop as the first even number at or above m_size, so k/2 =
            // ceil(m_size/2). For example, a size of 35 gives k = 36 and a new size of 18.
            m_size = k >> 1;
        }
        
        static double[] s_halfBandFilterAIF500 = { 0.31726781416861055, -0.10301260501802395, 0.05862682016413104,
                                                  -0.038659257166906394, 0.026992902177194703, -0.019255843511167985, 0.013774462832662777,
                                                  -0.009763716448335267, 0.006796466674122615, -0.004608869413493407, 0.003019503628265134,
                                                  -0.0018923059969205565, 0.0011193615278246565, -0.0006124599257743457, 0.00029911855255275834,
                                                  -0.00013443811094480655};
    }
}
