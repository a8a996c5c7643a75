namespace Agilent.Physics.AdvancedMath
{
    /// <summary>
    /// Polynomial fits to sampled data.
    /// </summary>
    public static class PolynomialFit
    {
        /// <summary>
        /// Finds the vertex of the parabola through (-1, y0), (0, y1) and (1, y2).
        /// </summary>
        /// <returns>The offset of the vertex from the middle point.</returns>
        public static double FindParabolicPeak(double y0, double y1, double y2)
        {
            return 0.5 * (y0 - y2) / (y0 - 2 * y1 + y2);
        }
    }
}
