using System;
using System.Collections.Generic;
using System.Linq;

namespace Synevan.Numeric
{
    /// <summary>
    /// Statistics of the results of the runs of a stochastic analysis: range, mean, deviation, distribution and density.
    /// </summary>
    public class Stochastic
    {
        private readonly double low;  // lower end of the range the distribution functions cover
        private readonly double high; // upper end of the range the distribution functions cover

        /// <summary>Gets the values taken into account, sorted.</summary>
        public double[] Value { get; private set; }

        /// <summary>Gets the mean of the values.</summary>
        public double Mean { get; private set; }

        /// <summary>Gets the (sample) standard deviation of the values.</summary>
        public double Deviation { get; private set; }

        /// <summary>Gets the smallest value.</summary>
        public double Min { get; private set; }

        /// <summary>Gets the largest value.</summary>
        public double Max { get; private set; }

        /// <summary>
        /// Collects the values (NaN and infinite values are left out).
        /// </summary>
        /// <param name="values">Values of the runs.</param>
        /// <param name="spread">Number of standard deviations either side of the mean that the distribution functions cover (within the range of the values).</param>
        /// <param name="scale">Factor the values are multiplied by.</param>
        public Stochastic(double[] values, double spread, double scale)
        {
            // Filtering happens before scaling and sorting, so Min and Max can be taken from the
            // ends of the sorted array.
            Value = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).Select(v => v * scale).OrderBy(v => v).ToArray();
            Mean = Value.Length > 0 ? Value.Average() : 0.0;
            // This is the sample deviation (n - 1); with one value it is 0. Example: {1, 2, 3}
            // gives mean 2 and deviation sqrt(2 / 2) = 1.
            Deviation = Value.Length > 1 ? Math.Sqrt(Value.Sum(v => (v - Mean) * (v - Mean)) / (Value.Length - 1)) : 0.0;
            Min = Value.Length > 0 ? Value[0] : 0.0;
            Max = Value.Length > 0 ? Value[Value.Length - 1] : 0.0;
            // The range is clipped to the data. Example: mean 10, deviation 2, spread 3 gives [4,
            // 16], narrowed to [Min, Max].
            low = Math.Max(Min, Mean - spread * Deviation);
            high = Math.Min(Max, Mean + spread * Deviation);
        }

        /// <summary>
        /// Returns the cumulative distribution at points evenly spaced over the range of the distribution: { x, P(X &lt;= x) }.
        /// </summary>
        public IEnumerable<double[]> FormCDF(int points)
        {
            if (Value.Length == 0 || points < 1)
                yield break;
            for (int i = 0; i < points; i++)
            {
                // A single point is placed at high to avoid dividing by zero. Example: low 0, high
                // 10, 5 points give 0, 2.5, 5, 7.5, 10.
                double x = points == 1 ? high : low + (high - low) * i / (points - 1);
                int count = Value.Count(v => v <= x);
                yield return new[] { x, (double)count / Value.Length };
            }
        }

        /// <summary>
        /// Returns a histogram in equal bins over the range of the distribution: { bin start, bin end, density }
        /// (relative frequency when not normalized); values outside the range count in the first or last bin.
        /// </summary>
        public IEnumerable<double[]> FormPDF(int bins, bool normalized = true)
        {
            if (Value.Length == 0 || bins < 1)
                yield break;
            double width = (high - low) / bins;
            for (int i = 0; i < bins; i++)
            {
                double x1 = low + width * i, x2 = i == bins - 1 ? high : low + width * (i + 1);
                // Bins are half-open [x1, x2), except the last, which includes high. The first bin
                // has no lower bound and the last no upper bound, so values outside [low, high]
                // fall into them.
                int count = Value.Count(v => (i == 0 || v >= x1) && (i == bins - 1 || v < x2));
                double frequency = (double)count / Value.Length;
                // The density times the width gives the relative frequency. Example: 4 of 10
                // values in a bin of width 0.5 gives 0.4 / 0.5 = 0.8. A zero width (all values
                // equal) falls back to the frequency.
                yield return new[] { x1, x2, normalized && width > 0 ? frequency / width : frequency };
            }
        }
    }
}
