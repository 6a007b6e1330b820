using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Synevan.Numeric;
using Synevan.Shapes;
using Synevan.Localize;
using Synevan.Data;
using System.Globalization;
using Res = Synevan.Localize.Resources.Anl;

namespace WelviRel.Data
{
    /// <summary>
    /// Models the properties shown in the result window when right-clicking on a point
    /// </summary>
    public class PointResults2D : PointResultsBase
    {
        readonly StageResults Result;
        readonly EResType ResultType;
        readonly int Digits;

        /// <summary>
        /// Point under the mouse cursor
        /// </summary>
        [LocalizedCategory("Cat_General", ".")]
        [LocalizedDisplayName("Nme_Position", "")]
        public Point Position { get; private set; }

        /// <summary>
        /// Creates a new instance of this object
        /// </summary>
        public PointResults2D(StageResults result, EResType type, int digits)
        {
            // No null check is made here, so a null result only fails when CalculateResults first
            // indexes it.
            Result = result;
            ResultType = type;
            Digits = digits;
        }

        /// <summary>
        /// Calculates the values from the results
        /// </summary>
        /// <param name="position">Position at which the results are desired</param>
        /// <param name="selectedShape">The shape in which the mouse is located</param>
        public override void CalculateResults(object position, SynevanShape selectedShape)
        {
            // Holds the per-vertex weights that FindSimplex fills through ref. They are indexed in
            // the same order as the simplex nodes used for interpolation.
            double[] shp = null;
            // Unboxing throws if position is not a boxed Point.
            Position = (Point)position;

            // Get the mesh results if they are available
            ResultBlock meshBlock = Result[ResultType];

            // Retrieve mesh variables
            if (ResultType == EResType.Vertex ||
                (ResultType == EResType.Boundary || ResultType == EResType.Triangle) && selectedShape != null)
            {
                // If a shape is selected, only retrieve possible results from this shape
                // Otherwise, get possible results from all shapes.
                IEnumerable<SynevanShape> shapes;
                // The selected shape is used alone only when it has a search tree. The fallback to
                // all shapes with trees only matters for Vertex results, because Boundary and
                // Triangle later require sh == selectedShape.
                if (selectedShape != null && meshBlock.ShapeResults.ContainsKey(selectedShape) &&
                    meshBlock.ShapeResults[selectedShape].Trees != null)
                {
                    shapes = new List<SynevanShape>() { selectedShape };
                }
                else
                {
                    shapes = from shape in meshBlock.ShapeResults.Keys
                             where meshBlock.ShapeResults[shape].Trees != null
                             select shape;
                }

                // Loop over the shapes
                foreach (SynevanShape sh in shapes)
                {
                    // If this is the selected shape, or the position is contained in this shape, and results per vertex are requested
                    if ((ResultType == EResType.Vertex && sh.ContainsPoint(Position, 0)) ||
                        ((ResultType == EResType.Boundary || ResultType == EResType.Triangle) && (sh == selectedShape)))
                    {
                        // Project this point to the xy-plane
                        double[] pnt = sh.ProjectPoint(Position, true);

                        // Tolerance used by the simplex search
                        double tolerance = double.MaxValue;

                        // Obtain the simplex containing the point
                        TreeSimplex sim = Result[ResultType].ShapeResults[sh].Trees.FindSimplex(pnt, ref shp,
                            meshBlock.ShapeResults[sh].TreePoints, ref tolerance, null, pnt);

                        // If the point is not covered by a simplex, no mesh results are shown
                        if (sim == null || !(Vec.MinVal(shp) > -1e-6))
                        {
                            // A point outside the simplex, where some weight is at or below -1e-6,
                            // ends the whole shape loop instead of trying the next shape. The
                            // negated comparison also rejects a NaN minimum.
                            break;
                        }

                        // Retrieve properties from mesh block
                        foreach (KeyValuePair<string, ResultSet> resultSet in meshBlock.ResultSets.Where(s => s.Key != Res.Out_MaterialParameters))
                        {
                            // See if this result set is averaged
                            bool averaged = resultSet.Value.Averaged;

                            // Final stresses of boundary results are only shown for edges with a shear joint
                            if (ResultType == EResType.Boundary && resultSet.Key == Res.Out_FinalStresses &&
                                (!(selectedShape is Edge) || !selectedShape.ContainsFeature(typeof(ShearJoint))))
                                continue;

                            // Current category of the items in this result set
                            string currentCategory = null;

                            // Loop over the items in this result set
                            foreach (ResultVariable variable in resultSet.Value.Variables.Values)
                            {
                                // Only response results are shown for now
                                if (variable.Type != EResVarType.Response)
                                    continue;

                                // Wall object results
                                string c = variable.Category;
                                // These wall object categories appear only when the selected shape
                                // is an Edge carrying the matching feature. Without a selection
                                // they are always skipped.
                                if ((c == Res.Out_PlateForces || c == Res.Out_PlateTotalPressures || c == Res.Out_PlateWaterPressures) &&
                                    (!(selectedShape is Edge) || !selectedShape.ContainsFeature(typeof(Synevan.Data.Plate))))
                                    continue;
                                if ((c == Res.Out_GeogridForces || c == Res.Out_GeogridTotalPressures || c == Res.Out_GeogridWaterPressures) &&
                                     (!(selectedShape is Edge) || !selectedShape.ContainsFeature(typeof(Synevan.Data.GeoGrid))))
                                    continue;
                                if (c == Res.Out_ConnectorForces &&
                                    (!(selectedShape is Edge) || !selectedShape.ContainsFeature(typeof(Synevan.Data.Connector))))
                                    continue;
                                if (c == Res.Out_PileForces &&
                                    (!(selectedShape is Edge) || !selectedShape.ContainsFeature(typeof(Synevan.Data.Pile))))
                                    continue;
                                if (c == Res.Out_NailForces &&
                                    (!(selectedShape is Edge) || !selectedShape.ContainsFeature(typeof(Synevan.Data.Nail))))
                                    continue;

                                // Store category if new
                                if (variable.Category != currentCategory)
                                {
                                    // Add variable to the list
                                    AddValue(resultSet.Key + resultSet.Value.Units, variable.Category, null);

                                    // Store current category
                                    currentCategory = variable.Category;
                                }

                                // Interpolate the result from the simplex vertices using the shape functions
                                double value = sim.Nod.Select(t => averaged ? meshBlock.Indexes[t] : t)
                                    .Select((p, i) => variable.Values[p] * shp[i]).Sum();

                                // Add variable to the list
                                AddValue(resultSet.Key + resultSet.Value.Units,
                                         "  " + variable.Name + variable.Units, ToRoundedString(value));
                            }
                        }

                        // Only the first matching shape is evaluated
                        break;
                    }
                }
            }

            // This part runs whether or not a mesh simplex was found, and it may replace
            // meshBlock. Nodes prefer Interior, then Boundary. Edges prefer Boundary, then Vertex.
            // Faces use only Vertex. A block is chosen only if it holds non-empty integrals for
            // the shape; otherwise meshBlock stays Result[ResultType].
            if (selectedShape != null)
            {
                // Retrieve the block to read from (internal points have the priority...)
                if (selectedShape is Node &&
                    Result.ContainsKey(EResType.Interior) && Result[EResType.Interior].ShapeResults.ContainsKey(selectedShape) &&
                    Result[EResType.Interior].ShapeResults[selectedShape].Integrals != null && Result[EResType.Interior].ShapeResults[selectedShape].Integrals.Count > 0)
                {
                    meshBlock = Result[EResType.Interior];
                }
                else if (selectedShape is Node &&
                    Result.ContainsKey(EResType.Boundary) && Result[EResType.Boundary].ShapeResults.ContainsKey(selectedShape) &&
                    Result[EResType.Boundary].ShapeResults[selectedShape].Integrals != null && Result[EResType.Boundary].ShapeResults[selectedShape].Integrals.Count > 0)
                {
                    meshBlock = Result[EResType.Boundary];
                }
                else if (selectedShape is Edge &&
                    Result.ContainsKey(EResType.Boundary) && Result[EResType.Boundary].ShapeResults.ContainsKey(selectedShape) &&
                    Result[EResType.Boundary].ShapeResults[selectedShape].Integrals != null && Result[EResType.Boundary].ShapeResults[selectedShape].Integrals.Count > 0)
                {
                    meshBlock = Result[EResType.Boundary];
                }
                else if (selectedShape is Edge &&
                    Result.ContainsKey(EResType.Vertex) && Result[EResType.Vertex].ShapeResults.ContainsKey(selectedShape) &&
                    Result[EResType.Vertex].ShapeResults[selectedShape].Integrals != null && Result[EResType.Vertex].ShapeResults[selectedShape].Integrals.Count > 0)
                {
                    meshBlock = Result[EResType.Vertex];
                }
                else if (selectedShape is Face &&
                    Result.ContainsKey(EResType.Vertex) && Result[EResType.Vertex].ShapeResults.ContainsKey(selectedShape) &&
                    Result[EResType.Vertex].ShapeResults[selectedShape].Integrals != null && Result[EResType.Vertex].ShapeResults[selectedShape].Integrals.Count > 0)
                {
                    meshBlock = Result[EResType.Vertex];
                }
                
                // Retrieve integral results
                if (meshBlock.ShapeResults.ContainsKey(selectedShape) && meshBlock.ShapeResults[selectedShape].Integrals != null)
                {
                    foreach (string s in meshBlock.ShapeResults[selectedShape].Integrals.Keys)
                    {
                        string valResult = ToRoundedString(meshBlock.ShapeResults[selectedShape].Integrals[s]);
                        // Nodes report under point reactions and other shapes under boundary
                        // integrals. Entries are appended, so repeated names are not merged.
                        AddValue(selectedShape is Node? Res.Out_PointReactions : Res.Out_BoundaryIntegrals, s, valResult);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a new information line to the dictionary
        /// </summary>
        /// <param name="category">Category we want to add</param>
        /// <param name="name">Name of the property we want to add</param>
        /// <param name="value">Value of the property we want to add</param>
        void AddValue(string category, string name, string value)
        {
            // The list for a category is created on first use, and items keep their insertion
            // order.
            if (!ContainsKey(category))
                this[category] = new List<KeyValuePair<string, string>>();
            this[category].Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Converts a double so that the set number of decimals is shown
        /// </summary>
        /// <param name="value">Thing we want to convert to a string</param>
        /// <returns>The rounded string</returns>
        string ToRoundedString(double value)
        {
            // Math.Round rejects Digits outside 0 to 15 by throwing, and it rounds midpoints to
            // even, so with Digits 0 the value 2.5 becomes 2.
            value = Math.Round(value, Digits);
            double factor = Math.Pow(10, -Digits);
            // The second rounding snaps the value back onto an exact multiple of 10^-Digits. With
            // Digits 2, 3.14159 becomes 3.14, then 3.14 / 0.01 rounds to 314, and 314 * 0.01 gives
            // 3.14.
            double x = Math.Round(value / factor, 0) * factor;

            // Show floating points or not
            if (Math.Floor(Math.Abs(x)).Equals(x))
                return x.ToString("F0");
            else
                return x.ToString($"F{Digits}", CultureInfo.InvariantCulture);
        }
    }
}
