/*
 * Checks the Synevan.Numeric sparse, dense and geometry routines against small cases worked by
 * hand. Sparse results are expanded to dense arrays by ToDense and compared entry by entry with
 * AssertClose, so the order of entries within a row never matters. Dense extension methods such as
 * MatMul and Plus give the expected values. The sparse tests share the fixed 3×4 matrix M, which
 * BuildM assembles again each time it is needed. The remaining tests cover block detection and
 * inversion, redundant-row removal, boxes, basis completion, and triangle quadrature and shape
 * functions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Numeric;
using Xunit;

namespace Synevan.Tests
{
    public class NumericTests
    {
        // 3 x 4 matrix used by the sparse tests
        static readonly double[,] M = { { 1, 0, 2, 0 }, { 0, 3, 0, 4 }, { 5, 0, 0, 6 } };

        // Builds M through a coordinate list as the assembly does: entries in reverse order,
        // the entry (2,0) given in three parts.
        static CoordList BuildM()
        {
            // The loop gives 4 for (2,0), and the two extra entries add −1 and +2 to make 5.
            // ToSparse must merge these three entries into one, as the count of six nonzeros in
            // the first test requires.
            var cl = new CoordList();
            for (int i = 2; i >= 0; i--)
                for (int j = 3; j >= 0; j--)
                    if (M[i, j] != 0) cl.Add(M[i, j] - (i == 2 && j == 0 ? 1.0 : 0.0), i, j);
            cl.Add(-1.0, 2, 0);
            cl.Add(2.0, 2, 0);
            return cl;
        }

        /// <summary>
        /// Idr[i] to Idr[i+1] bound row i's entries in Col and Cmp. Adding rather than assigning
        /// sums any column repeated within a row.
        /// </summary>
        static double[,] ToDense(Sparse A)
        {
            var D = new double[A.NumRow, A.NumCol];
            for (int i = 0; i < A.NumRow; i++)
                for (int k = A.Idr[i]; k < A.Idr[i + 1]; k++)
                    D[i, A.Col[k]] += A.Cmp[k];
            return D;
        }

        /// <summary>
        /// The tolerance is absolute, not relative. Lengths are compared first, so the loop cannot
        /// read past the end of actual.
        /// </summary>
        static void AssertClose(double[] expected, double[] actual, double tol = 1e-12)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.True(Math.Abs(expected[i] - actual[i]) <= tol, $"entry {i}: expected {expected[i]}, got {actual[i]}");
        }

        static void AssertClose(double[,] expected, double[,] actual, double tol = 1e-12)
        {
            Assert.Equal(expected.GetLength(0), actual.GetLength(0));
            Assert.Equal(expected.GetLength(1), actual.GetLength(1));
            for (int i = 0; i < expected.GetLength(0); i++)
                for (int j = 0; j < expected.GetLength(1); j++)
                    Assert.True(Math.Abs(expected[i, j] - actual[i, j]) <= tol, $"entry ({i},{j}): expected {expected[i, j]}, got {actual[i, j]}");
        }

        [Fact]
        public void CoordListToSparseGivesTheMatrixItsTransposeAndProducts()
        {
            Sparse A = BuildM().ToSparse(0, true);
            double[] x = { 1, 2, 3, 4 }, y = { 1, -1, 2 };
            double[] res = null;

            Assert.Equal(3, A.NumRow);
            Assert.Equal(4, A.NumCol);
            Assert.Equal(6, A.NumNnz);
            // For x = {1,2,3,4}, M·x = {7, 22, 29}.
            AssertClose(M.MatMul(x, ref res), A.MultV(x));
            res = null;
            // Because it is compared with the transposed sparse product, the trailing true must
            // yield Mᵀy = {11, −3, 2, 8} for y = {1, −1, 2}.
            AssertClose(M.MatMul(y, ref res, 0, -1, true), A.Transpose().MultV(y));
            // The third ToSparse flag builds the transpose directly from the list.
            AssertClose(ToDense(A.Transpose()), ToDense(BuildM().ToSparse(0, true, true)));

            // a double transpose sorts the columns of each row
            Sparse S = BuildM().ToSparse(0, true).Transpose(true).Transpose(true);
            // The strict < also rules out a column repeated within a row.
            for (int i = 0; i < S.NumRow; i++)
                for (int k = S.Idr[i] + 1; k < S.Idr[i + 1]; k++)
                    Assert.True(S.Col[k - 1] < S.Col[k]);

            // the dense route joins the same way
            res = null;
            AssertClose(M.MatMul(x, ref res), M.ToSparse().MultV(x));
            double[,] MtM = null;
            // Multiplies dense Mᵀ by sparse A and checks the result against dense MᵀM.
            AssertClose(M.Transpose().MatMul(M, ref MtM), M.Transpose().MatMul(A));

            // rows given as dictionaries of their nonzero entries by column, and a dictionary by row spread over columns in order
            var byRow = new CoordList();
            for (int i = 0; i < 3; i++)
                byRow.Add(Enumerable.Range(0, 4).Where(j => M[i, j] != 0).ToDictionary(j => j, j => M[i, j]), i, 0, orient: 1);
            AssertClose(M, ToDense(byRow.ToSparse(0, true)));
            var spread = new CoordList();
            // Keys 1 and 2 pick the rows, and the entries take columns 0 and 1 in key order,
            // giving a 3×2 matrix.
            spread.Add(new Dictionary<int, double> { { 1, 7.0 }, { 2, 9.0 } }, orient: -2);
            AssertClose(new double[,] { { 0, 0 }, { 7, 0 }, { 0, 9 } }, ToDense(spread.ToSparse(0, true)));
        }

        [Fact]
        public void SymmetricProductsKeepOneTriangleAndRefillTheirStructure()
        {
            Sparse A = BuildM().ToSparse(0, true);
            Sparse At = A.Transpose();
            double[,] MMt = null;
            MMt = M.MatMul(M.Transpose(), ref MMt);
            double[] x = { 1, -2, 3 }, res = null;

            // MMt is [[5,0,5],[0,25,24],[5,24,61]].
            AssertClose(MMt, ToDense(A.MultM(At)));

            Sparse U = A.MultM(At, null, true, true);
            // Every stored column index lies on or right of the diagonal, so only the upper
            // triangle is kept.
            Assert.True(Enumerable.Range(0, U.NumRow).All(i => Enumerable.Range(U.Idr[i], U.Idr[i + 1] - U.Idr[i]).All(k => U.Col[k] >= i)));
            // With the last flag, the stored triangle acts as the whole symmetric matrix: for x =
            // {1,−2,3} the result must be {20, 22, 140}.
            AssertClose(MMt.MatMul(x, ref res), U.MultV(x, null, 0, -1, null, true));

            // a fully stored matrix added to the triangle, either way round, meets both of its halves
            var cl = new CoordList(3, 3);
            cl.Add(new double[,] { { 1, 2, 0 }, { 0, 3, 0 }, { 4, 0, 5 } }, 0, 0);
            Sparse F = cl.ToSparse();
            double[,] sum = null;
            // The sum is [[6,2,5],[0,28,24],[9,24,66]]. Entry (2,0) = 5 + 4 = 9 needs the 5
            // mirrored from U's upper half.
            sum = MMt.Plus(ToDense(F), ref sum);
            AssertClose(sum, ToDense(F.PlusM(U)));
            AssertClose(sum, ToDense(U.PlusM(F)));

            // new values into the same structure, as the flow solver does on later steps
            A.Multiply(2.0);
            // Passing U as the target refills its values in place and returns it. At was taken
            // before the scaling, and the check expects twice MMt·x.
            Sparse U2 = A.MultM(At, U, true, true);
            Assert.Same(U, U2);
            res = null;
            AssertClose(MMt.Multiply(2.0).MatMul(x, ref res), U2.MultV(x, null, 0, -1, null, true));

            Sparse D = U.PlusM(U);
            // Passing the existing D back refills that same object instead of building a new one.
            Assert.Same(D, U.PlusM(U, D));
            res = null;
            // D now holds U's refilled triangle added to itself, and it is read as a full
            // symmetric matrix.
            AssertClose(MMt.Multiply(2.0).MatMul(x, ref res), D.MultV(x, null, 0, -1, null, true));

            // a structure that cannot hold the product is replaced
            Sparse full = A.MultM(At);
            // Without the upper-only flag, the product needs entries below the diagonal that U's
            // triangle lacks. A new matrix is returned, equal to the plain product.
            Assert.NotSame(U, A.MultM(At, U, false, true));
            AssertClose(ToDense(full), ToDense(A.MultM(At, U, false, true)));
        }

        [Fact]
        public void BlockDiagonalMatricesAreFoundRemovedRestoredAndInverted()
        {
            // blocks [[4,1],[1,3]], an empty row, [[2]], [[5,2],[2,1]]
            var cl = new CoordList(6, 6);
            cl.Add(new double[,] { { 4, 1 }, { 1, 3 } }, 0, 0);
            cl.Add(2.0, 3, 3);
            cl.Add(new double[,] { { 5, 2 }, { 2, 1 } }, 4, 4);
            Sparse P = cl.ToSparse();

            // Lists the diagonal block sizes in row order. With true, the empty row 2 is marked −1
            // instead of being counted as a size-1 block.
            List<int> blocks = P.FindBlocks(true);
            Assert.Equal(new[] { 2, -1, 1, 2 }, blocks);
            Assert.Equal(new[] { 2, 1, 1, 2 }, P.FindBlocks());

            double[] v = { 1, 2, 3, 4, 5, 6 };
            // Rows in −1 blocks are dropped, and v loses the same entries: index 2, value 3,
            // leaving five.
            Sparse R = P.RemoveBlocks(blocks, ref v);
            Assert.Equal(5, R.NumRow);
            Assert.Equal(new double[] { 1, 2, 4, 5, 6 }, v);
            double[] dummy = new double[6];
            // The extra flag also removes the matching columns, so 6 becomes 5. The contents of
            // dummy are not checked.
            Assert.Equal(5, P.RemoveBlocks(blocks, ref dummy, true).NumCol);

            // Puts the removed row back as zeros and inserts 0 into v at index 2.
            Sparse back = R.InsertZeroBlocks(blocks, ref v);
            Assert.Equal(new double[] { 1, 2, 0, 4, 5, 6 }, v);
            AssertClose(ToDense(P), ToDense(back));

            // Inverts block by block, for example [[4,1],[1,3]] becomes [[3,−1],[−1,4]]/11. The
            // empty row stays zero, so the product has 0 at (2,2).
            double[,] I = ToDense(P.Invert(blocks).MultM(P));
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < 6; j++)
                    Assert.Equal(i == j && i != 2 ? 1.0 : 0.0, I[i, j], 12);
        }

        [Fact]
        public void RedundantRowsAreDeletedWithTheirRightHandSide()
        {
            var cl = new CoordList(3, 4);
            // Row 1 is twice row 0, and row 2 receives no entries, so both rows are redundant.
            cl.Add(new double[] { 1, 2, 0 }, 0, 0, 0.0);
            cl.Add(new double[] { 2, 4, 0 }, 1, 0, 0.0);
            cl.Add(new double[] { 0, 1, 1 }, 3, 0, 0.0);
            Sparse A = cl.ToSparse();
            double[] b = { 1, 2, 0, 3 };
            Sparse Ar = null;
            int[] actRow = null, rdnRow = null;
            double[] br = null;

            // Returns the independent rows. actRow and rdnRow list the kept and removed row
            // indices. The leading entries of b become b[0] and b[3], and br collects b[1] and
            // b[2].
            Sparse B = A.DeleteRedundant(ref Ar, ref actRow, ref rdnRow, ref b, ref br);
            Assert.Equal(new[] { 0, 3 }, actRow);
            Assert.Equal(new[] { 1, 2 }, rdnRow);
            Assert.Equal(new double[] { 1, 3 }, Vec.ReNew(b, B.NumRow));
            Assert.Equal(new double[] { 2, 0 }, br);
            Assert.Equal(2, Ar.NumRow);
            // B·(1,2,1) = (1+4, 2+1).
            AssertClose(new double[] { 5, 3 }, B.MultV(new double[] { 1, 2, 1 }));

            var r = new Dictionary<int, double> { { 1, 7.0 }, { 3, 9.0 } };
            // The dictionary keyed by row follows the deletion. Key 1, a deleted row, is dropped,
            // and row 3's value moves to key 1, its new position.
            B = A.DeleteRedundant(new Dictionary<object, Dictionary<int, double>> { { "r", r } });
            Assert.Equal(2, B.NumRow);
            Assert.Equal(new Dictionary<int, double> { { 1, 9.0 } }, r);
        }

        [Fact]
        public void BoxKeepsItsCornersWhileGivingCentreAndVertices()
        {
            var box = new Box(-1, new double[] { 0, 0 }, new double[] { 2, 4 });

            Assert.Equal(new double[] { 1, 2 }, box.Centre);
            // Reading Centre a second time must return the same value.
            Assert.Equal(new double[] { 1, 2 }, box.Centre);
            Assert.Equal(new double[] { 2, 4 }, box.Top);
            // The diagonal is √(2² + 4²).
            Assert.Equal(Math.Sqrt(20), box.DiagLength, 12);

            // Taking in (−1,5) moves the corners to (−1,0) and (2,5). Enlarge(1) then pushes each
            // side out by 1.
            box.Union(new double[] { -1, 5 });
            box.Enlarge(1);
            Assert.Equal(new double[] { -2, -1 }, box.Bot);
            Assert.Equal(new double[] { 3, 6 }, box.Top);
            // Two dimensions give 2² = 4 vertices. Bot is checked again afterwards, so listing the
            // vertices must leave the corners unchanged.
            var vtx = box.Vertices;
            Assert.Equal(4, vtx.Count);
            Assert.Contains(vtx, p => p[0] == 3 && p[1] == -1);
            Assert.Contains(vtx, p => p[0] == 3 && p[1] == 6);
            Assert.Equal(new double[] { -2, -1 }, box.Bot);
        }

        [Fact]
        public void DenseNormalizeCompletesAnOrthonormalBasis()
        {
            double[,] A = { { 3, 4 }, { 7, 7 } };

            A = A.Normalize(1);

            // The row (7,7) does not survive. Projecting it off (0.6,0.8) would give (0.8,−0.6),
            // but the expected row is the first one turned a quarter turn anticlockwise, so the
            // determinant is +1.
            AssertClose(new double[,] { { 0.6, 0.8 }, { -0.8, 0.6 } }, A);
        }

        [Fact]
        public void GaussRuleIntegratesAQuadraticLagrangeShapesRecoverItsPointsAndUnknownOrdersAreRefused()
        {
            double[,] tri = { { 1, 1 }, { 4, 2 }, { 2, 5 } };
            double[][] triJag = tri.ToJagged();
            double[] wgh = null;
            List<double[]> pnt = null;
            Integration.GetPoints(0, 2, 2, ref wgh, ref pnt);

            double sum = 0;
            for (int k = 0; k < pnt.Count; k++)
            {
                // Maps the rule's reference point to global coordinates. The integrand is x² +
                // 3xy.
                double[] crd = Gauss.GetGlobalCrd(tri, pnt[k]);
                sum += wgh[k] * (crd[0] * crd[0] + 3 * crd[0] * crd[1]);
                double[] shp = null;
                // Given the global position, Smp must return the rule's own point, undoing
                // GetGlobalCrd.
                AssertClose(pnt[k], Lagrange.Smp(2, crd, triJag, ref shp, true));
            }
            // The triangle's area is 5.5, half of |3·4 − 1·1|. The exact integral is 5.5·35/6 +
            // 3·5.5·75/12 = 3245/24, which a degree-2 rule must match.
            Assert.Equal(3245.0 / 24.0, sum * 5.5, 9);

            // shape function derivatives are constant and reproduce x and y
            double[][] drv = Lagrange.DrvSmp(Jag.NewDoubleJagged(3, 2), 2, triJag, true);
            for (int d = 0; d < 2; d++)
                for (int e = 0; e < 2; e++)
                    Assert.Equal(d == e ? 1.0 : 0.0, drv.Select((g, i) => g[d] * tri[i, e]).Sum(), 12);

            // a 1D rule of an order without a scheme is refused, as in 2D and 3D
            Assert.Throws<ArgumentOutOfRangeException>(() => Integration.GetLagrangeWeights(1, 4));
            Assert.Throws<ArgumentOutOfRangeException>(() => Integration.GetGaussWeights(1, 10));
        }

        [Fact]
        public void QuadraticShapeProductsIntegrateToTheQuadraticMassMatrix()
        {
            // triangle of area 180: corners 0-2, edge nodes 3 (0-1), 4 (1-2), 5 (2-0)
            Assert.Equal(6.0, Lagrange.IntTriAnlNxN(2, 0, 2, 0, 2, 180), 9);
            // With area 180, the entries, which scale as area/180, are whole numbers. Two corners
            // give 6 on the diagonal and −1 off it. A corner and an adjacent edge node give 0, a
            // corner and the opposite edge node give −4, and edge nodes give 32 on the diagonal
            // and 16 off it.
            Assert.Equal(-1.0, Lagrange.IntTriAnlNxN(2, 0, 2, 1, 2, 180), 9);
            Assert.Equal(0.0, Lagrange.IntTriAnlNxN(2, 0, 2, 3, 2, 180), 9);
            Assert.Equal(-4.0, Lagrange.IntTriAnlNxN(2, 4, 2, 0, 2, 180), 9);
            Assert.Equal(32.0, Lagrange.IntTriAnlNxN(2, 3, 2, 3, 2, 180), 9);
            Assert.Equal(16.0, Lagrange.IntTriAnlNxN(2, 3, 2, 5, 2, 180), 9);
        }
    }
}
