using System;
/// <summary>
/// Set of numerical routines mostly taken from Numerical Recipes
/// </summary>
namespace Synevan.Numeric
{
    /// <summary>
    /// Contains routines grabbed from various sources throughout the web
    /// </summary>
    public static class NumMethods
    {
        #region mundane matrix routines

        /// <summary>
        /// Determines the intersection between a line defined 
        /// by two points and a given plane.
        /// </summary>
        /// <param name="edgNod">The two points defining the line</param>
        /// <param name="plnNor">The normal to the plane</param>
        /// <param name="plnRhs">The scalar component of the plane equation</param>
        /// <param name="pnt">The returned node of intersection</param>
        /// <returns></returns>
        public static bool EdgePlaneIntersection(double[,] edgNod, double[] plnNor, double plnRhs, ref double[] pnt)
        {
            //parameter in linear interpolation
            double del;
            //direction vector, or tangent
            double[] tan = new double[plnNor.Length];
            for (int i = 0; i < tan.Length; i++)
            {
                // tan points from the first node to the second, so a parameter of 0 gives the
                // first node and 1 gives the second.
                tan[i] = edgNod[1, i] - edgNod[0, i];
            }

            // how parallel is the edge to the plane?
            del = Calc.DotProduct(plnNor, tan);

            // we assume no vertical edges and so force rejection of intersection
            if ( Math.Abs(del) < 1e-14)
            {
                // A dot product below 1e-14 means the edge is parallel to the plane or has zero
                // length. An edge lying in the plane is rejected the same way.
                return false;
            }

            // get |rhs - du/dx - dv/dy| otherwise
            double[] scl = null;
            // Dividing by the normal component of the edge turns the plane residual into the
            // fraction along the edge, measured from the first node.
            del = (plnRhs - Vec.Sum(edgNod.MatMul(plnNor, ref scl, 0, 1, false))) / del;

            // return false if intersection outside of the edge
            if (del < -1e-8 || del > 1 + 1e-8)
            {
                // The 1e-8 margin keeps hits at an end node from being lost to rounding. On false,
                // pnt is left untouched.
                return false;
            }

            // final node position
            if (pnt == null)
            {
                // pnt is reused when given, so it needs at least plnNor.Length entries.
                pnt = new double[plnNor.Length];
            }
            for (int i = 0; i < tan.Length; i++)
            {
                pnt[i] = edgNod[0, i] + del * tan[i];
            }
            return true;
        }

        /// <summary>
        /// Project a node, n-dim, onto a subspace defined by a set of m- <= n-dim linear equations
        /// </summary>
        /// <param name="pnt">A node that is required to satisfy the system of equations</param>
        /// <param name="A">n-dim * m-dim constraints coeffs, each n-dim row - m-dim line</param>
        /// <param name="RhA">m-dim rhs</param>
        /// <param name="prj">the projected node - not to be confused with dot product for prjVec</param>
        public static double[] ProjectToSubspace(this double[] pnt, double[,] A, double[] RhA, ref double[] prj)
        {
            // nG is the number of constraints and nE the dimension. RhA needs nG entries, and pnt
            // and prj need nE.
            int nG = A.GetLength(0);
            int nE = A.GetLength(1);
            // full gramian 
            double[,] gra = new double[nG, nG];
            // rhs array
            double[] rhs = new double[nG];
            // permanent array
            double[] prA = new double[nE];// just for matmul(A,lam)
            // gramian row exchanges counter
            int[] rtIdx = null;
            // determinant sign
            double D = 1;

            // initialize Gramian with unit diagonal
            for (int i = 0; i < nG; i++)
            {
                // The diagonal is set to 1 rather than to the row's own dot product, so the
                // Gramian equals A times its transpose only when every constraint row of A has
                // unit length.
                gra[i, i] = 1.0;
                for (int j = i + 1; j < nG; j++)
                {
                    gra[i, j] = A[i, 0] * A[j, 0];
                    for (int k = 1; k < nE; k++)
                    {
                        gra[i, j] += A[i, k] * A[j, k];
                    }
                    gra[j, i] = gra[i, j];
                }
            }

            // rhs = rhs - A^T * xn
            for (int j = 0; j < nG; j++)
            {
                rhs[j] = RhA[j];
                for (int i = 0; i < nE; i++)
                {
                    // The residual is c minus A·x for the current point.
                    rhs[j] -= A[j, i] * pnt[i];
                }
            }
            // solve G * rhs = rhs
            if (!gra.LUdcmp(ref rtIdx, ref D))
            {
                throw new System.ArithmeticException("Matrix in ProjectToSubspace is not valid");
            }
            // rhs is overwritten by the multipliers that solve G·λ = residual.
            gra.LUbksb(rtIdx, rhs);

            // xn + A * rhs
            prA = A.MatMul(rhs, ref prA, 0, -1, true);
            for (int i = 0; i < nE; i++)
            {
                // prj is not allocated here, so it must already hold at least nE entries.
                prj[i] = pnt[i] + prA[i];
            }
            return prj;
        }

        /// <summary>
        /// Project n-D points onto a subspace defined by a set of m- <= n-dim linear equations
        /// </summary>
        /// <param name="crd">The locations of nodes that may not fit the constraint</param>
        /// <param name="A">n-dim * m-dim constraints coeffs, each n-dim row - m-dim line</param>
        /// <param name="RhA">rhs- or c-column of line constants</param>
        /// <param name="prj">the projected nodes - not to be confused with dot product for prjVec</param>
        public static double[,] ProjectToSubspace(this double[,] crd, double[,] A, double[] RhA, ref double[,] prj)
        {
            int nG = A.GetLength(0);
            int nE = A.GetLength(1);
            // full gramian 
            double[,] gra = new double[nG, nG];
            // rhs array
            double[] rhs = new double[nG];
            // permanent array
            double[] prA = new double[nE];// just for matmul(A,lam)
            // gramian row exchanges counter
            int[] rtIdx = null;
            // determinant sign
            double D = 1;

            // initialize Gramian with unit diagonal
            for (int i = 0; i < nG; i++)
            {
                gra[i, i] = 1.0;
                for (int j = i + 1; j < nG; j++)
                {
                    gra[i, j] = A[i, 0] * A[j, 0];
                    for (int k = 1; k < nE; k++)
                    {
                        gra[i, j] += A[i, k] * A[j, k];
                    }
                    gra[j, i] = gra[i, j];
                }
            }

            // loop over nodes
            for (int n = 0; n < crd.GetLength(0); n++)
            {
                // rhs = rhs - A^T * xn
                for (int j = 0; j < nG; j++)
                {
                    // The residual is rebuilt for each node.
                    rhs[j] = RhA[j];
                    for (int i = 0; i < nE; i++)
                    {
                        rhs[j] -= A[j, i] * crd[n, i];
                    }
                }

                // solve G * rhs = rhs, the Gramian is factorized once
                if( n == 0 && !gra.LUdcmp(ref rtIdx, ref D))
                {
                    throw new System.ArithmeticException("Matrix in ProjectToSubspace is not valid");
                }
                gra.LUbksb(rtIdx, rhs);

                // xn + A * rhs
                prA = A.MatMul(rhs, ref prA, 0, -1, true);
                for (int i = 0; i < nE; i++)
                {
                    // prj needs as many rows as crd.
                    prj[n, i] = crd[n, i] + prA[i];
                }
            }

            return prj;
        }
        #endregion

        #region decompositions

        /// <summary>
        /// LU decomposition with column pivotalization using virtual shift for efficient pivot swap
        /// </summary>
        /// <param name="A">A matrix to factorize, permuted and decomposed on output</param>
        /// <param name="pvtIdx">Column interchange flags</param>
        /// <returns></returns>
        public static bool LUdcmpReduced(this double[,] A, ref int[] pvtIdx)
        {
            if (A == null)
            {
                throw new System.ArrayTypeMismatchException("Matrix in LUdcmpReduced is not valid");
            }
            int n = A.GetLength(0);//rows
            int m = A.GetLength(1);//columns
            if (n < 0 || m < 0)
            {
                throw new System.ArrayTypeMismatchException("Matrix in LUdcmpReduced is not valid");
            }
            if (pvtIdx == null)
            {
                // pvtIdx is allocated when null. A supplied array needs at least n entries and is
                // reset to the identity on every call.
                pvtIdx = new int[n];
            }
            for (int i = 0; i < n; i++)
            {
                pvtIdx[i] = i;
            }

            // reduction process
            for (int i = 0; i < m; i++)
            {
                int pv = i;
                double large = Math.Abs(A[i, i]);
                for (int j = i + 1; j < n; j++)
                {
                    if (Math.Abs(A[j, i]) > large)
                    {
                        pv = j;
                        large = Math.Abs(A[j, i]);
                    }
                }
                // singularity
                if (large < 1e-8)
                {
                    // This method uses an absolute 1e-8 threshold, whereas LUdcmp tests for exact
                    // zero. On false, A is left partly reduced.
                    return false;
                }
                
                if (pv != i)
                {
                    // Whole rows are swapped, including the multipliers already stored left of
                    // column i, so L stays consistent with the row order.
                    for (int k = 0; k < m; k++)
                    {
                        double T = A[i, k];
                        A[i, k] = A[pv, k];
                        A[pv, k] = T;
                    }
                    // Here pvtIdx is a permutation where pvtIdx[i] is the original row now at
                    // position i. This is not the swap-sequence form that LUdcmp writes.
                    int swapIdx = pvtIdx[i];
                    pvtIdx[i] = pvtIdx[pv];
                    pvtIdx[pv] = swapIdx;
                }

                // working with other rows
                for (int j = i + 1; j < n; j++)
                {
                    double lowRowFac = A[j, i]/ A[i, i];
                    A[j, i] = lowRowFac;

                    for (int k = i + 1; k < m; k++)
                    {
                        A[j, k] -= lowRowFac * A[i, k];
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Performs A=L*U LU factorization of A with pivotalization
        /// </summary>
        /// <param name="A">A matrix to factorize, permuted and decomposed on output</param>
        /// <param name="pvtIdx">row permutation</param>
        /// <param name="detSgn">determinant sign</param>
        /// <returns>True if decomposition is successful</returns>
        public static bool LUdcmp(this double[,] A, ref int[] pvtIdx, ref double detSgn)
        {
            if (A == null)
            {
                throw new System.ArrayTypeMismatchException("Matrix in LUdcmp is not valid");
            }
            double[] vv;
            double big, tmp;
            int n = A.GetLength(0);
            // The matrix must be square.
            if (n < 0 || n != A.GetLength(1))
            {
                throw new System.ArrayTypeMismatchException("Matrix in LUdcmp is not valid");
            }
            int imax = 0;
            // scale array (initialization)
            vv = new double[n];

            if (pvtIdx == null)
            {
                // A supplied pvtIdx needs at least n entries.
                pvtIdx = new int[n];
            }
            // interchange sign
            detSgn = 1;

            // get row floors and check for singularity
            for (int i = 0; i < n; i++)
            {
                big = 0;
                for (int j = 0; j < n; j++)
                {
                    tmp = Math.Abs(A[i, j]);
                    if (tmp > big)
                    {
                        big = tmp;
                    }
                }
                // singularity
                if (big == 0)
                {
                    // Only a row that is exactly all zero is reported as singular. Rows that are
                    // nearly zero pass.
                    return false;
                }
                // Pivots are judged relative to the largest entry of their row. With rows (3,
                // 1000) and (2, 1), column 0 compares 3/1000 against 2/2, so the second row is
                // chosen even though 3 is larger.
                vv[i] = 1.0 / big;
            } // stored for scaling

            for (int j = 0; j < n; j++)
            {
                // Crout order: the upper entries of column j use only entries already finished in
                // earlier columns.
                for (int i = 0; i < j; i++)
                {
                    // sum for beta
                    double sum = A[i, j];
                    for (int k = 0; k < i; k++)
                    {
                        sum -= A[i, k] * A[k, j];
                    }
                    // store back into the matrix
                    A[i, j] = sum;
                }

                big = 0.0;
                // sum for alpha
                for (int i = j; i < n; i++)
                {
                    double sum = A[i, j];
                    for (int k = 0; k < j; k++)
                    {
                        sum -= A[i, k] * A[k, j];
                    }
                    // store back into the matrix
                    A[i, j] = sum;
                    // checking the figure of merit
                    tmp = vv[i] * Math.Abs(sum);
                    // Because >= is used, the last row with equal merit wins. Since big starts at
                    // 0, imax is set even for an all-zero column.
                    if (tmp >= big)
                    {
                        imax = i;
                        big = tmp;
                    }
                }

                if (j != imax)
                {
                    for (int k = 0; k < n; k++)
                    {
                        tmp = A[imax, k];
                        A[imax, k] = A[j, k];
                        A[j, k] = tmp;
                    }
                    // Every swap flips the sign, so the determinant equals detSgn times the
                    // product of the diagonal of U.
                    detSgn = -detSgn;
                    // The scale of the row moved to imax goes with it. vv[j] is not read again, so
                    // it is not swapped back.
                    vv[imax] = vv[j];
                }
                // pvtIdx[j] records the row swapped with row j at step j. LUbksb replays these
                // swaps in the same order, so the two must come from the same call.
                pvtIdx[j] = imax;

                if (+A[j, j] == 0)
                {
                    // A zero pivot is replaced by 1e-32 so the division below can go ahead. The
                    // method still returns true in this case, so the result can be near-singular.
                    A[j, j] = 1e-32;
                }

                if (j != n)
                {
                    tmp = 1 / A[j, j];
                    for (int i = j + 1; i < n; i++)
                    {
                        // Entries below the pivot become the multipliers of L, whose unit diagonal
                        // is not stored.
                        A[i, j] *= tmp;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Forward/backward substitution in A=L*U, A*x = b where A must be square
        /// </summary>
        /// <param name="A"> Factorized A = LU, where matrix L contains unity on the diagonal,
        /// and matrix U does not; alpha and beta parts share matrix storage, employment like in LUdcmp</param>
        /// <param name="pvtIdx">permutation</param>
        /// <param name="b">right hand side</param>
        public static void LUbksb(this double[,] A, int[] pvtIdx, double[] b)
        {
            if (A == null || b == null || pvtIdx == null)
            {
                throw new System.ArrayTypeMismatchException("Null arrays in LUbksb is not valid");
            }
            // A = L*U, L: both unity, U: diagonal
            int n = A.GetLength(0);
            if (n < 0 || n != A.GetLength(1) || n != b.Length)
            {
                throw new System.ArrayTypeMismatchException("Arrays in LUbksb are not valid");
            }

            int fbit = -1; // first row with non-zero b
            for (int i = 0; i < n; i++)
            {
                // identify first element;
                // forward substitution, beta part contributes
                int i2 = pvtIdx[i]; // current row to affect
                double sum = b[i2]; // save row value
                // The permutation is undone while going forward. Each step swaps b in the same
                // order LUdcmp swapped the rows.
                b[i2] = b[i];       // current row is untouched by inner loop
                // fbit skips the leading zeros of b, so the inner sums start at the first nonzero
                // entry and lose nothing.
                if (fbit != -1)
                {
                    for (int j = fbit; j < i; j++)
                    {
                        sum -= A[i, j] * b[j];
                    }
                }
                else if (sum != 0.0)
                {
                    fbit = i;
                }
                b[i] = sum;
            }

            // backward substitution, alpha part contributes
            for (int i = n - 1; i >= 0; i--)
            {
                double sum = b[i];
                for (int j = i + 1; j < n; j++)
                {
                    sum -= A[i, j] * b[j];
                }
                // b is overwritten with the solution. A must be the LUdcmp output, with L's unit
                // diagonal implied and U's diagonal stored.
                b[i] = sum / A[i, i];
            }
        }
        #endregion

        #region eigen
        /// <summary>
        /// The classic Jacobi rotation algorithm for eigenvalues and eigenvectors
        /// </summary>
        /// <remarks>
        /// <param name="a">(in/out) the n*n symmetric matrix (n must be > 2)</param>
        /// <param name="n">(in) the size of n (n must be > 2)</param>
        /// <param name="d">(out) holds the vector of eigenvalues on return</param>
        /// <param name="v">(in/out) will contain the normalize eigenvectors after return</param>
        /// <param name="nrot">(in) the limit of the number of allowable iterations before giving up (50 seems to always work)</param>
        /// </remarks>
        public static void Jacobi(this double[,] a, int n, double[] d, double[,] v, int nrot)
        {
            double[] b, c;
            double h, g, t, theta, s, tau, sm, mx, cs;

            // b holds the diagonal at the start of a sweep and c accumulates this sweep's changes.
            // d is kept current for the tests, and all three are reconciled once per sweep.
            b = new double[n];
            c = new double[n];

            // initialize the matrix of eigenvectors to the identity matrix
            Dense.Diagonal(v, 1);

            // start from the diagonal
            for (int ip = 0; ip < n; ip++)
            {
                b[ip] = a[ip, ip];
                d[ip] = b[ip];
                c[ip] = 0;
            }

            for (int iter = 0; iter < nrot; iter++)
            {
                // quit if the sum of off-diagonal elements is zero
                sm = 0.0;

                for (int ip = 0; ip < n - 1; ip++)
                {
                    for (int iq = ip + 1; iq < n; iq++)
                    {
                        sm += Math.Abs(a[ip, iq]);
                    }
                }

                // The loop stops only when the off-diagonal sum is exactly zero. Otherwise it ends
                // silently after nrot sweeps, and nrot counts sweeps, not rotations.
                if (sm == 0.0)
                {
                    return;
                }

                // for the first 4 iterations, use a really small tresh to jumpstart the  
                // procedure, othewise give it 0 so we don't do useless multiplies
                if (iter < 4)
                {
                    // Worked example: with n = 3 and sm = 0.9, the threshold is 0.2*0.9/9 = 0.02,
                    // so smaller off-diagonal entries wait for later sweeps.
                    mx = (.2 * sm) / (Math.Pow(n, 2));
                }
                else
                {
                    mx = 0.0;
                }

                // go through all off-diagonal matricies and do a Jacobi transformation
                for (int ip = 0; ip < n - 1; ip++)
                {
                    for (int iq = ip + 1; iq < n; iq++) // for p < q
                    {
                        // a_pq is treated as negligible once adding h leaves both |d_p| and |d_q|
                        // unchanged in double precision. This test applies only from sweep index 5
                        // on, so sweep 4 runs with a zero threshold and no skipping.
                        h = 1.0 + 2.0 * Math.Abs(a[ip, iq]);

                        // treat as 0 since they are so small
                        if ((iter > 4) && (Math.Abs(d[ip]) + h == (Math.Abs(d[ip]))) && (Math.Abs(d[iq]) + h == (Math.Abs(d[iq]))))
                        {
                            a[ip, iq] = 0.0;
                        }
                        else if (Math.Abs(a[ip, iq]) > mx)
                        {
                            g = d[iq] - d[ip];

                            // tan(theta) = t is occurrs normally, is we use a minimum precision of 
                            // 1.0+fabs(g) = fabs(g) we'll avoid pivot rotations of magnitudes less than 1e-08
                            if ((Math.Abs(g) + h) == (Math.Abs(g)))
                            {
                                t = a[ip, iq] / g;
                            }
                            else
                            {
                                theta = 0.5 * g / a[ip, iq];
                                // This is the smaller root of t² + 2θt - 1 = 0, which keeps the
                                // rotation angle at or below π/4.
                                t = 1.0 / (Math.Abs(theta) + Math.Sqrt(1.0 + Math.Pow(theta, 2)));

                                if (theta < 0.0)
                                {
                                    t = -t;
                                }
                            }

                            // cosine, sine and tau of the rotation
                            cs = 1.0 / Math.Sqrt(1.0 + Math.Pow(t, 2));
                            s = t * cs;
                            // tau lets each update be written as g - s(h + g·tau), which changes
                            // an element by a small amount instead of recomputing it.
                            tau = s / (1.0 + cs);

                            // h is reassigned inside this expression to t*a_pq, and the three
                            // lines after it use that new value.
                            c[ip] = c[ip] - (h = t * a[ip, iq]);
                            c[iq] = c[iq] + h;
                            d[ip] = d[ip] - h;
                            d[iq] = d[iq] + h;
                            a[ip, iq] = 0.0;

                            // rotate the 4 quadrants according to case 0<=j<p, p<j<q, q<j<n
                            // left quadrant
                            for (int j = 0; j < ip; j++)
                            {
                                // Every index pair below keeps row < column, so only the upper
                                // triangle of a is read and written. The lower triangle is left
                                // untouched, and the upper off-diagonal entries are destroyed.
                                g = a[j, ip];
                                h = a[j, iq];
                                a[j, ip] = g - s * (h + g * tau);
                                a[j, iq] = h + s * (g - h * tau);
                            }

                            // middle
                            for (int j = ip + 1; j < iq; j++)
                            {
                                g = a[ip, j];
                                h = a[j, iq];
                                a[ip, j] = g - s * (h + g * tau);
                                a[j, iq] = h + s * (g - h * tau);
                            }

                            // right
                            for (int j = iq + 1; j < n; j++)
                            {
                                g = a[ip, j];
                                h = a[iq, j];
                                a[ip, j] = g - s * (h + g * tau);
                                a[iq, j] = h + s * (g - h * tau);
                            }

                            // rotate the vectors
                            for (int j = 0; j < n; j++)
                            {
                                // Each column of v accumulates the rotations, so column k ends up
                                // as the eigenvector for d[k].
                                g = v[j, ip];
                                h = v[j, iq];
                                v[j, ip] = g - s * (h + g * tau);
                                v[j, iq] = h + s * (g - h * tau);
                            }
                        }
                    }
                }

                //update with sums of t.matrices
                for (int ip = 0; ip < n; ip++)
                {
                    // The diagonal is refreshed from the start-of-sweep value plus the accumulated
                    // change.
                    b[ip] = b[ip] + c[ip];
                    d[ip] = b[ip];
                    c[ip] = 0.0;
                }
            }
        }

        /// <summary>
        /// Sorts the eigenvalues and swaps the corresponding eigenvector columns simultaneously
        /// </summary>
        /// <param name="n">Number of cases</param>
        /// <param name="d">Real array of values</param>
        /// <param name="v">Columns of eigenvectors</param>
        /// <param name="ascend">True if sorting is ascending</param>
        public static void EigenSort(int n, double[] d, double[,] v, bool ascend = false)
        {
            int i, j, k;
            double p;
            for (i = 0; i < n - 1; i++)
            {
                k = i;
                p = d[i];

                for (j = i + 1; j < n; j++)
                {
                    if (ascend)
                    {
                        // this sorts the vector pairs in ascending order
                        if (d[j] < p)
                        {
                            k = j;
                            p = d[j];
                        }
                    }
                    else
                    {
                        // Because >= is used in descending order, among equal values the last one
                        // is moved forward.
                        if (d[j] >= p)
                        {
                            k = j;
                            p = d[j];
                        }
                    }
                }

                // we found a pair out of order, so modify the vector
                if (k != i)
                {
                    d[k] = d[i];
                    d[i] = p;

                    // switch the corresponding values of the vector
                    for (j = 0; j < n; j++)
                    {
                        // Whole columns of v move with their eigenvalues, so v needs n rows.
                        p = v[j, i];
                        v[j, i] = v[j, k];
                        v[j, k] = p;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Sorts and indexes each array
        /// </summary>
        /// <param name="idx">Index array not sorted</param>
        /// <param name="a">Array to sort</param>
        /// <param name="ascend">True if sorting ascending</param>
        public static void HeapSort(int[] idx, double[] a, bool ascend = true)
        {
            int l, n, r, i, j;
            double temp;
            int idum;
            // Arrays of length 0 or 1 are returned unchanged.
            if ((n = a.Length) <= 1)
            {
                return;
            }
            l = n / 2 + 1;
            r = n - 1;

            // as the indices move down in the array the sorting is completed
            for (; ; )
            {
                // sorting partially done here, because of the clever way the indices
                // start at l, and move down to zero...
                if (l > 0) // partially done, because l start half way down the array...
                {
                    temp = a[--l];
                    // idx moves with every move of a, so idx must be at least as long as a and
                    // ends up in the same order.
                    idum = idx[l];
                }
                else
                {
                    temp = a[r];
                    idum = idx[r];
                    a[r] = a[0];
                    idx[r] = idx[0];
                    --r;
                    if (r == 0)
                    {
                        a[0] = temp;
                        idx[0] = idum;
                        // The method returns here, once the unsorted part has shrunk to one
                        // element.
                        return;
                    }
                }

                // data up through i gets shifted properly by the bubbling process
                i = l;
                j = l + l;
                while (j <= r)
                {
                    // sorting element j-1 (if i = j-1), or element j (if i = j)
                    if (j < r && a[j] < a[j + 1])
                    {
                        j++;
                    }

                    // if we don't resort, we stop.
                    if (temp < a[j])
                    {
                        a[i] = a[j];
                        idx[i] = idx[j];
                        i = j;
                        j += Math.Max(j, 1);
                        continue;
                    }
                    else
                    {
                        j = r + 1;
                    }
                }

                // All elements before l are sorted by definition
                // We shift everything over until we find the element j we are looking for 
                // Afterwards, we drop in element temp at the index i
                a[i] = temp;
                idx[i] = idum;
            }
        }

        /// <summary>
        /// Sorts and indexes each array
        /// </summary>
        /// <param name="idx">Index array not sorted</param>
        /// <param name="a">Array of first element for each index</param>
        /// <param name="ascend">True if ascending sorting</param>
        public static void HeapSort(int[] idx, int[] a, bool ascend = true)
        {
            int l, n, r, i, j;
            int temp;
            int idum;
            if ((n = a.Length) <= 1)
            {
                return;
            }
            l = n / 2 + 1;
            r = n - 1;

            // as the indices move down in the array the sorting is completed
            for (; ; )
            {
                // sorting partially done here, because of the clever way the indices
                // start at l, and move down to zero...
                if (l > 0) // partially done, because l start half way down the array...
                {
                    temp = a[--l];
                    // idx moves with every move of a, so idx must be at least as long as a and
                    // ends up in the same order.
                    idum = idx[l];
                }
                else
                {
                    temp = a[r];
                    idum = idx[r];
                    a[r] = a[0];
                    idx[r] = idx[0];
                    --r;
                    if (r == 0)
                    {
                        a[0] = temp;
                        idx[0] = idum;
                        return;
                    }
                }

                // data up through i gets shifted properly by the bubbling process
                i = l;
                j = l + l;
                while (j <= r)
                {
                    // sorting element j-1 (if i = j-1), or element j (if i = j)
                    if (j < r && a[j] < a[j + 1])
                    {
                        j++;
                    }

                    // if we don't resort, we stop.
                    if (temp < a[j])
                    {
                        a[i] = a[j];
                        idx[i] = idx[j];
                        i = j;
                        j += Math.Max(j, 1);
                        continue;
                    }
                    else
                    {
                        j = r + 1;
                    }
                }

                // All elements before l are sorted by definition
                // We shift everything over until we find the element j we are looking for 
                // Afterwards, we drop in element temp at the index i
                a[i] = temp;
                idx[i] = idum;
            }
        }
    }
}
