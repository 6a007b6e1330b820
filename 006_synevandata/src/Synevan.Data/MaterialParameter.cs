using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Synevan.Numeric;

namespace Synevan.Data
{
    /// <summary>
    /// A material parameter that may vary in space and be random: one <see cref="MaterialParameterData"/> per dependency.
    /// Its value at a point is the spatial value (constant, gradient, profile or map) times the random intensity, if any,
    /// limited to [<see cref="Min"/>, <see cref="Max"/>].
    /// </summary>
    public class MaterialParameter : ICloneable
    {
        /// <summary>Gets the data of each dependency.</summary>
        public Dictionary<EMaterialParameterDependency, MaterialParameterData> Data { get; private set; }

        /// <summary>Gets or sets the smallest admissible value.</summary>
        public double Min { get; set; }

        /// <summary>Gets or sets the largest admissible value.</summary>
        public double Max { get; set; }

        public MaterialParameter()
        {
            Min = double.NegativeInfinity;
            Max = double.PositiveInfinity;
            Data = new Dictionary<EMaterialParameterDependency, MaterialParameterData>();
            // There is one data object per dependency, so Data[Space] and Data[Random] are always
            // present. The check skips enum names that share a value, which GetValues lists twice.
            foreach (EMaterialParameterDependency dependency in Enum.GetValues(typeof(EMaterialParameterDependency)))
                if (!Data.ContainsKey(dependency))
                    Data[dependency] = new MaterialParameterData();
        }

        /// <summary>
        /// Returns the value of the parameter at a point (x, y).
        /// </summary>
        public double GetValue(double[] point)
        {
            // Example: a spatial value of 20 with a Normal intensity of 1.1 at the point gives 22,
            // which is then clamped, e.g. to a Max of 21.
            double value = Data[EMaterialParameterDependency.Space].GetValue(point);
            var random = Data[EMaterialParameterDependency.Random];
            // A Constant (the default) or any other random type leaves the spatial value unscaled.
            if (random.Type == EMaterialParameterType.Normal || random.Type == EMaterialParameterType.LogNormal)
                value *= random.GetValue(point);
            // With the default infinite bounds, this clamp changes nothing.
            return Math.Min(Max, Math.Max(Min, value));
        }

        /// <summary>
        /// Scales the values by a factor and the coordinates by a length factor.
        /// </summary>
        /// <param name="factor">Factor on the values.</param>
        /// <param name="length">Factor on the coordinates.</param>
        public void Scale(double factor, double length)
        {
            // Distinct makes a data object stored under two dependencies scale only once.
            foreach (var data in Data.Values.Distinct())
                data.Scale(factor, length);
            // Infinite bounds mean no bound and stay that way; scaling them by zero would give
            // NaN, and by a negative factor would flip their sign.
            if (!double.IsInfinity(Min)) Min *= factor;
            if (!double.IsInfinity(Max)) Max *= factor;
        }

        public object Clone()
        {
            // The new parameter already holds fresh data for every dependency, and each is
            // replaced by a copy. A data object shared between dependencies thus becomes separate
            // copies.
            var clone = new MaterialParameter { Min = Min, Max = Max };
            foreach (var key in Data.Keys.ToList())
                clone.Data[key] = (MaterialParameterData)Data[key].Clone();
            return clone;
        }

        public override string ToString()
        {
            // This shows the Space constant even when the value comes from a gradient, profile or
            // map.
            return Data[EMaterialParameterDependency.Space].Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The data of one dependency of a material parameter: how its value is interpolated
    /// (<see cref="Type"/>) and the values to interpolate, possibly read from a linked file.
    /// </summary>
    public class MaterialParameterData : ICloneable
    {
        private double[][] linkedColumns; // columns of the linked file while it is loaded

        /// <summary>Gets or sets how the value is obtained.</summary>
        public EMaterialParameterType Type { get; set; }

        /// <summary>Gets or sets the constant value (the mean for random intensities).</summary>
        public double Value { get; set; }

        /// <summary>Gets or sets the change of the value per unit depth (Gradient type).</summary>
        public double Gradient { get; set; }

        /// <summary>Gets or sets the level at which a gradient value equals <see cref="Value"/>.</summary>
        public double ReferenceLevel { get; set; }

        /// <summary>Gets or sets the standard deviation (random intensities).</summary>
        public double Deviation { get; set; }

        /// <summary>Gets or sets the profile: value as a function of the vertical coordinate.</summary>
        public FunctionParameter Profile { get; set; }

        /// <summary>Gets or sets the map: value as a function of both coordinates.</summary>
        public FunctionParameter Map { get; set; }

        /// <summary>Gets the random field of the intensity.</summary>
        public RandomField Random { get; private set; }

        /// <summary>Gets or sets the file the profile or map values are linked to, or null.</summary>
        public CsvImportParameters Import { get; set; }

        /// <summary>Gets whether the profile or map is read from a linked file.</summary>
        public bool IsLinked
        {
            get { return Import != null && !string.IsNullOrEmpty(Import.LinkedFilename); }
        }

        /// <summary>Gets the first value column of the linked file (0-based).</summary>
        public int FirstColumn { get; private set; }

        /// <summary>Gets the last value column of the linked file (0-based).</summary>
        public int LastColumn { get; private set; }

        public MaterialParameterData()
        {
            Type = EMaterialParameterType.Constant;
            Random = new RandomField();
        }

        /// <summary>Makes the data a constant value.</summary>
        public void SetParameterValue(double value)
        {
            Type = EMaterialParameterType.Constant;
            Value = value;
        }

        /// <summary>
        /// Returns the value at a point (x, y); a random intensity returns mean + deviation * field (log-normal: its exponential form).
        /// </summary>
        public double GetValue(double[] point)
        {
            switch (Type)
            {
                case EMaterialParameterType.Gradient:
                    // point[1] is the vertical coordinate, and below ReferenceLevel the value
                    // grows by Gradient per unit depth. Example: Value 10, Gradient 2,
                    // ReferenceLevel 0 and y = -5 give 20.
                    return Value + Gradient * (ReferenceLevel - point[1]);
                case EMaterialParameterType.Profile:
                    return Profile.GetValue(new[] { point[1] });
                case EMaterialParameterType.Map:
                    return Map.GetValue(new[] { point[0], point[1] });
                case EMaterialParameterType.Normal:
                    // The field has unit variance, so Deviation is the standard deviation of the
                    // result.
                    return Value + Deviation * Random.GetValue(point);
                case EMaterialParameterType.LogNormal:
                    {
                        // Converts the mean and deviation to those of the underlying normal so
                        // that the result's mean is Value. Example: Value 10 and Deviation 5 give
                        // s2 = ln 1.25 ≈ 0.223 and a median of 10·e^(-0.112) ≈ 8.94. Value must be
                        // positive; Math.Log of a negative value gives NaN.
                        double s2 = Math.Log(1 + Deviation * Deviation / (Value * Value));
                        return Math.Exp(Math.Log(Value) - 0.5 * s2 + Math.Sqrt(s2) * Random.GetValue(point));
                    }
                default:
                    // Constant and any other type give Value.
                    return Value;
            }
        }

        /// <summary>
        /// Returns the largest value the data gives.
        /// </summary>
        public double MaxValue()
        {
            switch (Type)
            {
                case EMaterialParameterType.Profile:
                    // An empty or missing profile or map falls back to Value.
                    return Profile != null && Profile.Values != null && Profile.Values.Length > 0 ? Profile.Values.Max() : Value;
                case EMaterialParameterType.Map:
                    return Map != null && Map.Values != null && Map.Values.Length > 0 ? Map.Values.Max() : Value;
                case EMaterialParameterType.Gradient:
                    return Gradient > 0 ? double.PositiveInfinity : Value; // grows without bound with depth
                default:
                    return Value;
            }
        }

        /// <summary>
        /// Reads the linked file: the first column (profile) or the first two columns (map) are coordinates,
        /// the value columns follow, one per run. The first value column is loaded.
        /// </summary>
        /// <param name="message">The reason when the file cannot be read.</param>
        /// <returns>True when the data was read.</returns>
        public bool LoadLinkedData(out string message)
        {
            message = null;
            // dim is the number of leading coordinate columns: 1 for a profile (y), 2 for a map
            // (x, y).
            int dim = Type == EMaterialParameterType.Map ? 2 : 1;
            // Any exception, including a missing file or a null Import, ends up in message with a
            // false result.
            try
            {
                using (var importer = new DataImporter(Import.LinkedFilename, Import))
                {
                    // Rows without at least one value column after the coordinates are dropped.
                    var rows = importer.Rows.Cast<object>().Where(r => DataImporter.GetColumnCount(r) > dim).ToList();
                    if (rows.Count == 0)
                    {
                        message = "The file holds no values.";
                        return false;
                    }
                    // count is the fewest columns of any kept row, so every column below it exists
                    // in every row. Example: a map file with rows of 5 and 4 columns gives count
                    // 4, with value columns 2 and 3.
                    int count = rows.Min(r => DataImporter.GetColumnCount(r));
                    // Columns are 0-based file columns. Custom is clipped to the value columns,
                    // and any other option takes only the first value column.
                    switch (Import.ColumnOption)
                    {
                        case CsvImportParameters.CsvColumnOption.All:
                            FirstColumn = dim;
                            LastColumn = count - 1;
                            break;
                        case CsvImportParameters.CsvColumnOption.Custom:
                            FirstColumn = Math.Max(dim, Import.ColumnFrom);
                            LastColumn = Math.Min(count - 1, Import.ColumnTo);
                            break;
                        default:
                            FirstColumn = LastColumn = dim;
                            break;
                    }
                    // Example: Custom 5 to 7 in a four-column map file gives 5 > 3 and fails.
                    if (LastColumn < FirstColumn)
                    {
                        message = "The file has no value column in the range asked for.";
                        return false;
                    }
                    // All columns are kept, coordinates included, so a column index equals a file
                    // column index.
                    linkedColumns = new double[count][];
                    for (int c = 0; c < count; c++)
                        linkedColumns[c] = rows.Select(r => DataImporter.GetCell(r, c)).ToArray();
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            // linkedColumns is set by now, so LoadColumn does not read the file again.
            LoadColumn(1);
            return true;
        }

        /// <summary>
        /// Loads the value column of the given run (1 = first value column) of the linked file into the profile or map.
        /// </summary>
        public void LoadColumn(int run)
        {
            string message;
            // The file is read on first use, and a failure becomes an IOException carrying the
            // reason.
            if (linkedColumns == null && !LoadLinkedData(out message))
                throw new IOException(message);

            // A run below 1 counts as 1, and runs past the last value column reuse it. Example:
            // with FirstColumn 1 and LastColumn 3, run 2 gives column 2 and run 5 gives column 3.
            int column = Math.Min(LastColumn, FirstColumn + Math.Max(run, 1) - 1);
            int dim = Type == EMaterialParameterType.Map ? 2 : 1;
            // Values is a copy, so changing the function's values leaves the loaded columns as
            // read.
            var function = new FunctionParameter
            {
                Points = Enumerable.Range(0, linkedColumns[0].Length)
                    .Select(i => dim == 2 ? new[] { linkedColumns[0][i], linkedColumns[1][i] } : new[] { linkedColumns[0][i] }).ToList(),
                Values = linkedColumns[column].ToArray()
            };
            function.Build(0.0, Import.LinkedFilename);
            // Every type but Map fills the profile.
            if (dim == 2) Map = function; else Profile = function;
        }

        /// <summary>
        /// Drops the data read from the linked file.
        /// </summary>
        public void ReleaseLinkedData()
        {
            // The next LoadColumn reads the file again.
            linkedColumns = null;
            if (Type == EMaterialParameterType.Map) Map = null; else Profile = null;
        }

        /// <summary>
        /// Scales the values by a factor and the coordinates by a length factor.
        /// </summary>
        public void Scale(double factor, double length)
        {
            Value *= factor;
            Deviation *= factor;
            // Gradient is value per length, so it takes factor / length. Example: factor 2 and
            // length 0.5 turn 4 into 16.
            Gradient *= factor / length;
            ReferenceLevel *= length;
            // Functions that are null or have no points are skipped.
            foreach (var function in new[] { Profile, Map }.Where(f => f != null && f.Points != null))
            {
                function.Points = function.Points.Select(p => p.Select(c => c * length).ToArray()).ToList();
                if (function.Values != null)
                    function.Values = function.Values.Select(v => v * factor).ToArray();
                // Only a function that was valid is rebuilt after scaling.
                if (function.IsValid)
                    function.Build(0.0, string.Empty);
            }
        }

        public object Clone()
        {
            // MemberwiseClone copies the scalars, the column range and the reference to the loaded
            // columns. Neither object writes into that array, because loading and releasing
            // replace the reference whole.
            var clone = (MaterialParameterData)MemberwiseClone();
            // The copy gets its own field, box and import settings, so changing the copy leaves
            // the original unchanged.
            clone.Random = Random.Clone();
            clone.Import = Import != null ? (CsvImportParameters)Import.Clone() : null;
            clone.Profile = CopyFunction(Profile);
            clone.Map = CopyFunction(Map);
            return clone;
        }

        private static FunctionParameter CopyFunction(FunctionParameter function)
        {
            if (function == null)
                return null;
            var copy = new FunctionParameter
            {
                Points = function.Points != null ? function.Points.Select(p => p.ToArray()).ToList() : null,
                Values = function.Values != null ? function.Values.ToArray() : null
            };
            // The copy is built only if the source was, so an unbuilt source yields an unbuilt
            // copy.
            if (function.IsValid)
                copy.Build(0.0, string.Empty);
            return copy;
        }
    }

    /// <summary>
    /// A stationary Gaussian random field with zero mean and unit variance over a box,
    /// with a Gaussian correlation of length <see cref="CorrelationLength"/>.
    /// </summary>
    public class RandomField
    {
        private double[][] waves;   // wave vectors of the terms
        private double[] phases;    // phases of the terms
        private double[] weights;   // amplitudes of the terms

        /// <summary>Gets the region the field is evaluated over.</summary>
        public Box Box { get; private set; }

        /// <summary>Gets or sets the correlation length; zero means a tenth of the box diagonal.</summary>
        public double CorrelationLength { get; set; }

        /// <summary>Gets the seed the field was generated with.</summary>
        public int Seed { get; private set; }

        /// <summary>Gets the representation used.</summary>
        public ERandomField Representation { get; private set; }

        /// <summary>Gets whether the field is generated.</summary>
        public bool IsValid
        {
            get { return waves != null; }
        }

        public RandomField()
        {
            Box = new Box(2, null, null);
        }

        /// <summary>
        /// Generates the field.
        /// </summary>
        /// <param name="seed">Seed of the generator; zero takes a seed from the clock.</param>
        /// <param name="type">Representation: power spectrum (random wave numbers) or Karhunen-Loeve (Fourier modes of the box).</param>
        /// <param name="terms">Number of terms.</param>
        /// <param name="name">Name of the parameter, for error messages.</param>
        public void Build(int seed, ERandomField type, int terms, string name)
        {
            if (terms < 1)
                throw new ArgumentOutOfRangeException("terms", "Parameter " + name + ": the random field needs at least one term.");
            // A zero seed is replaced by a non-negative one from the clock. It is stored so that
            // Update can rebuild the same realisation.
            Seed = seed != 0 ? seed : Environment.TickCount & int.MaxValue;
            Representation = type;
            var generator = new System.Random(Seed);
            // A box whose bottom lies above its top along x counts as empty.
            bool empty = Box.Bot[0] > Box.Top[0];
            // The correlation length is the given one, else 1 for an empty box, else a tenth of
            // the diagonal (a diagonal of 50 gives 5). It is at least 1e-6 so the divisions below
            // stay finite.
            double length = CorrelationLength > 0 ? CorrelationLength : empty ? 1.0 : Math.Max(0.1 * Box.DiagLength, 1e-6);

            waves = new double[terms][];
            phases = new double[terms];
            weights = new double[terms];
            if (type == ERandomField.KarhunenLoeve)
            {
                // Modes of the box ordered by wave number, weighted by the spectral density of the correlation.
                double width = empty ? 10 * length : Math.Max(Box.Width, 1e-6), height = empty ? 10 * length : Math.Max(Box.Height, 1e-6);
                // side² - 1 ≥ terms, so enough modes remain after dropping the constant (0, 0)
                // mode. Example: terms 10 gives side 5, 24 modes, and the 10 lowest are kept.
                int side = (int)Math.Ceiling(Math.Sqrt(terms)) + 1;
                var modes = Enumerable.Range(0, side).SelectMany(i => Enumerable.Range(0, side).Select(j => new[] { Math.PI * i / width, Math.PI * j / height }))
                    .Where(k => k[0] + k[1] > 0).OrderBy(k => k[0] * k[0] + k[1] * k[1]).Take(terms).ToArray();
                // This is the spectral density of the correlation exp(-r²/L²) at each wave vector,
                // up to a constant; sum normalises it.
                double sum = modes.Sum(k => Math.Exp(-0.25 * length * length * (k[0] * k[0] + k[1] * k[1])));
                for (int t = 0; t < modes.Length; t++)
                {
                    waves[t] = modes[t];
                    phases[t] = 2 * Math.PI * generator.NextDouble();
                    // Amplitude is random normal and phase uniform. The squared weights have an
                    // expected sum of 2, and each cosine term contributes half its squared weight,
                    // so the variance is 1 on average.
                    weights[t] = Normal(generator) * Math.Sqrt(2 * Math.Exp(-0.25 * length * length * (modes[t][0] * modes[t][0] + modes[t][1] * modes[t][1])) / sum);
                }
                for (int t = modes.Length; t < terms; t++)
                    waves[t] = new double[2];
            }
            else
            {
                // Wave numbers drawn from the (Gaussian) power spectrum of the correlation.
                for (int t = 0; t < terms; t++)
                {
                    // Each wave component is normal with standard deviation √2/L, which makes the
                    // mean of cos(k·r) equal exp(-r²/L²), the correlation.
                    waves[t] = new[] { Normal(generator) * Math.Sqrt(2) / length, Normal(generator) * Math.Sqrt(2) / length };
                    phases[t] = 2 * Math.PI * generator.NextDouble();
                    // With equal weights √(2/terms), each term adds 1/terms to the variance, 1 in
                    // total.
                    weights[t] = Math.Sqrt(2.0 / terms);
                }
            }
        }

        /// <summary>
        /// Regenerates the field when the representation or the number of terms changed, or when asked to.
        /// </summary>
        /// <param name="type">Representation.</param>
        /// <param name="terms">Number of terms.</param>
        /// <param name="name">Name of the parameter, for error messages.</param>
        /// <param name="next">True to draw the next realisation (seed + 1).</param>
        public void Update(ERandomField type, int terms, string name, bool next)
        {
            // waves is read only once the field is valid. The seed is kept unless next is set, so
            // a rebuild gives the same field; next draws seed + 1.
            if (!IsValid || next || type != Representation || terms != waves.Length)
                Build(next ? Seed + 1 : Seed, type, terms, name);
        }

        /// <summary>
        /// Returns the value of the field at a point (x, y).
        /// </summary>
        public double GetValue(double[] point)
        {
            // An unbuilt field is 0, so a Normal intensity then equals its mean and a LogNormal
            // one its median.
            if (!IsValid)
                return 0.0;
            double value = 0.0;
            for (int t = 0; t < waves.Length; t++)
                value += weights[t] * Math.Cos(waves[t][0] * point[0] + waves[t][1] * point[1] + phases[t]);
            return value;
        }

        public RandomField Clone()
        {
            // The term arrays are shared, but Build always allocates new ones, so rebuilding one
            // copy leaves the other unchanged; the box is copied.
            var clone = (RandomField)MemberwiseClone();
            clone.Box = Box.Clone();
            return clone;
        }

        private static double Normal(System.Random generator)
        {
            // 1 - NextDouble lies in (0, 1], so Log(u1) stays finite even when NextDouble returns
            // 0. This is the Box–Muller transform.
            double u1 = 1.0 - generator.NextDouble(), u2 = generator.NextDouble();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }
    }
}
