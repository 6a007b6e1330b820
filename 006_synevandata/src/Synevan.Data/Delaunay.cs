namespace Synevan.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Synevan.Numeric;

    /// <summary>
    /// Values given at scattered points (1D profile or 2D map), triangulated (Delaunay) for linear interpolation.
    /// </summary>
    public class Delaunay
    {
        /// <summary>Gets or sets the coordinates of the data points (1 or 2 coordinates each).</summary>
        public List<double[]> Points { get; set; }

        /// <summary>Gets or sets the value at each data point.</summary>
        public double[] Values { get; set; }

        /// <summary>Gets the search tree over the simplexes of the triangulation, or null before <see cref="Build"/>.</summary>
        public Tree Tree { get; private set; }

        /// <summary>Gets whether the triangulation is built for the current points and values.</summary>
        public bool IsValid
        {
            // Only the counts are checked. Replacing points or values with the same number of
            // entries keeps this true without a rebuild.
            get { return Tree != null && Points != null && Values != null && Points.Count == Values.Length; }
        }

        /// <summary>
        /// Triangulates the points: sorted segments in 1D, a Delaunay triangulation in 2D.
        /// </summary>
        /// <param name="tolerance">Distance by which the search region is enlarged around the points.</param>
        /// <param name="name">Name of the parameter, for error messages.</param>
        public void Build(double tolerance, string name)
        {
            // The tree is cleared first so that any exception below leaves IsValid false.
            Tree = null;
            if (Points == null || Values == null || Points.Count != Values.Length)
                throw new InvalidOperationException("Parameter " + name + ": the number of points and values differ.");

            int dim = Points.Count > 0 ? Points[0].Length : 0;
            // 1D data needs at least 2 points and 2D data needs at least 3, all with the same
            // number of coordinates.
            if (dim < 1 || dim > 2 || Points.Count < dim + 1 || Points.Any(p => p.Length != dim))
                throw new InvalidOperationException("Parameter " + name + ": at least " + (dim + 1) + " points of " + Math.Max(dim, 1) + " coordinates are needed.");

            List<int[]> simplexes = dim == 1 ? Segments() : Triangles();
            // This happens when every point has the same x in 1D, or when all points are
            // coincident or collinear in 2D.
            if (simplexes.Count == 0)
                throw new InvalidOperationException("Parameter " + name + ": the points do not span a region.");

            var box0 = new Box(dim, null, null);
            var treeSimplexes = new List<TreeSimplex>();
            foreach (var nodes in simplexes)
            {
                var box = new Box(dim, null, null);
                foreach (int n in nodes)
                    box.Union(Points[n]);
                treeSimplexes.Add(new TreeSimplex(dim + 1, nodes, null) { Box = box });
                box0.Union(box);
            }

            // The search box grows by at least 20% of its diagonal, even when tolerance is smaller
            // or negative.
            box0.Enlarge(Math.Max(tolerance, 0.2 * box0.DiagLength));
            Tree = Tree.MakeTree(treeSimplexes, dim, (int)Math.Pow(6.0, dim), (int)Math.Pow(2, dim), box0);
        }

        // Consecutive points in increasing coordinate.
        private List<int[]> Segments()
        {
            var order = Enumerable.Range(0, Points.Count).OrderBy(i => Points[i][0]).ToArray();
            var segments = new List<int[]>();
            for (int i = 1; i < order.Length; i++)
            {
                // Points closer than 1e-12 in x are treated as duplicates, so no zero-length
                // segment is made. The next segment starts from the later duplicate.
                if (Points[order[i]][0] - Points[order[i - 1]][0] > 1e-12)
                    segments.Add(new[] { order[i - 1], order[i] });
            }
            return segments;
        }

        // Bowyer-Watson: insert the points one by one into a triangle that encloses them all.
        private List<int[]> Triangles()
        {
            int n = Points.Count;
            double minX = Points.Min(p => p[0]), maxX = Points.Max(p => p[0]);
            double minY = Points.Min(p => p[1]), maxY = Points.Max(p => p[1]);
            // The enclosing triangle spans 20 times the larger extent, so every point lies well
            // inside it. For points in [0,10]x[0,4], size is 200 around (5,2), giving vertices
            // (-195,-198), (205,-198) and (5,202). The 1e-12 floor keeps it non-degenerate when
            // all points coincide.
            double size = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-12) * 20.0;
            double cx = 0.5 * (minX + maxX), cy = 0.5 * (minY + maxY);

            var crd = new List<double[]>(Points)
            {
                new[] { cx - size, cy - size },
                new[] { cx + size, cy - size },
                new[] { cx, cy + size }
            };
            // Indices n, n+1 and n+2 refer to the three enclosing vertices appended after the data
            // points.
            var triangles = new List<int[]> { new[] { n, n + 1, n + 2 } };

            for (int p = 0; p < n; p++)
            {
                var bad = triangles.Where(t => InCircle(crd, t, crd[p])).ToList();
                var edges = new List<int[]>();
                foreach (var t in bad)
                {
                    for (int e = 0; e < 3; e++)
                    {
                        int a = t[e], b = t[(e + 1) % 3];
                        // Only edges not shared with another bad triangle bound the cavity. Shared
                        // edges are removed along with their triangles.
                        bool shared = bad.Any(o => o != t && o.Contains(a) && o.Contains(b));
                        if (!shared)
                            edges.Add(new[] { a, b });
                    }
                }
                foreach (var t in bad)
                    triangles.Remove(t);
                foreach (var e in edges)
                {
                    double area = Area(crd, e[0], e[1], p);
                    // Near-zero area marks a degenerate triangle, which is dropped. Otherwise the
                    // winding is made counter-clockwise.
                    if (area > 1e-14)
                        triangles.Add(new[] { e[0], e[1], p });
                    else if (area < -1e-14)
                        triangles.Add(new[] { e[1], e[0], p }); // counter-clockwise
                }
            }

            // Triangles that touch an enclosing vertex are removed, leaving only triangles over
            // the data points.
            return triangles.Where(t => t.All(i => i < n)).ToList();
        }

        private static double Area(List<double[]> crd, int a, int b, int c)
        {
            return 0.5 * ((crd[b][0] - crd[a][0]) * (crd[c][1] - crd[a][1]) - (crd[c][0] - crd[a][0]) * (crd[b][1] - crd[a][1]));
        }

        // True when the point lies inside the circumcircle of the triangle.
        private static bool InCircle(List<double[]> crd, int[] t, double[] p)
        {
            double[] a = crd[t[0]], b = crd[t[1]], c = crd[t[2]];
            double ax = a[0] - p[0], ay = a[1] - p[1];
            double bx = b[0] - p[0], by = b[1] - p[1];
            double cx = c[0] - p[0], cy = c[1] - p[1];
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by)
                       - (bx * bx + by * by) * (ax * cy - cx * ay)
                       + (cx * cx + cy * cy) * (ax * by - bx * ay);
            double orientation = (b[0] - a[0]) * (c[1] - a[1]) - (c[0] - a[0]) * (b[1] - a[1]);
            // The sign of the determinant depends on winding, so the test is flipped for clockwise
            // triangles. This makes it valid for either order.
            return orientation > 0 ? det > 0 : det < 0;
        }
    }
}
