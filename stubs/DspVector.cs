// Stand-in for Agilent.SA.BackusDsp's DspVector, an outside library that can't be had here: a small
// working replacement with only the members this library calls.
using System;
using System.Numerics;
using Agilent.Common.MemoryManager;

namespace Agilent.SA.BackusDsp
{
    /// <summary>
    /// A vector of real doubles or interleaved I/Q samples, starting at Offset doubles into Data.
    /// Every operation writes its result into this vector from its own Offset.
    /// </summary>
    public class DspVector
    {
        private double[] m_data;
        private bool m_isComplex;
        private int m_offset;
        private int m_points;

        /// <summary>
        /// A vector over a whole array.
        /// </summary>
        public DspVector(double[] data, bool isComplex) : this(data, isComplex, isComplex ? data.Length / 2 : data.Length)
        {
        }

        /// <summary>
        /// A vector over a segment.
        /// </summary>
        public DspVector(ArraySegmentEx<double> segment, bool isComplex) : this(segment.InnerArray(), isComplex, isComplex ? segment.Count / 2 : segment.Count)
        {
            m_offset = segment.InnerLowerBound;
        }

        /// <summary>
        /// A vector of points samples from the start of an array.
        /// </summary>
        public DspVector(double[] data, bool isComplex, int points)
        {
            m_data = data;
            m_isComplex = isComplex;
            m_points = points;
        }

        /// <summary>
        /// The underlying array.
        /// </summary>
        public double[] Data { get { return m_data; } }

        /// <summary>
        /// True for interleaved I/Q samples.
        /// </summary>
        public bool IsComplex { get { return m_isComplex; } }

        /// <summary>
        /// Where the vector starts in Data, in doubles.
        /// </summary>
        public int Offset
        {
            get { return m_offset; }
            set { m_offset = value; }
        }

        /// <summary>
        /// The number of samples; a complex sample is two doubles.
        /// </summary>
        public int Points
        {
            get { return m_points; }
            set { m_points = value; }
        }

        /// <summary>
        /// The segment of Data this vector covers.
        /// </summary>
        public ArraySegmentEx<double> ArraySegmentDouble
        {
            get { return new ArraySegmentEx<double>(m_data, m_offset, m_isComplex ? 2 * m_points : m_points); }
        }

        /// <summary>
        /// Sample 0 = the sum of a[k]*b[k], not conjugated.
        /// </summary>
        public void Binary_DotProduct(DspVector a, DspVector b)
        {
            Complex sum = 0;
            for (int k = 0; k < a.m_points; k++)
            {
                sum += a.Get(k) * b.Get(k);
            }
            Set(0, sum);
        }

        /// <summary>
        /// Each sample becomes its magnitude.
        /// </summary>
        public void Inplace_Magnitude()
        {
            Map(x => x.Magnitude);
        }

        /// <summary>
        /// Each sample becomes its phase in radians.
        /// </summary>
        public void Inplace_Phase()
        {
            Map(x => x.Phase);
        }

        /// <summary>
        /// Each sample becomes e to its power.
        /// </summary>
        public void Inplace_Exp()
        {
            Map(Complex.Exp);
        }

        /// <summary>
        /// Each sample becomes its conjugate.
        /// </summary>
        public void Inplace_Conjugate()
        {
            Map(Complex.Conjugate);
        }

        /// <summary>
        /// Each sample is multiplied by re + j*im.
        /// </summary>
        public void Inplace_ComplexScale(double re, double im)
        {
            Complex scale = new Complex(re, im);
            Map(x => x * scale);
        }

        /// <summary>
        /// Each sample becomes zero.
        /// </summary>
        public void Inplace_Zero()
        {
            Map(x => Complex.Zero);
        }

        /// <summary>
        /// this = a + b, sample by sample.
        /// </summary>
        public void Binary_Add(DspVector a, DspVector b)
        {
            Binary(a, b, (x, y) => x + y);
        }

        /// <summary>
        /// this = a - b, sample by sample.
        /// </summary>
        public void Binary_Subtract(DspVector a, DspVector b)
        {
            Binary(a, b, (x, y) => x - y);
        }

        /// <summary>
        /// this = a / b, sample by sample.
        /// </summary>
        public void Binary_Divide(DspVector a, DspVector b)
        {
            Binary(a, b, (x, y) => x / y);
        }

        /// <summary>
        /// Copies points samples of source, from its sample start.
        /// </summary>
        public void Unary_SubVector(DspVector source, int start, int points)
        {
            for (int k = 0; k < points; k++)
            {
                Set(k, source.Get(start + k));
            }
        }

        /// <summary>
        /// Sample 0 = the sum of |v|^2.
        /// </summary>
        public void Stat_MagSquareSum(DspVector v)
        {
            double sum = 0;
            for (int k = 0; k < v.m_points; k++)
            {
                double mag = v.Get(k).Magnitude;
                sum += mag * mag;
            }
            Set(0, sum);
        }

        /// <summary>
        /// Sample 0 = the root mean square of |v|.
        /// </summary>
        public void Stat_RMS(DspVector v)
        {
            Stat_MagSquareSum(v);
            Set(0, Math.Sqrt(Get(0).Real / v.m_points));
        }

        private Complex Get(int k)
        {
            return m_isComplex ? new Complex(m_data[m_offset + 2 * k], m_data[m_offset + 2 * k + 1]) : m_data[m_offset + k];
        }

        private void Set(int k, Complex value)
        {
            if (m_isComplex)
            {
                m_data[m_offset + 2 * k] = value.Real;
                m_data[m_offset + 2 * k + 1] = value.Imaginary;
            }
            else
            {
                m_data[m_offset + k] = value.Real;
            }
        }

        private void Map(Func<Complex, Complex> f)
        {
            for (int k = 0; k < m_points; k++)
            {
                Set(k, f(Get(k)));
            }
        }

        private void Binary(DspVector a, DspVector b, Func<Complex, Complex, Complex> f)
        {
            for (int k = 0; k < m_points; k++)
            {
                Set(k, f(a.Get(k), b.Get(k)));
            }
        }
    }
}
