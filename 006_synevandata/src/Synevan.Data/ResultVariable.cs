using Synevan.Parameters;
using Synevan.Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Synevan.Data
{
    /// <summary>Describes one result variable: its values at the points (or nodes) of a result block.</summary>
    public class ResultVariable
    {
        private double[] values;
        private ResultRange range;

        #region Properties

        /// <summary>Name of the variable.</summary>
        public string Name { get; set; }

        /// <summary>Kind of the variable (scalar, vector components, reference...).</summary>
        public EResVarType Type { get; set; }

        /// <summary>Category (result set group or material type) of the variable.</summary>
        public string Category { get; set; }

        /// <summary>Units postfix of the variable, e.g. " (kPa)".</summary>
        public string Units { get; set; }

        /// <summary>Values of the variable, indexed by point (or by node when the set is averaged).</summary>
        public double[] Values
        {
            get { return values; }
            set
            {
                values = value;
                // Clearing the cache makes the next read of Range rebuild it from the new array.
                // Writing into the array in place does not clear it, so Range would keep the old
                // extremes.
                range = null;
            }
        }

        /// <summary>Component variables that a vector or tensor variable is built from.</summary>
        public List<ResultVariable> Refs { get; set; }

        /// <summary>Shapes where the variable has no meaning and is drawn grey.</summary>
        public HashSet<SynevanShape> GrayedFaces { get; private set; }

        /// <summary>Range of the values (NaN values are left out); formed when first asked for after the values are set.</summary>
        public ResultRange Range
        {
            // Built on first read and kept until Values is set again. A null array gives the empty
            // range (0, 0, 0).
            get { return range ?? (range = ResultRange.FromValues(values ?? new double[0])); }
        }

        #endregion Properties

        /// <summary>Creates a result variable.</summary>
        /// <param name="name">Name of the variable.</param>
        /// <param name="type">Kind of the variable.</param>
        /// <param name="category">Category of the variable.</param>
        /// <param name="units">Units postfix.</param>
        public ResultVariable(string name, EResVarType type, string category = null, string units = null)
        {
            Name = name;
            Type = type;
            Category = category;
            Units = units;
            // Set through the property, so the range cache starts cleared.
            Values = new double[0];
            GrayedFaces = new HashSet<SynevanShape>();
        }

        /// <summary>
        /// Fills the values with the distribution of the material parameter named by this variable
        /// (its filtered display name) over the materials of type <see cref="Category"/>.
        /// Points of shapes of other materials get NaN and the shapes are greyed.
        /// </summary>
        /// <param name="results">Results of the stage.</param>
        /// <param name="resType">Result block the values belong to.</param>
        public void BuildMatParameterDistribution(StageResults results, EResType resType)
        {
            // With no block of this type, the values and greyed shapes stay as they were.
            if (!results.ContainsKey(resType))
                return;

            ResultBlock block = results[resType];
            // Null points give a zero-length array. Every simplex index then falls outside it and
            // is skipped.
            Point[] points = block.Points ?? new Point[0];
            var values = new double[points.Length];
            // NaN marks points that no material of this category covers. FromValues leaves NaN
            // out, so these points do not pull the range toward zero.
            for (int i = 0; i < values.Length; i++)
                values[i] = double.NaN;

            foreach (var shapeResult in block.ShapeResults)
            {
                Material material = shapeResult.Key.GetMaterial();
                // The parameter is looked up only when the material's type name equals Category.
                // Any other material gives null, and its shape is greyed.
                SynevanProperty property = material != null && material.MaterialTypeName != null &&
                                           material.MaterialTypeName.Name == Category && material.Parameters != null
                    ? material.Parameters.GetPropertyByDisplayName(Name, true)
                    : null;
                if (property == null || shapeResult.Value.Simplexes == null)
                {
                    // GrayedFaces is never cleared here, so a second call adds to the shapes
                    // greyed before.
                    GrayedFaces.Add(shapeResult.Key);
                    continue;
                }

                object value = property.GetValue(property);
                int[,] simplexes = shapeResult.Value.Simplexes;
                for (int i = 0; i < simplexes.GetLength(0); i++)
                {
                    for (int j = 0; j < simplexes.GetLength(1); j++)
                    {
                        // A point shared by simplexes of several shapes keeps the value of the
                        // last shape visited.
                        int p = simplexes[i, j];
                        // Indexes outside the point list are skipped rather than throwing.
                        if (p < 0 || p >= values.Length)
                            continue;
                        // A MaterialParameter is evaluated at each point's coordinates, so the
                        // value can vary over a shape. Other values are converted with invariant
                        // culture. A null value leaves the point NaN.
                        if (value is MaterialParameter)
                            values[p] = ((MaterialParameter)value).GetValue(new[] { points[p].X, points[p].Y });
                        else if (value != null)
                            values[p] = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    }
                }
            }

            // Assigned through the property so the range cached from the old values is dropped.
            Values = values;
        }

        public override string ToString()
        {
            // Units carries its own leading space, e.g. "Stress" + " (kPa)" gives "Stress (kPa)".
            return Name + (Units ?? "");
        }
    }

    /// <summary>
    /// Range of the values of a result variable: the extremes of the data and the range shown,
    /// which <see cref="SetRange"/> may change (e.g. to the values of the shapes drawn, found through
    /// <see cref="LowerValue"/> and <see cref="UpperValue"/>).
    /// </summary>
    public class ResultRange
    {
        /// <summary>Lower bound of the range shown.</summary>
        public double MinimumValue { get; private set; }

        /// <summary>Upper bound of the range shown.</summary>
        public double MaximumValue { get; private set; }

        /// <summary>Smallest value found in the data.</summary>
        public double DataMinimumValue { get; private set; }

        /// <summary>Largest value found in the data.</summary>
        public double DataMaximumValue { get; private set; }

        /// <summary>Mean of the values found in the data.</summary>
        public double AverageValue { get; private set; }

        /// <summary>Smallest value collected so far for a new range (double.MaxValue when none).</summary>
        public double LowerValue { get; set; }

        /// <summary>Largest value collected so far for a new range (double.MinValue when none).</summary>
        public double UpperValue { get; set; }

        /// <summary>Width of the range shown.</summary>
        public double TotalRange
        {
            get { return MaximumValue - MinimumValue; }
        }

        /// <summary>Creates a range from the extremes and mean of the data.</summary>
        public ResultRange(double minimum, double maximum, double average)
        {
            // The range shown starts equal to the data extremes until SetRange changes it.
            MinimumValue = DataMinimumValue = minimum;
            MaximumValue = DataMaximumValue = maximum;
            AverageValue = average;
            // Started inverted so that the first value collected with Math.Min/Math.Max replaces
            // them.
            LowerValue = double.MaxValue;
            UpperValue = double.MinValue;
        }

        /// <summary>Sets the range shown.</summary>
        public void SetRange(double minimum, double maximum)
        {
            MinimumValue = minimum;
            MaximumValue = maximum;
        }

        /// <summary>Range of a list of values, NaN values left out.</summary>
        public static ResultRange FromValues(IEnumerable<double> values)
        {
            // Inverted start, as in the constructor. Example: {2, NaN, 4} gives min 2, max 4,
            // average 6 / 2 = 3.
            double min = double.MaxValue, max = double.MinValue, sum = 0;
            int count = 0;
            foreach (double v in values)
            {
                if (double.IsNaN(v))
                    continue;
                min = Math.Min(min, v);
                max = Math.Max(max, v);
                sum += v;
                count++;
            }
            // Empty or all-NaN input gives 0, 0, 0 instead of the inverted start values.
            return count == 0 ? new ResultRange(0, 0, 0) : new ResultRange(min, max, sum / count);
        }

        /// <summary>Smallest range that holds both ranges (e.g. of the components of a vector).</summary>
        public static ResultRange Combine(ResultRange one, ResultRange two)
        {
            // The other range object itself is returned, not a copy, so SetRange on the result
            // changes that source range.
            if (one == null) return two;
            if (two == null) return one;
            // The average is the plain mean of the two averages, not weighted by counts. Averages
            // 1 (of 10 values) and 3 (of 2 values) give 2.
            var range = new ResultRange(Math.Min(one.DataMinimumValue, two.DataMinimumValue), Math.Max(one.DataMaximumValue, two.DataMaximumValue),
                0.5 * (one.AverageValue + two.AverageValue));
            // The range shown is the union of both ranges shown, independent of the data extremes.
            range.SetRange(Math.Min(one.MinimumValue, two.MinimumValue), Math.Max(one.MaximumValue, two.MaximumValue));
            return range;
        }
    }

    /// <summary>A named set of result variables of a result block.</summary>
    public class ResultSet
    {
        /// <summary>Name of the set.</summary>
        public string Name { get; set; }

        /// <summary>True when the values are averaged at the nodes (indexed through <see cref="ResultBlock.Indexes"/>).</summary>
        public bool Averaged { get; set; }

        /// <summary>Units postfix common to the variables, or null.</summary>
        public string Units { get; set; }

        /// <summary>Variables of the set by their position.</summary>
        public Dictionary<int, ResultVariable> Variables { get; set; }

        /// <summary>Creates an empty result set.</summary>
        public ResultSet(string name)
        {
            Name = name;
            Variables = new Dictionary<int, ResultVariable>();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>Extensions of <see cref="StageResults"/>.</summary>
    public static class StageResultsExtensions
    {
        /// <summary>
        /// Builds the distribution of a material parameter over a result block.
        /// </summary>
        /// <param name="results">Results of the stage.</param>
        /// <param name="resType">Result block.</param>
        /// <param name="displayName">Filtered display name of the parameter.</param>
        /// <param name="materialType">Name of the material type.</param>
        public static ResultVariable GetMatParameterDistribution(this StageResults results, EResType resType, string displayName, string materialType)
        {
            var variable = new ResultVariable(displayName, EResVarType.Scalar, materialType);
            variable.BuildMatParameterDistribution(results, resType);
            return variable;
        }
    }
}
