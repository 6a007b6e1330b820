using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Numeric;

namespace Telmeza.Mesh.D2
{
    public static class SimplexExtensions
    {
        public static double[][] FormLCS(this double[][] crd, bool rotate = false)
        {
            // form a local coordinate system on an edge or surface
            int dim = crd[0].Length;
            var mid = new double[dim];
            double[,] lcs = new double[dim, dim];
            var ret = Synevan.Numeric.Jag.NewDoubleJagged(dim, dim);

            // Step 1, form the surface tangent
            mid = Synevan.Numeric.Lagrange.SmpNormal(lcs, ref mid, null, crd);   // lcs used as temporary storage

            // Step 2, form the local coordinate system
            Synevan.Numeric.Vec.CopyTo(mid, lcs, 0);

            // Step 3, normalize the LCS to be a unit vector along the surface
            ret = Synevan.Numeric.Dense.CopyTo(Synevan.Numeric.Dense.Normalize(lcs, 1), ref ret, 0);

            if (!rotate)
                return ret;
            else
                return Synevan.Numeric.Jag.Rotate(ret, true);

        }

        public static Synevan.Numeric.Sphere FitSphere(this List<Synevan.Mesh.DNode> nodLst)
        {
            // get number of dimensions
            if (nodLst.Count == 0) return null;
            int dim = nodLst[0].Crd.Length;
            int dim2 = dim + 1;
            double[,] A = new double[dim2, dim2];
            double[] a = new double[dim2];
            var x = new double[dim2];
            int[] indx = null;
            double d = 1;
            double[] center;
            double quadraticTerm = 0;

            // Least-squares fit of |p|^2 = 2c·p + k, with unknowns a = [2c, k], built from the
            // normal equations A·a = sum(|p|^2·x).
            foreach( var node in nodLst)
            {
                x = node.Crd.CopyTo(x);  // put coordinates in this array
                // The trailing 1 supplies the constant term k.
                x[dim] = 1;
                double r2 = Synevan.Numeric.Calc.DotProduct(node.Crd, node.Crd);

                for (int i = 0; i < dim2; i++)
                {
                    a[i] += r2 * x[i];
                    for (int j = 0; j < dim2; j++)
                    {
                        A[i,j] += x[i] * x[j];
                    }
                }
            }

            // A is singular when the nodes cannot fix a sphere, e.g. fewer than dim+1 nodes or all
            // nodes collinear in 2D or coplanar in 3D. In that case null is returned.
            if (Synevan.Numeric.NumMethods.LUdcmp(A, ref indx, ref d)) // if matrix could be factored achieve solution
                Synevan.Numeric.NumMethods.LUbksb(A, indx, a);
            else
                return null;

            center = new double[dim];
            center  = Synevan.Numeric.Vec.Multiply( a.CopyTo(ref center, 0, dim), 0.5);
            // k = R^2 - |c|^2, so R = sqrt(k + |c|^2). For example, nodes on a unit circle about
            // the origin give a = [0, 0, 1], c = 0 and R = 1.
            quadraticTerm = Math.Sqrt(a[dim] + Synevan.Numeric.Calc.DotProduct(center, center));

            return new Synevan.Numeric.Sphere(center, quadraticTerm);

        }

        public static Synevan.Mesh.DSimplex FindSimplex(this Synevan.Numeric.Tree tre, double[] pntCrd, ref double[] smpShp, Synevan.Mesh.DSimplex refSmp = null)
        {
            // find the simplex of the tree that holds the point, and the area coordinates of the point in it
            double[] shp;
            // The reference simplex is reused without a tree search when the point lies inside it,
            // allowing -1e-8 of round-off.
            if (refSmp != null && (shp = refSmp.GetAreaCrd(pntCrd)) != null && shp.Min() > -1e-8)
            {
                smpShp = shp;
                return refSmp;
            }

            var objSet = new HashSet<Synevan.Numeric.TreeObject>();
            var resSet = new HashSet<Synevan.Numeric.TreeObject>();
            tre.PointSearch(objSet, resSet, pntCrd);

            // the simplex with the largest smallest area coordinate holds the point, or is the closest to it
            Synevan.Mesh.DSimplex smpFnd = null;
            double maxMin = double.MinValue;
            // objSet is searched when non-empty, otherwise resSet.
            foreach (var smp in (objSet.Count > 0 ? objSet : resSet).OfType<Synevan.Mesh.DSimplex>())
            {
                shp = smp.GetAreaCrd(pntCrd);
                if (shp == null) continue;
                if (shp.Min() > maxMin)
                {
                    maxMin = shp.Min();
                    smpFnd = smp;
                    smpShp = shp;
                }
            }
            // Returns null, leaving smpShp unchanged, when no simplex yields area coordinates.
            return smpFnd;
        }

    }
}
