using System;
using System.Collections.Generic;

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

            foreach( var node in nodLst)
            {
                x = node.Crd.CopyTo(x);  // put coordinates in this array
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

            if (Synevan.Numeric.NumMethods.LUdcmp(A, ref indx, ref d)) // if matrix could be factored achieve solution
                Synevan.Numeric.NumMethods.LUbksb(A, indx, a);
            else
                return null;

            center = new double[dim];
            center  = Synevan.Numeric.Vec.Multiply( a.CopyTo(ref center, 0, dim), 0.5);
            quadraticTerm = Math.Sqrt(a[dim] + Synevan.Numeric.Calc.DotProduct(center, center));

            return new Synevan.Numeric.Sphere(center, quadraticTerm);

        }

    }
}
