// Stand-in for Agilent.CommonBaseband.DspLib.Complex, an outside library that can't be had here:
// a small working replacement with only the members this library calls.
using System;

namespace Agilent.CommonBaseband.DspLib
{
    /// <summary>
    /// A complex number held as its real and imaginary parts.
    /// </summary>
    public struct Complex
    {
        /// <summary>
        /// The real part.
        /// </summary>
        public double re;

        /// <summary>
        /// The imaginary part.
        /// </summary>
        public double im;

        /// <summary>
        /// The base of the logarithm taken by <see cref="Log"/>; each value is its base.
        /// </summary>
        public enum LogBase
        {
            Two = 2
        }

        /// <summary>
        /// The unit of the angle given by <see cref="Log"/>; each value is the units in half a turn.
        /// </summary>
        public enum LogAngle
        {
            Degree = 180
        }

        /// <summary>
        /// Construct a complex number from its parts.
        /// </summary>
        public Complex(double re, double im)
        {
            this.re = re;
            this.im = im;
        }

        /// <summary>
        /// A real number as a complex number.
        /// </summary>
        public static implicit operator Complex(double value)
        {
            return new Complex(value, 0);
        }

        /// <summary>
        /// The sum of two complex numbers.
        /// </summary>
        public static Complex operator +(Complex a, Complex b)
        {
            return new Complex(a.re + b.re, a.im + b.im);
        }

        /// <summary>
        /// The product of two complex numbers.
        /// </summary>
        public static Complex operator *(Complex a, Complex b)
        {
            return new Complex(a.re * b.re - a.im * b.im, a.re * b.im + a.im * b.re);
        }

        /// <summary>
        /// The quotient of two complex numbers.
        /// </summary>
        public static Complex operator /(Complex a, Complex b)
        {
            double d = b.re * b.re + b.im * b.im;
            return new Complex((a.re * b.re + a.im * b.im) / d, (a.im * b.re - a.re * b.im) / d);
        }

        /// <summary>
        /// The complex conjugate.
        /// </summary>
        public Complex Conj()
        {
            return new Complex(re, -im);
        }

        /// <summary>
        /// The magnitude.
        /// </summary>
        public double Mag()
        {
            return Math.Sqrt(re * re + im * im);
        }

        /// <summary>
        /// e raised to a complex power.
        /// </summary>
        public static Complex Exp(Complex value)
        {
            double m = Math.Exp(value.re);
            return new Complex(m * Math.Cos(value.im), m * Math.Sin(value.im));
        }

        /// <summary>
        /// The logarithm: re is the log of the magnitude in the given base, im the angle in the given unit.
        /// </summary>
        public Complex Log(LogBase logBase, LogAngle angle)
        {
            return new Complex(Math.Log(Mag(), (double)logBase), Math.Atan2(im, re) * (double)angle / Math.PI);
        }
    }
}
