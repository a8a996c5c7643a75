/*
 * Finds where a known chirp sits inside a complex signal and fits the taps that map that chirp
 * onto the received samples. The constructor builds the ideal chirp, a constraint matrix and a
 * Cholesky-factored Hermitian chirp matrix; afterwards CoarseAdjust finds the start sample,
 * FineAdjust or CrossCorrelateSignal fills m_corrV, SolveTaps turns that correlation into taps,
 * and CalculateNoise rebuilds the chirp from the taps to measure SNR and phase noise. m_start,
 * m_corrV and m_maxTap carry state between these calls. Since m_maxTap is zero until SetMaxTap or
 * ZeroMaxTapOffset runs, one of them should precede any adjustment.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra.Factorization;
using MathNet.Numerics.LinearAlgebra.Complex;
using Agilent.SA.BackusDsp;
using Agilent.Common.MemoryManager;
using Agilent.Physics.AdvancedMath;
using Agilent.Physics.Logging;

namespace Agilent.Physics.Dsp
{
	public class ChirpFitHelper
	{
		private DspVector	m_chirpV;
		private DspVector	m_resultsV;
		/// <summary>
		/// Two doubles backing m_resultsV: the real and imaginary parts of a dot product, or a
		/// single statistic in element 0.
		/// </summary>
		private double[]	m_resultsBuffer;
		private Cholesky<Complex> m_chirpMatrix;
		private DenseVector m_constraintVector;
		private DenseVector m_corrV;

		private int	m_signalPoints;
		private int	m_order;
		private int     m_start;			
		private double	m_weight;
		private double	m_constraint;
		private double m_maxTap;
        private System.Diagnostics.TraceEventType m_primaryTraceLevel;
		
		public ChirpFitHelper(double beta, double offset, int points, int order, double weight, double constraint, ArraySegmentEx<double> chirpBuffer, System.Diagnostics.TraceEventType level)
		{
            m_primaryTraceLevel = level;

			m_signalPoints = points;
			if (order < 1)
			{
				throw new ArgumentOutOfRangeException("order needs to be at least 1.");
			}
			// Taps run over chirp shifts -order..+order, so order 3 gives 7 taps with the middle
			// tap at index 3.
			m_order = 2 * order + 1;
            m_corrV = new DenseVector(m_order);

			m_resultsBuffer = new double[2];
			m_resultsV = new DspVector(m_resultsBuffer, true);


			// The chirp is 2*order samples longer than the signal window so that every tap shift
			// still leaves a full m_signalPoints window.
			int totalPoints = m_signalPoints + 2 * order;
			m_weight = weight;
			// Converts the constraint from dB to linear amplitude, so -20 becomes 0.1.
			m_constraint = Math.Pow(10, constraint/20);

			
			CreateIdealChirp(chirpBuffer, totalPoints, beta, offset);

			// Must run before CreateChirpMatrix, which adds this matrix in, and it also sets
			// m_constraintVector for SolveTaps.
			DenseMatrix Constraints = CreateConstraintMatrix(beta);

			CreateChirpMatrix(beta, offset, Constraints);
		}
		
		public DenseVector CrossCorrelateResult 
		{ 
			get { return m_corrV; }
		}

		public int Start
		{
			get { return m_start; }
			set { m_start = value; }
		}

		public int Points
		{
			get { return m_signalPoints; }
		}

		public ArraySegmentEx<double> ChirpBuffer
		{
			get { return m_chirpV.ArraySegmentDouble; }
		}

		/// <summary>
		/// Slides the middle-tap chirp over every start from 0 to signal.Points - m_signalPoints
		/// and keeps the start with the largest correlation magnitude; ties keep the earliest, and
		/// an all-zero signal leaves 0.
		/// </summary>
		public int CoarseAdjust(DspVector signal)
		{
			int middleTap = m_order >> 1;
			DspVector chirpV = CreateDspVector(m_chirpV, middleTap);
			double maxMag = 0;
			m_start = 0;		// reset any adjust we already have

			int points = signal.Points - m_signalPoints;	

			for (int start = 0; start <= points; start++)
			{
				DspVector signalV = CreateDspVector(signal, start);

				m_resultsV.Binary_DotProduct(chirpV, signalV);

				m_resultsV.Inplace_Magnitude();
				double currMag = m_resultsBuffer[0];
				if (currMag > maxMag)
				{
					maxMag = currMag;
					m_start = start;
				}
			}

			return m_start;
		}

		/// <summary>
		/// Succeeds when the first correlation needs no shift, or when the re-correlation at
		/// m_start + adjust needs none; m_start itself is not moved, and maxTap comes from the last
		/// correlation run.
		/// </summary>
		public bool FineAdjust(DspVector signal, out int adjust, out double maxTap)
		{
			int finalError = 0;
			adjust = CrossCorrelateSignal(signal, m_start, out maxTap) ;
			int start = m_start + adjust;

			if (adjust != 0)
			{
				// fine tune
				finalError = CrossCorrelateSignal(signal, start, out maxTap);

				if (finalError != 0)
				{
                    PhysicsTrace.Trace(m_primaryTraceLevel, "FineAdjust failure.");
				}

			}


            PhysicsTrace.Trace(m_primaryTraceLevel, string.Format("ChirpFitHelper::Fine Adjust start = {0}", start));
			return (finalError == 0);
		}


		public int CrossCorrelateSignal(DspVector signal, int start, out double currMaxTap)
		{
			// Clamps start so the window stays inside the signal.
			start = Math.Max(0, Math.Min(signal.Points - m_signalPoints, start));

			DspVector signalV = CreateDspVector(signal, start);

			double maxMag = 0;
			int maxLocation = 0; 

			for (int n = 0; n < m_order; n++)
			{
				DspVector chirpV = CreateDspVector(m_chirpV, n);
				m_resultsV.Binary_DotProduct(chirpV, signalV);

				m_corrV[n] = new Complex(m_resultsBuffer[0], m_resultsBuffer[1]);

				double currMag = m_corrV[n].Magnitude;
				if (currMag > maxMag)
				{
					maxMag = currMag;
					maxLocation = n;
				}
			}
			currMaxTap = CalculateFractionalMaxTap(maxLocation);
			// Example: m_maxTap 3.0 and a peak at 4.6 give Math.Round(-1.6) = -2 samples.
			int adjust = (int)Math.Round(m_maxTap - currMaxTap); 

            PhysicsTrace.Trace(m_primaryTraceLevel, string.Format("ChirpFitHelper::CrossCorrelateSignal MaxMag = {0:G5}, start = {1}, middleTap = {2:F3}", 
                maxMag, start, m_maxTap));
            PhysicsTrace.Trace(m_primaryTraceLevel, string.Format("ChirpFitHelper::CrossCorrelateSignal maxTap = {0:F3}, adjust = {1}",
                currMaxTap, adjust));
			return adjust;
		}

        /// <summary>
        /// Peaks at the first or last tap lack a neighbour on one side, so they keep their integer
        /// index; otherwise squared magnitudes of three neighbours feed the parabolic fit.
        /// </summary>
        private double CalculateFractionalMaxTap(int maxIndex)
        {
            double maxTapLocation;
			if (maxIndex > 0 && maxIndex < m_order - 1)
			{
				// find fractional tap offset using parabolic interpolation
				double mag0 = m_corrV[maxIndex-1].Magnitude;
				double mag02 = mag0 * mag0;
				double mag1 = m_corrV[maxIndex].Magnitude;
				double mag12 = mag1 * mag1;
				double mag2 = m_corrV[maxIndex+1].Magnitude;
				double mag22 = mag2 * mag2;

                double shift = PolynomialFit.FindParabolicPeak(mag02, mag12, mag22);
				maxTapLocation = maxIndex + shift;
			}
			else
			{
				maxTapLocation = maxIndex;
			}
            return maxTapLocation;
        }

        /// <summary>
        /// Reads m_corrV, so it must follow a CrossCorrelateSignal call.
        /// </summary>
        public void SetMaxTap()
        {
            int maxValueIndex = CrossCorrelateResult.AbsoluteMaximumIndex();
            m_maxTap = CalculateFractionalMaxTap(maxValueIndex);
        }

        public void ZeroMaxTapOffset()
        {
			int middleTap = m_order >> 1;
			m_maxTap = middleTap;
        }

		public DenseVector SolveTaps(DenseVector crossCorrelateResult)
		{
			// Cloned so the caller's correlation vector is left unchanged.
			DenseVector vec = (DenseVector)crossCorrelateResult.Clone();

			int middleTap = m_order >> 1;
			// Scales the correlation so its middle element becomes m_signalPoints, the scale at
			// which m_constraintVector was built; vec[middleTap] must be nonzero. The solved taps
			// are divided back to the input scale.
			Complex denom = m_signalPoints / vec[middleTap];
			vec = (DenseVector)(denom * vec + m_constraintVector);

            DenseVector coefficients = (DenseVector)m_chirpMatrix.Solve(vec);

            coefficients = coefficients / denom;

			return coefficients;
		}

		public void CalculateNoise(DspVector signal, int adjust, DenseVector taps, bool generateErrorVectors, int sz, out double snr, out double phaseNoise, out double[] magError, out double[] phaseError)
		{
			snr = 0;
			phaseNoise = 0;
			magError = null;
			phaseError = null;

			// Two doubles per complex point; both segments go back through ClearSegment at the
			// end.
			DspVector reconstructed = new DspVector(MemoryManager.GetSegmentDouble(m_signalPoints << 1), true);
			DspVector temp = new DspVector(MemoryManager.GetSegmentDouble(m_signalPoints << 1), true);

			temp.Inplace_Zero();
			double tapMagnitudeSquareSum = 0;
			// temp accumulates conjugated chirp shifts weighted by the taps, which is the modelled
			// received signal.
			for (int n = 0; n < m_order; n++)
			{
				reconstructed.Unary_SubVector(m_chirpV, n, m_signalPoints);
				reconstructed.Inplace_Conjugate();
				reconstructed.Inplace_ComplexScale(taps[n].Real, taps[n].Imaginary);
				temp.Binary_Add(temp, reconstructed);

				tapMagnitudeSquareSum += taps[n].Real * taps[n].Real + taps[n].Imaginary * taps[n].Imaginary;
			}

			tapMagnitudeSquareSum *= m_signalPoints;

			int start = Math.Max(0, Math.Min(signal.Points - m_signalPoints, m_start + adjust));
			reconstructed.Unary_SubVector(signal, start, m_signalPoints);
			reconstructed.Binary_Subtract(reconstructed, temp);
			// measure the noise by comparing the received signal with the reconstructed -- they should be the same
            m_resultsV.Stat_MagSquareSum(reconstructed);
			double noise = m_resultsBuffer[0];

			// SNR in dB: tap power times window length over the residual power left after
			// subtracting the model.
			snr = 10 * Math.Log10(tapMagnitudeSquareSum / noise);

			// calculate phase noise
			reconstructed.Unary_SubVector(signal, start, m_signalPoints);
			reconstructed.Binary_Divide(temp, reconstructed);

			if (generateErrorVectors)
			{
				// Picks sz evenly spaced samples and needs sz of at least 2; for 1001 points and
				// sz 11 the stride is 100, giving samples 0, 100, ..., 1000.
				int stride = (m_signalPoints-1) / (sz - 1);
				magError = new double[sz];
				phaseError= new double[sz];

				for (int k = 0, pos = 0; k < m_signalPoints && pos < sz; k += stride, pos++)
				{
					// A base-two log in degrees splits each ratio into log2 of its magnitude and
					// its phase angle in degrees.
					Agilent.CommonBaseband.DspLib.Complex v = new Agilent.CommonBaseband.DspLib.Complex(reconstructed.ArraySegmentDouble[2 * k], reconstructed.ArraySegmentDouble[2 * k + 1]).Log(Agilent.CommonBaseband.DspLib.Complex.LogBase.Two, Agilent.CommonBaseband.DspLib.Complex.LogAngle.Degree);

					magError[pos] = v.re;
					phaseError[pos] = v.im;
				}
			}

			reconstructed.Inplace_Phase();
			m_resultsV.Stat_RMS(reconstructed);
			// RMS phase is in radians, so it is converted to degrees.
			phaseNoise = m_resultsBuffer[0] * 180 / Math.PI;

			MemoryManager.ClearSegment(reconstructed.ArraySegmentDouble);
			MemoryManager.ClearSegment(temp.ArraySegmentDouble);
		}

        public Complex NormalizeCoefficient()
        {
            int middleTap = m_order >> 1;
            // Multiplying by this unit value rotates the middle correlation tap to zero phase.
            return Complex.FromPolarCoordinates(1, -m_corrV[middleTap].Phase);
        }

		private void CreateIdealChirp(ArraySegmentEx<double> chirpBuffer, int corrPoints, double beta, double offset)
		{
			int chirpPoints = corrPoints << 1;

			ArraySegmentEx<double> chirpSegment;

			if (chirpBuffer != null && chirpBuffer.Count >= chirpPoints)
			{
				chirpSegment = chirpBuffer;
			}
			else
			{
				chirpSegment = MemoryManager.GetSegmentDouble(chirpPoints);
			}
		
			m_chirpV = new DspVector(chirpSegment, true);
			m_chirpV.Points = corrPoints;

			// start at a guess for the start time of the ideal impulse
			double t = -(corrPoints-1)/2.0 - offset;

			// Samples are interleaved I/Q: the real slot gets 0 and the imaginary slot gets the
			// phase -beta*t^2 before Inplace_Exp.
			for (int indexI = 0, indexQ = 1; indexI < chirpPoints; indexI+=2, indexQ+=2, ++t)
			{
				chirpSegment[indexI] = 0.0;
				chirpSegment[indexQ] = -beta * t * t;
			}

			m_chirpV.Inplace_Exp();
		}


		private void CreateChirpMatrix(double beta, double offset, DenseMatrix Constraints)
		{
			DenseMatrix R = new DenseMatrix(m_order);
			int middleTap = m_order >> 1;

			for (int i = 0; i < m_order; i++)
			{
				int i1 = i - middleTap;
                // Only the lower triangle and diagonal are computed; the upper triangle is
                // mirrored as conjugates, which keeps R Hermitian as Cholesky requires. Each j
                // writes distinct cells, so the parallel loop shares no element.
                Parallel.For(0, i + 1, j =>
				{
					if (j == i)
					{
                        R[i, i] = Constraints[i, i] + m_signalPoints;
					}
					else
					{
						int k = j - middleTap;
						double omega = 2.0 * beta * (i1 - k);
						Complex z = Complex.Exp(Complex.ImaginaryOne * (beta * (k * k - i1 * i1) + omega * offset));

                        // Off-diagonal terms are the chirp shifts' overlap over the window: a
                        // Dirichlet kernel at the difference frequency times a phase term.
                        R[i, j] = Constraints[i, j] + CSinc(omega, m_signalPoints) * z;
                        R[j, i] = Complex.Conjugate(R[i, j]);
					}
                });
            }

			// The condition number is costly, so it is only computed when this trace level is
			// enabled.
			if (((int)m_primaryTraceLevel & (int)PhysicsTrace.TraceLevel) != 0)
			{
                PhysicsTrace.Trace(m_primaryTraceLevel, string.Format("Chirp Matrix Condition = {0:E6}", R.ConditionNumber().Magnitude));
			}

			m_chirpMatrix = R.Cholesky();
		}

		private DenseMatrix CreateConstraintMatrix(double beta)
		{
			double n1 = beta * (m_signalPoints-1) / Math.PI;
			// Example: 7 taps and n1 = 0.2 give ceil(0.7) = 1, so 7 - 1 - 2 = 4 constraints. The
			// count is always even, so rows are filled in conjugate pairs, and it may go negative.
			int numConstraints = m_order - 1 - 2 * ((int)Math.Ceiling(n1/2 * m_order));	// no constraints at the synthetic chirp rate

			DenseMatrix C;
			if (numConstraints > 1)
			{
				C = new DenseMatrix(numConstraints, m_order);

				double omega = 2 * Math.PI / m_order;

				int middleTap = m_order >> 1;

				// Each pair constrains one frequency and its conjugate, starting at the highest
				// tap frequency and stepping down.
				for (int i = 0, freq = middleTap; i < numConstraints; i+=2, freq--)
				{
					for (int n = -middleTap, col = 0; n <= middleTap; n++, col++)
					{
						Complex val = Complex.Exp(Complex.ImaginaryOne * freq * n * omega);

						C[i, col] = val;
						C[i+1, col] = Complex.Conjugate(val);
					}
				}

				DenseVector constraintValues = DenseVector.Create(numConstraints, 1);
				m_constraintVector = m_weight * m_constraint * (DenseMatrix)C.ConjugateTranspose() * constraintValues;
				// Folds the constraints into the normal equations as weight*C^H*C, an m_order
				// square matrix.
				C = m_weight * (DenseMatrix)C.ConjugateTranspose() * C;
			}
			else
			{
				// With fewer than two constraints, zero matrix and vector leave R and SolveTaps
				// unconstrained.
				C = new DenseMatrix(m_order);
				m_constraintVector = new DenseVector(m_order);
			}

			return C;
		}


		private DspVector CreateDspVector(DspVector v, int offset)
		{
			DspVector vec = new DspVector(v.Data, v.IsComplex, m_signalPoints);

			if (v.IsComplex)
			{
				offset <<= 1;
			}

			vec.Offset = v.Offset + offset;

			return vec;
		}

		/// <summary>
		/// Dirichlet kernel sin(ωN/2)/sin(ω/2); at ω = 0 it returns its limit N.
		/// </summary>
		private static double CSinc(double omega, int N)
		{
			if (Math.Abs(omega) >= double.Epsilon)
			{
				return (Math.Sin(0.5 * omega * N)/Math.Sin(0.5 * omega));
			}
			else
			{
				return N;
			}
		}
	}
}
