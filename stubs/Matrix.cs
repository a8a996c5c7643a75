// Stand-in for Mapack's Matrix, an outside library that can't be had here: a small working
// replacement with only the members this library calls, solving through MathNet.Numerics.
using MathNet.Numerics.LinearAlgebra.Double;

namespace Mapack
{
    /// <summary>
    /// A dense matrix of doubles.
    /// </summary>
    public class Matrix
    {
        private double[,] m_data;

        /// <summary>
        /// A zeroed matrix of the given size.
        /// </summary>
        public Matrix(int rows, int columns)
        {
            m_data = new double[rows, columns];
        }

        /// <summary>
        /// The element at row, column.
        /// </summary>
        public double this[int row, int column]
        {
            get { return m_data[row, column]; }
            set { m_data[row, column] = value; }
        }

        /// <summary>
        /// Solves this * X = rhs: exactly for a square matrix, by least squares for more rows than columns.
        /// </summary>
        public Matrix Solve(Matrix rhs)
        {
            double[,] x = DenseMatrix.OfArray(m_data).Solve(DenseMatrix.OfArray(rhs.m_data)).ToArray();
            Matrix result = new Matrix(0, 0);
            result.m_data = x;
            return result;
        }
    }
}
