using System;
using System.Collections.Generic;
using System.Linq;

namespace Synevan.Numeric
{
    /// <summary>
    /// This static class carries all Lagrange simplex finite elements (line, triangle, tetrahedron etc.)
    /// used in the simplex finite element method.
    /// </summary>
    /// <remarks>
    /// <para>
    /// CONSTRUCTION OF SHAPE FUNCTIONS<br/>
    /// Shape functions are created by determinants, henceforth called <i>Plans</i>.
    /// The shape function is the plan of <i>n+1</i> rows and columns (one augmented by one row filled with 1)
    /// times the column of variables normalised by the plan of coordinates, henceforth called <i>volume</i>.
    /// </para>
    /// <para>
    /// CONSTRUCTION OF AREA COORDINATES<br/>
    /// Area coordinates are constructed in routine <see cref="GetAreaCrd(int, double)"/>
    /// and stored for later use in the dictionary <see cref="Are"/>. The total number of nodes is given in routine
    /// <see cref="AreNumNod(int, double)"/>.
    /// </para>
    /// <para>
    /// SHAPE FUNCTIONS<br/>
    /// Fill dictionaries <see cref="AddLclShp(int, int, List{double[]}, List{double[]})"/> and
    /// <see cref="AddLclDrv(int, int, List{double[]})"/>.
    /// </para>
    /// </remarks>
    public static class Lagrange
    {
        #region singles

        #region shape functions

        /// <summary>
        /// Evaluate the simplex shape function in per element coordinates.
        /// </summary>
        /// <remarks>
        /// See solution method for finite elements in chapter 2 theory in the user's manual.
        /// </remarks>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="pntCrd">   Coordinates of existing (e.g. observation) point. </param>
        /// <param name="smpCrd">   Coordinates of finite element integration point. </param>
        /// <param name="shp">  Shape function evaluated in (x,y,z) of calling observation point. </param>
        /// <param name="scale">    True, normalised shape functions. </param>
        /// <returns>
        /// Shape function evaluated in (x,y,z) of calling observation point.
        /// <para>
        /// Overload for jagged arrays. See chapter 2.4.2 in the User's manual.
        /// </para>
        /// </returns>
        public static double[] Smp(int n, double[] pntCrd, double[][] smpCrd, ref double[] shp, bool scale = false)
        {
            int i, k;
            double[][] shpCof = null;

            if (shp == null)
                shp = new double[n + 1];
            Vec.Init(shp, 0d);
            if (n > 0)
            {
                shpCof = Jag.NewDoubleJagged(n + 1, n + 1);
                shpCof = SmpCoef(ref shpCof, n, smpCrd, null, scale);
                for (i = 0; i < n + 1; i++)
                {
                    shp[i] = shpCof[i][0];
                    for (k = 0; k < n; k++)
                        shp[i] += shpCof[i][k + 1] * pntCrd[k];
                }
            }
            else
                Vec.Init(shp, 1d);
            return shp;
        }

        /// <summary>
        /// Evaluate the simplex shape function in per element coordinates.
        /// </summary>
        /// <remarks>
        /// See solution method for finite elements in chapter 2 theory in the user's manual.
        /// </remarks>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="pntCrd">   Coordinates of existing (e.g. observation) point. </param>
        /// <param name="smpCrd">   Coordinates of finite element integration point. </param>
        /// <param name="shp">  Shape function evaluated in (x,y,z) of calling observation point. </param>
        /// <param name="scale">    True, normalised shape functions. </param>
        /// <returns>
        /// Shape function evaluated in (x,y,z) of calling observation point.
        /// <para>Overload for arrays. See chapter 2.4.2 in the User's manual.</para>
        /// </returns>
        public static double[] Smp(int n, double[] pntCrd, double[,] smpCrd, ref double[] shp, bool scale = false)
        {
            int i, k;
            double[][] shpCof = null;

            if (shp == null)
                shp = new double[n + 1];
            Vec.Init(shp, 0d);
            if (n > 0)
            {
                shpCof = Jag.NewDoubleJagged(n + 1, n + 1);
                shpCof = SmpCoef(ref shpCof, n, smpCrd, null, scale);
                for (i = 0; i < n + 1; i++)
                {
                    shp[i] = shpCof[i][0];
                    for (k = 0; k < n; k++)
                        shp[i] += shpCof[i][k + 1] * pntCrd[k];
                }
            }
            else
                Vec.Init(shp, 1d);
            return shp;
        }

        /// <summary>
        /// Evaluate simplex shape function coefficients in per element coordinates.
        /// </summary>
        /// <remarks>
        /// This method composes coefficients for all shape functions of a simplex element, i.e for each node.<br/>
        /// Per element coordinates are the coordinates of element integration points (simplex points) transformed
        /// into the new coordinates of the 'element of interest', with its origin and sine and cosine directions.<br/>
        /// The old coordinates are the <i>integration (simplex) points</i><br/>
        /// <img src="../Images/Help/Mathnumeric/ShpAll.png" alt="ShpAll.png">
        /// </remarks>
        /// <param name="shpCof">   Simplex shape function coefficients. </param>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="smpCrd">   Coordinates of finite element integration point in other (users) dimension. </param>
        /// <param name="ma">   Element coordinates matrix, including pre-fixed 1 in nodes. </param>
        /// <param name="scale">    Scale shape functions by the element volume.  </param>
        /// <returns>
        /// Shape function coefficients.
        /// <para>
        /// Overload for jagged arrays.<br/> The shape function coefficients have the same dimension as the
        /// simplex coordinates jagged <i>smpCrd</i>. See chapter 2.4.2 in the
        /// User's manual.
        /// </para>
        /// </returns>
        public static double[][] SmpCoef(ref double[][] shpCof, int n, double[][] smpCrd, double[,] ma = null, bool scale = false)
        {
            int i, j;
            double vol = 0d;
            double pos;

            if (shpCof == null)
                shpCof = Jag.Init(Jag.NewDoubleJagged(n + 1, n + 1), 0d);
            double vol2 = 1d / Calc.Factorial(n, 0);
            if (n > 0)
            {
                ma = new double[n + 1, n + 1];
                for (i = 0; i < n + 1; i++)
                {
                    ma[0, i] = 1d;
                    for (j = 0; j < n; j++)
                        ma[j + 1, i] = smpCrd[i][j];
                }
                pos = 1d;
                for (i = 0; i < n + 1; i++)
                {
                    pos = -pos;
                    Calc.NorPlan(ma, i, pos, ref shpCof[i], false);
                }
                if (scale)
                {
                    //calculate volume...
                    vol = Dense.Det(ma) * vol2;
                    if (Math.Abs(vol) <= 1E-24)
                        throw new ArithmeticException("ShapeSimplexCoefficients: simplex has ZERO volume");
                    else
                        vol2 /= vol;
                }
                for (i = 0; i < n + 1; i++)
                    Vec.Multiply(shpCof[i], vol2);
            }
            else
                Jag.Init(shpCof, 1d);
            return shpCof;
        }

        /// <summary>
        /// Calculation of simplex Shape function coefficients.
        /// </summary>
        /// <remarks>
        /// See chapter 2.4.2 solution method for finite elements in the User's manual.<br/>
        /// <img src="../Images/Help/Mathnumeric/ShpAll.png" alt="ShpAll.png">
        /// </remarks>
        /// <param name="shpCof">   Simplex shape function coefficients. </param>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="smpCrd">   Coordinates of finite element integration point. </param>
        /// <param name="ma">   Element coordinate matrix, including pre-fixed 1 in nodes. </param>
        /// <param name="scale">    Scale shape functions by the element volume.  </param>
        /// <returns>
        /// Shape function coefficients.
        /// <para>Overload for arrays.</para>
        /// </returns>
        public static double[][] SmpCoef(ref double[][] shpCof, int n, double[,] smpCrd, double[,] ma = null, bool scale = false)
        {
            int i, j;
            double vol = 0d;
            double pos;

            if (shpCof == null)
                shpCof = Jag.Init(Jag.NewDoubleJagged(n + 1, n + 1), 0d);
            double vol2 = 1d / Calc.Factorial(n, 0);
            if (n > 0)
            {
                ma = new double[n + 1, n + 1];
                for (i = 0; i < n + 1; i++)
                {
                    ma[0, i] = 1d;
                    for (j = 0; j < n; j++)
                        ma[j + 1, i] = smpCrd[i, j];
                }
                pos = 1d;
                for (i = 0; i < n + 1; i++)
                {
                    pos = -pos;
                    Calc.NorPlan(ma, i, pos, ref shpCof[i], false);
                }
                if (scale)
                {
                    //calculate volume...
                    vol = Dense.Det(ma) * vol2;
                    if (Math.Abs(vol) <= 1E-12)
                        throw new ArithmeticException("Element has volume < ZERO in ShapeSimplexCoefficients");
                    else
                        vol2 /= vol;
                }
                for (i = 0; i < n + 1; i++)
                    Vec.Multiply(shpCof[i], vol2);
            }
            else
                Jag.Init(shpCof, 1d);
            return shpCof;
        }

        /// <summary>
        /// Calculate single simplex shape function coefficients.
        /// </summary>
        /// <remarks>
        /// See reference on global simplex shape function coefficients at
        /// <see cref="SmpCoef(ref double[][], int, double[][], double[,], bool)"/>.
        /// </remarks>
        /// <param name="shpCof">   Simplex shape function coefficients. </param>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="k">    Node. </param>
        /// <param name="smpCrd">   Per element coordinates. </param>
        /// <param name="ma">   Element coordinates matrix, including pre-fixed 1 in nodes. Calculated if not given.</param>
        /// <param name="scale">    Scale shape functions by the element volume.  </param>
        /// <returns>
        /// Shape function coefficient  node number 'k'.
        /// <para>Overload for jagged arrays.</para>
        /// </returns>
        public static double[] SmpCoefSingle(ref double[] shpCof, int n, int k, double[][] smpCrd, double[,] ma = null, bool scale = false)
        {
            int i, j;
            double vol = 0d;
            double pos;

            if (shpCof == null)
                shpCof = new double[n + 1];
            Vec.Init(shpCof, 0d);
            if (k >= 0)
            {
                double vol2 = 1d / Calc.Factorial(n, 0);
                if (n > 0)
                {
                    if (ma == null)
                    {
                        ma = new double[n + 1, n + 1];
                        for (i = 0; i < n + 1; i++)
                        {
                            ma[0, i] = 1d;
                            for (j = 0; j < n; j++)
                                ma[j + 1, i] = smpCrd[i][j];
                        }
                    }
                    pos = Math.Pow(-1d, k + 1);
                    Calc.NorPlan(ma, k, pos, ref shpCof, false);
                    if (scale)
                    {
                        //calculate volume...
                        vol = Dense.Det(ma) * vol2;
                        if (Math.Abs(vol) <= 1E-12)
                            throw new ArithmeticException("Element has volume < ZERO in ShapeSimplexCoefficients");
                        else
                            vol2 /= vol;
                    }
                    Vec.Multiply(shpCof, vol2);
                }
            }
            else
                Vec.Init(shpCof, 1d);
            return shpCof;
        }

        /// <summary>
        /// Single precision calculation of element volume.
        /// </summary>
        /// <remarks>
        /// Executable in the element coordinate system. For the element plan
        /// of coordinates, augment the plan with a pre-fixed row for one in the
        /// plan, then add the result by the square of each equation in the n+1 dimensional plan:<br/>
        /// <img src="../Images/Help/Mathnumeric/vol3.png" alt="vol3.png">
        /// </remarks>
        /// <param name="smpCrd">   Element coordinates (ma). </param>
        /// <param name="n">    Element dimension. </param>
        /// <param name="ind">  Special node index. </param>
        /// <param name="kod">  Layer code; if negative it is determined from the remaining nodes. </param>
        /// <returns>
        /// Volume.
        /// </returns>
        public static double SmpVolume(this double[,] smpCrd, int n, int kod, int[] ind = null)
        {

            double vol = 0d;
            //# get all rows, potential maximum is n+1 
            int numRow = Math.Min(n + 1, smpCrd.GetLength(0));
            int dim = n + 1;

            //augment plan coordinates with one in first column 
            double[,] pntCrd = new double[n + 1, n + 1];

            for (int i = 0; i < numRow; i++) pntCrd[i, 0] = 1.0;
            //create plan coordinates 
            if (ind != null)
                for (int i = 0; i < numRow; i++)
                    for (int j = 1; j < dim; j++)
                        pntCrd[i, j] = smpCrd[ind[i], j - 1];
            else
                for (int i = 0; i < numRow; i++)
                    for (int j = 1; j < dim; j++)
                        pntCrd[i, j] = smpCrd[i, j - 1];

            //paranoid : some nodes may overlap, flag for erase of new node
            //check for overlap
            var add = new int[numRow];
            Vec.Init(add, 1);

            //flag overlaps
            for (int j = 0; j < numRow; j++)
                if (add[j] != 0)
                    for (int i = j + 1; i < numRow; i++)
                        if (add[i] != 0)
                        {
                            bool ok = false;
                            for (int k = 1; k < dim; k++)
                            {
                                if (Math.Abs(pntCrd[j, k] - pntCrd[i, k]) > 1e-12)
                                {
                                    ok = true;
                                    break;
                                }
                            }

                            if (!ok)
                                add[i] = 0;
                        }



            //getting new node indexes, eliminating overlaps
            int[] idx = new int[Vec.Sum(add)];

            int cnt = 0;
            idx[cnt] = 0;
            for (int j = 1; j < numRow; j++)
                if (add[j] != 0)
                {
                    cnt++;
                    idx[cnt] = j;
                }

            int numOvr = n - cnt;

            //get eliminated nodes 
            int numOvr2 = 0;
            int[] rmv = null;
            if (kod >= 0)
            {
                Topology.GetLayerFixedByKodSmp(n, kod, ref numOvr2, ref rmv);
                if (numOvr2 < numOvr) return vol;
                idx = Calc.ExcludeIndex(rmv, n + 1, ref idx);
            }
            else
            {
                rmv = Calc.ExcludeIndex(idx, n + 1, ref rmv);
                Topology.GetLayerKodByFixedSmp(n, ref kod, ref numOvr2, rmv);
            }

            int num = idx.Length;
            //forming all combinations of in-
            int[][] cmbFirst = Comb.GetCnmCombinations(n, num - 1);

            double[,] ma = new double[num, num];

            double pos = 1;

            for (int v = 0; v < cmbFirst.GetLength(0); v++)
            {
                for (int i = 0; i < num; i++)
                {
                    ma[i, 0] = 1d;

                    for (int j = 0; j < num - 1; j++)
                    {
                        ma[i, j + 1] = pntCrd[idx[i], cmbFirst[v][j] + 1];
                    }
                }

                double det = Dense.Det(ma);

                pos *= Math.Abs(det) > 1e-14 ? Math.Sign(det) : +1;
                vol += det * det;
            }

            //calculate volume... 
            // divide only by all points less one
            vol = pos * Math.Sqrt(vol) / Calc.Factorial(n - numOvr2);

            if (Math.Abs(vol) >= 1e-14)
                return vol;
            else
                return 0.0;
        }

        /// <summary>
        /// Shape function matrix normal algorithm.
        /// </summary>
        /// <remarks>
        /// Here: Coordinates of mesh nodes or hyper surface coordinates (of any dimension).<br/>
        /// <para></para>
        /// Here: Applies to nodes that generate hyperplane whose normal will be made.
        /// The order and sequence of nodes and coordinates may not be from physical topology, see below.
        /// </remarks>
        /// <param name="ma">   Shape function matrix. </param>
        /// <param name="nor">  Normal. </param>
        /// <param name="crd">  Coordinates. </param>
        /// <param name="crdJag">   Jagged coordinates of mesh nodes or hyper surface. </param>
        /// <returns></returns>
        public static double[] SmpNormal(this double[,] ma, ref double[] nor, double[,] crd = null, double[][] crdJag = null)
        {
            int num = 0;
            int dim = ma.GetLength(1);
            if (nor==null)
                nor = new double[dim];
            double[,] mat = Dense.Init(new double[dim, dim], 0);
            // check if some are missing
            if (crd != null)
            {
                num = crd.GetLength(0);
                for (int i = 1; i < num; i++)
                    for (int j = 0; j < dim; j++)
                        mat[j, dim - num + i] = crd[i, j] - crd[0, j];
            }
            if (crdJag != null)
            {
                num = crdJag.Length;
                for (int i = 1; i < num; i++)
                    for (int j = 0; j < dim; j++)
                        mat[j, dim - num + i] = crdJag[i][j] - crdJag[0][j];
            }
            for (int i = 1; i < dim - num + 1; i++)
                for (int j = 0; j < dim; j++)
                    mat[j, i] = ma[i - 1, j];
            return Calc.NorPlan(mat, 0, Math.Pow(-1,dim+num), ref nor, true);
        }

        #endregion

        #region derivatives

        /// <summary>
        /// Calculates the plan of derivatives of all shape functions.<br/>
        /// The routine calculates the shape functions (shape function matrix) first. In a second loop over rows (or columns) the derivatives are evaluated in each unknown separately.
        /// <para></para>
        /// Overload for jagged arrays.
        /// </summary>
        /// <param name="drv">  The shape function derivatives. </param>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="smpCrd">   Coordinates of finite element integration point. </param>
        /// <param name="scale">    Scale shape functions by the element volume. </param>
        /// <returns>
        /// The shape functions derivatives.
        /// <para></para>
        /// Overload for jagged arrays.
        /// </returns>
        public static double[][] DrvSmp(double[][] drv, int n, double[][] smpCrd, bool scale=false)
        {
            double[][] shpCof = null;

            // get shape function coefficients
            shpCof = SmpCoef(ref shpCof, n, smpCrd, null, scale);

            // get derivatives from shape function coefficients
            for (int i = 0; i < n + 1; i++)
                drv[i] = Vec.CopyTo(shpCof[i], drv[i], 1, n + 1);
            
            return drv;
        }

        /// <summary>
        /// Creates the plan of derivatives of all shape functions.<br/>
        /// The routine calculates the shape functions first.
        /// In a second loop over rows (or columns) the derivatives are evaluated in each
        /// unknown separate.
        /// <para></para>
        /// Overload for arrays.
        /// </summary>
        /// <param name="drv">  The shape function derivatives. </param>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="smpCrd">   Coordinates of finite element integration point. </param>
        /// <param name="scale">    Scale shape functions by the element volume. </param>
        /// <returns>
        /// The shape functions derivatives.
        /// </returns>
        public static double[][] DrvSmp(double[][] drv, int n, double[,] smpCrd, bool scale = false)
        {
            double[][] shpCof = null;

            // get shape function coefficients
            shpCof = SmpCoef(ref shpCof, n, smpCrd, null, scale);

            // get derivatives from shape function coefficients
            for (int i = 0; i < n + 1; i++)
                drv[i] = Vec.CopyTo(shpCof[i], drv[i], 1, n + 1);

            return drv;
        }

        /// <summary>
        /// Direct solution for derivatives of all shape functions: numerical derivatives of each shape function with respect to all n unknowns for each arrangement in the plan <br/>
        /// Each element dimension has its own plan for the shape functions and the derivatives thereof.
        /// </summary>
        /// <param name="drv">  The shape function derivatives. </param>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="k">    Node. </param>
        /// <param name="smpCrd">   Coordinates of finite element integration point. </param>
        /// <param name="scale">    Scale shape functions by the element volume. </param>
        /// <returns>
        /// The shape functions derivatives.
        /// </returns>
        public static double[] DrvSmpSingle(double[] drv, int n, int k, double[][] smpCrd, bool scale = false)
        {
            double[] shpCof = null;

            // get shape function coefficient of node 'k'
            shpCof = SmpCoefSingle(ref shpCof, n, k, smpCrd, null, scale);

            // get derivatives from shape function coefficient
            drv = Vec.CopyTo(shpCof, drv, 1, n + 1);

            return drv;
        }

        /// <summary>
        /// Analytic solution for derivatives of all shape functions: numerical derivatives of each shape function with respect to all n unknowns for each arrangement in the plan <br/>
        /// Each element dimension has its own plan for the shape functions and the derivatives thereof.
        /// See theory chapter 2.7.5 in the User's manual for ratios of derivatives.
        /// </summary>
        /// <param name="drv">  The shape function derivatives. </param>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="k">    Node. </param>
        /// <param name="smpCrd">   Coordinates of finite element integration point. </param>
        /// <param name="volume">   Volume. </param>
        /// <param name="scale">    Scale shape functions by the element volume. </param>
        /// <returns>
        /// The derivatives.
        /// </returns>
        public static double[] DrvSmpSingleAnl(double[] drv, int n, int k, double[][] smpCrd, double volume, bool scale = false)
        {
            int numRow = n + 1;
            double[,] shp = new double[numRow, numRow];

            double[,] block = new double[n, n];

            if (k >= 0)
            {
                double shpMul = scale ? 1E+0d / Calc.Factorial(n) / volume : 1E+0d / Calc.Factorial(n);
                if (n > 0)
                {
                    for (int i = 0; i < numRow; i++)
                    {
                        shp[i, 0] = 1.0;
                        for (int j = 0; j < n; j++)
                            shp[i, j + 1] = smpCrd[i][j];
                    }
                    double pnm = Math.Pow(-1d, k);  // sign of the cofactor
                    for (int s = 1; s < numRow; s++)
                    {
                        pnm = -pnm;
                        //create a square matrix from piece of plan equations
                        int count1 = 0; //loop var
                        for (int i = 0; i < numRow; i++) // over all existing rows in leftover plan
                        {
                            if (i != k)
                            {
                                int count2 = 0; //loop var
                                for (int j = 0; j < numRow; j++)
                                {
                                    if (j != s)
                                    {
                                        block[count1, count2] = shp[i, j];
                                        count2++;
                                    }
                                }
                                count1++;
                            }

                        }
                        drv[s-1] = pnm * shpMul * Dense.Det(block);
                    }
                }
            }
            return drv;
        }

        /// <summary>
        /// Get coordinates of positions x,y,z,... in the area coordinate system.
        /// </summary>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="m">    Order. </param>
        /// <param name="node"> Node. </param>
        /// <returns>
        /// The area coordinates.
        /// </returns>
        public static double[] GetAreaCrdSingle(int n, int m, int node)
        {
            double areStr;
            areStr = m > 0 ? 1E+00d : 1e0d/(n+1);// surface one, edges 1/2
            double areMax = areStr / Math.Max(m, 1);
            double[] areStrSet = null;
            double[] areLclSet = null; //the new position order
            List<double[]> rootList = new List<double[]>();

            // every element growth from plateau node
            int[][] pmcAll = Comb.GetPmCombinations(n + 1);

            //get pure area apex coordinates
            GetAreaSet(lvl: 0, maxLvl: n, areStr, areStr, areMax, areStrSet, rootList);

            //get permuted area coordinates, very inefficient, there is no need 
            //to overhead the area generation method
            List<double[]> areLst = new List<double[]>();

            // get total number of base entities, order not honored(!)
            int totLvl = rootList.Count;

            int num = 0;

            for (int i = 0; i < totLvl; i++)
            {
                areStrSet = rootList[i]; //pure node
                if ((i > 0 ? ++num : num) == node) return areStrSet;

                Vec.CopyTo(rootList[i], ref areStrSet, 0, -1);
                int indStr = areLst.Count;
                areLst.Add(areStrSet);

                //permutate first pure node
                for (int j = 1; j < pmcAll.Length; j++)
                {
                    areLclSet = new double[n + 1];
                    for (int k = 0; k <= n; k++)
                        areLclSet[k] = areStrSet[pmcAll[j][k]];

                    bool newEntr = true;
                    //check if new
                    for (int k = indStr; k < areLst.Count; k++)
                        if (Vec.Equal(areLclSet, areLst[k], 1e-12))
                            newEntr = false;

                    if (newEntr)
                    { 
                        if (++num == node) return areLclSet;
                        areLst.Add(areLclSet);
                    }
                }
            }

            // node not found
            return null;
        }

        /// <summary>
        /// Set up area coordinates.
        /// </summary>
        /// <remarks>
        /// Internal: the 'aux' routine. 
        /// </remarks>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="m">    Order. </param>
        /// <returns>
        /// The area.
        /// </returns>
        public static List<double[]> GetAreaCrd(int n, double m)
        {
            if (Are.ContainsKey(n) && Are[n].ContainsKey(m))
                return Are[n][m];
            else
            {

                int ordInt = (int)m;
                double areStr;
                areStr = m > 0e0d ? 1e0d : 1e0d/(n+1);// surface one, edges 1/2
                double areMax = areStr / Math.Max(ordInt, 1);
                double[] areStrSet = null;
                double[] areLclSet = null; //the new position order
                List<double[]> rootList = new List<double[]>();

                // every element growth from plateau node
                int[][] pmcAll = Comb.GetPmCombinations(n + 1);

                //get pure area apex coordinates
                GetAreaSet(0, n, areStr, areStr, areMax, areStrSet, rootList);

                // add to the list the centre node
                if (m - ordInt > 1e-8 && ordInt % (n + 1) != 0)
                    rootList.Add(Vec.Init(new double[n + 1], 1e0d / (n + 1)));
                //get permuted area coordinates, very inefficient, there is no need 
                //to overhead the area generation method
                List<double[]> areLst = new List<double[]>();

                // get total number of base entities, order not honored(!)
                int totLvl = rootList.Count;


                for (int i = 0; i < totLvl; i++)
                {
                    areStrSet = rootList[i]; //pure node
                    Vec.CopyTo(rootList[i], ref areStrSet, 0, -1);
                    int indStr = areLst.Count;
                    areLst.Add(areStrSet);

                    //permutate first pure node
                    for (int j = 1; j < pmcAll.Length; j++)
                    {
                        areLclSet = new double[n + 1];
                        for (int k = 0; k <= n; k++)
                            areLclSet[k] = areStrSet[pmcAll[j][k]];

                        bool newEntr = true;
                        //check if new
                        for (int k = indStr; k < areLst.Count; k++)
                            if (Vec.Equal(areLclSet, areLst[k], 1e-12))
                                newEntr = false;

                        if (newEntr)
                            areLst.Add(areLclSet);
                    }
                }
                // create degreee or order for this (n,ordPar) pair, use only if distinct (new) 
                if (!AreDeg.ContainsKey(n))
                    AreDeg[n] = new Dictionary<int, double>();
                if (!AreDeg[n].ContainsKey(areLst.Count))
                    AreDeg[n][areLst.Count] = m;

                if (!Are.ContainsKey(n))
                    Are[n] = new Dictionary<double, List<double[]>>();
                if (!Are[n].ContainsKey(m))
                    Are[n][m] = areLst;

                return areLst;
            }
        }

        /// <summary>
        /// Set up integer area coordinates.
        /// </summary>
        /// <remarks>
        /// Internal: the 'aux' routine. 
        /// </remarks>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="m">    Order. </param>
        /// <returns>
        /// The area.
        /// </returns>
        public static List<int[]> GetAreaCrdInt(int n, double m)
        {
            int ordInt = Math.Max((int)m, 1);
            int[] areStrSet = null;
            int[] areLclSet = null; //the new position order
            List<int[]> rootList = new List<int[]>();

            // every element growth from plateau node
            int[][] pmcAll = Comb.GetPmCombinations(n + 1);

            //get pure area apex coordinates
            GetAreaSetInt(0, n, ordInt, ordInt, areStrSet, rootList);


            //get permuted area coordinates, very inefficient, there is no need 
            //to overhead the area generation method
            List<int[]> areLst = new List<int[]>();

            // get total number of base entities, order not honored(!)
            int totLvl = rootList.Count;


            for (int i = 0; i < totLvl; i++)
            {
                areStrSet = rootList[i]; //pure node
                Vec.CopyTo(rootList[i], ref areStrSet, 0, -1);
                int indStr = areLst.Count;
                areLst.Add(areStrSet);

                //permutate first pure node
                for (int j = 1; j < pmcAll.Length; j++)
                {
                    areLclSet = new int[n + 1];
                    for (int k = 0; k <= n; k++)
                        areLclSet[k] = areStrSet[pmcAll[j][k]];

                    bool newEntr = true;
                    //check if new
                    for (int k = indStr; k < areLst.Count; k++)
                        if (Vec.Equal(areLclSet, areLst[k]))
                            newEntr = false;

                    if (newEntr)
                        areLst.Add(areLclSet);
                }
            }
            return areLst;
        }

        #region help


        /// <summary>
        /// Calculate area coordinates recursively.
        /// </summary>
        /// <param name="lvl">  Internal level. </param>
        /// <param name="maxLvl">   Maximum internal level. </param>
        /// <param name="areStr">   The start area. </param>
        /// <param name="areMax">   The maximum area. </param>
        /// <param name="step">   Step size in this direction. </param>
        /// <param name="set">     The area set. </param>
        /// <param name="list">     The list. </param>
        public static void GetAreaSet(int lvl, int maxLvl,double areStr, double areMax, double step,double[] set, List<double[]> list)
        {
            bool alloc = lvl == 0 ? true : false;
            for (double i = areStr; i > 1e-8; i -= step)
            {
                if (alloc)
                {
                    // copy area
                    double[]cpy = set;
                    // new area
                    set = new double[maxLvl + 1];
                    // old area
                    for (int j = 0; j < lvl; j++) set[j] = cpy[j];
                }
                set[lvl] = i;
                double sum = Math.Min( i,1- Vec.Sum(set));
                if (sum > 1e-8)
                {
                    if (lvl < maxLvl)
                        GetAreaSet(lvl+1,maxLvl,sum,areMax, step,set, list);
                }
                else
                {
                    list.Add(set);
                    alloc = true;
                }
            }
        }

        /// <summary>
        /// Calculate integer area coordinates recursively.
        /// </summary>
        /// <param name="lvl">  Internal level. </param>
        /// <param name="maxLvl">   Maximum internal level. </param>
        /// <param name="areStr">   The start area. </param>
        /// <param name="areMax">   The maximum area. </param>
        /// <param name="set">     The area set. </param>
        /// <param name="list">     The list. </param>
        public static void GetAreaSetInt(int lvl, int maxLvl, int areStr, int areMax, int[] set, List<int[]> list)
        {
            bool alloc = lvl == 0 ? true : false;
            for (int i = areStr; i > 0; i--)//zero dual, greater prime
            {
                if (alloc)
                {
                    // copy area
                    int[] cpy = set;
                    // new area
                    set = new int[maxLvl + 1];
                    // old area
                    for (int j = 0; j < lvl; j++) set[j] = cpy[j];
                }
                set[lvl] = i;
                int sum = Math.Min(i, areMax - (int)Vec.Sum(set));
                if (sum > 0)
                {
                    if (lvl < maxLvl)
                        GetAreaSetInt(lvl + 1, maxLvl, sum, areMax, set, list);
                }
                else
                {
                    list.Add(set);
                    alloc = true;
                }
            }
        }

        /// <summary>
        /// Evaluate number of nodes per element as a function of order.
        /// </summary>
        /// <param name="n">  The dimension. </param>
        /// <param name="m">  The order. </param>
        /// <returns>
        /// The total number of nodes including center for order ge n+1.
        /// </returns>
        public static int AreNumNod(int n, double m)
        {
            int res = 0;
            int ordInt = (int)m;
            if (n == 0)// singular point
                res = 1;
            if (n > 0)// all ratios
            {
                int[] areStr = Vec.Init(new int[n], 1);
                for (int i = 0; i < ordInt; i++)
                {
                    areStr[0]++;
                    for (int j = 1; j < n; j++)
                        areStr[j] += areStr[j - 1];
                }
                res = areStr[n - 1];
                // add to the list the centre node
                if (m - ordInt > 1e-8 && ordInt % (n + 1) != 0)
                    res++;
            }
            return res;
        }

        /// <summary>
        /// Get simplex nodes according to order.
        /// </summary>
        /// <param name="are">  The list of area coordinates. </param>
        /// <param name="numDiv">   The order. </param>
        /// <param name="ordered">  True to ordered to get the lowest node sum reading left to right. </param>
        /// <returns>
        /// The simplex node coordinates for the integration according to order.
        /// </returns>
        public static List<List<double[]>> GetAreaSubSmp(List<int[]>are, int numDiv, bool ordered=false)
        {
            int dim = are[0].Length;
            int[][] cmbSmp = Comb.GetCnmCombinations(are.Count, are[0].Length);
            int[][] cmbEdg = Comb.GetCnmCombinations(are[0].Length, 2);
            List<List<double[]>> subAre = new List<List<double[]>>();
            if (numDiv == 0)
            {
                double[] ctr = Vec.Init(new double[are[0].Length], 1d/3d);
                for (int i = 0;i < cmbEdg.Length; i++)
                {
                    List<double[]> subEle = new List<double[]>();
                    for (int j = 0; j < cmbEdg[i].Length; j++)
                        subEle.Add(Vec.ToDouble(are[cmbEdg[i][j]]));
                    subEle.Add(ctr);
                    subAre.Add(subEle);
                }
            }
            else
            {
                for (int i = 0; i < cmbSmp.Length; i++)
                {
                    List<int[]> subEle = new List<int[]>();
                    for (int j = 0; j < cmbSmp[i].Length; j++)
                        subEle.Add(are[cmbSmp[i][j]]);

                    // check if the new element have the right distance of each other
                    // accepted node simplex
                    // it is: cinsidered, for example, true in [[0 0 1][0 1 1][1 0 1][0 1 0]]
                    // it is not: considered, false in [[1 0 1][1 1 0][0 1 1]]
                    if (CheckAreaSmp(subEle, cmbEdg))
                    {
                        subAre.Add(subEle.ToDouble(numDiv));
                    }
                }
            }
            // order list of simplices
            if (ordered && subAre.Count > 0)
            {
                //store arrays of summation and sorted arrays of summation
                double[][] subCrd = new double[subAre.Count][], subCrd2 = new double[subAre.Count][];
                double[][][] subEle = new double[subAre.Count][][], subEle2 = new double[subAre.Count][][];
                for (int i = 0; i < subAre.Count; i++)
                {
                    subEle[i] = new double[dim][];
                    subEle2[i]= new double[dim][];
                    for (int j = 0; j < dim; j++) subEle[i][j] = subAre[i][j];
                }
                for (int i = 0;i < subAre.Count; i++)
                {
                    List<double[]> ele = subAre[i];
                    double[] arr = new double[dim];
                    foreach (double[] are2 in ele)
                        Vec.Plus(arr, are2);
                    subCrd[i] = Vec.Divide(arr, dim);
                }

                double[] lclCrd = new double[subAre.Count];
                double[] lclEle = new double[dim];
                for (int j = 0; j < dim - 1; j++)
                {
                    int mrk0 = 0, mrk = 0;
                    while (mrk  < subAre.Count)
                    {
                        for (int i = mrk0 + 1; i < subAre.Count; i++)
                            if (Math.Abs(lclCrd[mrk0] - lclCrd[i]) > 1e-8)
                            {
                                mrk = i;
                                break;
                            }
                        // we are at the end of list
                        if (mrk == mrk0)
                            mrk = subAre.Count;
                        if (mrk > mrk0)
                        {
                            int num = mrk - mrk0;
                            double[] crd1 = new double[num];
                            int[] idx = new int[num];
                            for (int i = 0; i < num; i++)
                            {
                                crd1[i] = subCrd[i + mrk0][j];
                                idx[i] = i;
                            }

                            // heap sort using this framework works for inverse sorting - else sort and count from zero
                            NumMethods.HeapSort(idx, crd1, true);
                            for (int i = num - 1; i >= 0; i--)
                            {
                                int k1 = idx[i] + mrk0;
                                int k2 = num - 1 - i + mrk0;
                                for (int k = 0; k < dim; k++)
                                    subEle2[k2][k] = subEle[k1][k];
                                subCrd2[k2] = subCrd[k1];
                            }
                        }
                        mrk0 = mrk;
                    }

                    // order internally 
                    for (int i = 0; i < subAre.Count; i++)
                    {
                        subCrd[i] = subCrd2[i];
                        lclCrd[i] = subCrd2[i][j];
                        mrk0 = 0;
                        mrk = 0;
                        for (int k = 0; k < dim; k++)
                        {
                            lclEle[k] = j> 0 ? subEle[i][k][j-1] : 0.0; 
                        }
                        while (mrk < dim)
                        {
                            for (int k = mrk0 + 1; k < dim; k++)
                                if (Math.Abs(lclEle[mrk0] - lclEle[k]) > 1e-8)
                                {
                                    mrk = k;
                                    break;
                                }
                            // we are at the end of list
                            if (mrk == mrk0)
                                mrk = dim;
                            if (mrk > mrk0)
                            {
                                int num = mrk - mrk0;
                                double[] crd1 = new double[num];
                                int[] idx = new int[num];
                                for (int k = 0; k < num; k++)
                                {
                                    crd1[k] = subEle2[i][k+ mrk0][j];
                                    idx[k] = k;
                                }

                                // heap sort using this framework works for inverse sorting - else sort and count from zero
                                NumMethods.HeapSort(idx, crd1, true);
                                for (int k = num - 1; k >= 0; k--)
                                {
                                    int k1 = idx[k] + mrk0;
                                    int k2 = num - 1 - k + mrk0;
                                    subEle[i][k2] = subEle2[i][k1];
                                }
                            }
                            mrk0 = mrk;
                        }

                    }
                }
                // remove previous version
                subAre.Clear();
                // write back
                for (int i = 0; i < subEle.Length; i++)
                {
                    List<double[]> ele = new List<double[]>();
                    for (int j = 0; j < dim; j++) ele.Add(subEle[i][j]);
                    subAre.Add(ele); 
                }
            }
            return subAre;
        }
        /// <summary>
        /// Check if new simplex is valid.
        /// </summary>
        /// <param name="are">  The area coordinates. </param>
        /// <param name="edgCmb">   The edge cmb. </param>
        /// <returns>
        /// <c>true</c> if it succeeds, <c>false</c> if it fails.
        /// </returns>
        public static bool CheckAreaSmp(List<int[]> are, int[][] edgCmb)
        {
            int[] area = new int[are[0].Length];
            for (int i = 0; i < edgCmb.Length; i++)
            {
                // if norm is greater then one, node is not accepted for the simplex
                if (Vec.MaxValAbs(Vec.Minus(are[edgCmb[i][0]],are[edgCmb[i][1]],area))!=1)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// to Double.
        /// </summary>
        /// <param name="are">  The area coordinates. </param>
        /// <param name="ord">  The order. </param>
        /// <returns>
        /// A List&lt;double[]&gt;
        /// </returns>
        public static List<double[]> ToDouble(this List<int[]> are, int ord)
        {
            List<double[]> are2 = new List<double[]>();
            for (int i = 0; i< are.Count; i++)
            {
                double[] are3 = new double[are[i].Length];
                for (int j = 0; j < are[i].Length; j++)
                    are3[j] = (double)are[i][j] / (double)ord;
                are2.Add(are3);
            }
            return are2;
        }
        #endregion

        /// <summary>
        /// Get global coordinates of a triangle (Tri) local coordinates.
        /// </summary>
        /// <param name="triCrd">   Triangle coordinates. </param>
        /// <param name="pntShp">   The point shape. </param>
        /// <returns>
        /// The global coordinates.
        /// </returns>
        public static double[] GetGlobalCrd(double[,] triCrd, double[] pntShp)
        {
            double[] res = null;
            return res = Dense.MatMul(triCrd, pntShp, ref res, 0, -1, true);
        }

        /// <summary>
        /// Get global coordinates of a triangle (Tri) local coordinates.
        /// </summary>
        /// <param name="triCrd">   Triangle coordinates. </param>
        /// <param name="pntShp">   The shape. </param>
        /// <returns>
        /// The global coordinates.
        /// </returns>
        public static double[] GetGlobalCrd(double[][] triCrd, double[] pntShp)
        {
            double[] res = null;
            return res = Dense.MatMul(triCrd, pntShp, ref res, 0, -1, true);
        }

        // The following methods evaluate shape functions and derivatives in triangle
        // local coordinates.

        #region "triangles"

        /// <summary>
        /// Evaluate Lagrange shape function in a triangle: Creates all shape
        /// functions of the given triangle and area input. Allocates 'shp' if it is null.
        /// <para>Shape functions are calculated on each triangle node, basic input are the area coordinates
        /// as returned by <see cref="GetAreaCrd(int, double)"/>.</para>
        /// </summary>
        /// <param name="n">  Dimension. </param>
        /// <param name="order">    The order. </param>
        /// <param name="pntAre">   The point area (pnt). </param>
        /// <param name="are">  Area. </param>
        /// <param name="shp">  The shape function. </param>
        /// <returns>
        /// The triangle shape function.
        /// </returns>
        public static double[] TriAre(int n, int order, double[] pntAre, List<double[]> are = null, double[] shp = null)
        {
            if (are == null)
                are = GetAreaCrd(n, order);

            if (shp == null)
                shp = new double[are.Count];

            for (int i = 0; i < are.Count; i++)
                shp[i] = TriAreSingle(n, order, pntAre, are[i]);
            return shp;
        }

        /// <summary>
        /// Evaluate Lagrange shape function in a triangle
        /// </summary>
        /// <param name="n">Dimension.</param>
        /// <param name="order">The order.</param>
        /// <param name="pntAre">Area coordinates of the point.</param>
        /// <param name="are">Area coordinates of the node.</param>
        /// <returns></returns>
        public static double TriAreSingle(int n, int order, double[] pntAre, double[] are)
        {
            // create plan of base functions for each axis the specific base function V(x) for each node, each var
            double basFun = 1.0d;
            for (int j = 0; j <= n; j++)
                basFun *= LagrangeFun(order, are[j], are[j], pntAre[j]);

            return basFun;
        }

        /// <summary>
        /// Evaluate Lagrange shape function derivatives in a triangle for all nodes.
        /// Allocates 'drv' if it is null or of the wrong size.
        /// </summary>
        /// <param name="n">Dimension.</param>
        /// <param name="order">The order.</param>
        /// <param name="pntAre">Area coordinates of the point.</param>
        /// <param name="JB">Jacobian.</param>
        /// <param name="drv">The derivatives.</param>
        /// <returns></returns>
        public static double[][] DrvTri(int n, int order, double[] pntAre, double[,] JB, double[][] drv = null)
        {
            List<double[]> are = GetAreaCrd(n, order);
            if (drv == null || drv.GetLength(0) != are.Count || drv[0].Length != n)
                drv = Jag.NewDoubleJagged(are.Count, n);
            for (int i = 0; i < are.Count; i++)
            {
                drv[i] = DrvTriSingle(n, order,i, pntAre, JB, null);
            }
            return drv;
        }
        /// <summary>
        /// Store shape functions at the given points for all nodes of order.
        /// </summary>
        /// <param name="n">Dimension.</param>
        /// <param name="order">The order.</param>
        /// <param name="pntAre">Area coordinates of the points.</param>
        /// <param name="nodAre">Area coordinates of the nodes.</param>
        public static Dictionary<int, Dictionary<int, Dictionary<double[],Dictionary<int, double>>>> AddLclShp(int n, int order, List<double[]> pntAre,List<double[]> nodAre = null)
        {
            if (nodAre == null)
                nodAre = GetAreaCrd(n, order);
            if (!LclShp.ContainsKey(n))
                LclShp[n] = new Dictionary<int, Dictionary<double[], Dictionary<int, double>>>();
            if (!LclShp[n].ContainsKey(order))
                LclShp[n][order] = new Dictionary<double[], Dictionary<int, double>>();
            Dictionary<double[], Dictionary<int, double>> dic1 = LclShp[n][order];
            for (int i=0;i < pntAre.Count; i++ )
            {
                double[] pntCrd = pntAre[i];
                if (!dic1.ContainsKey(pntCrd))
                    dic1[pntCrd] = new Dictionary<int, double>();
                for (int j = 0; j < nodAre.Count; j++)
                {
                    if (!dic1[pntCrd].ContainsKey(j))
                    {
                        dic1[pntCrd][j] = Lagrange.TriAreSingle(n, order, pntCrd, nodAre[j]);
                    }
                }
            }
            return LclShp;
        }

        /// <summary>
        /// Store local derivatives at the given points for all nodes of order.
        /// </summary>
        /// <param name="n">Dimension.</param>
        /// <param name="order">The order.</param>
        /// <param name="pntAre">Area coordinates of the points.</param>
        public static Dictionary<int, Dictionary<int, Dictionary<double[], Dictionary<int, double[]>>>> AddLclDrv(int n, int order, List<double[]> pntAre)
        {
            List<double[]> nodAre = GetAreaCrd(n, order);
            if (!LclDrv.ContainsKey(n))
                LclDrv[n] = new Dictionary<int, Dictionary<double[], Dictionary<int, double[]>>>();
            if (!LclDrv[n].ContainsKey(order))
                LclDrv[n][order] = new Dictionary<double[], Dictionary<int, double[]>>();
            Dictionary <double[], Dictionary<int, double[]>> dic1 = LclDrv[n][order];
            for (int i = 0; i < pntAre.Count; i++)
            {
                double[] pntCrd = pntAre[i];
                if (!dic1.ContainsKey(pntCrd))
                    dic1[pntCrd]= new Dictionary<int, double[]>();
                for (int j = 0; j < nodAre.Count; j++)
                {
                    if (!dic1[pntCrd].ContainsKey(j))
                    {
                        double[] drvLcl = new double[n];
                        for (int k = 0; k < n; k++)
                        {
                            drvLcl[k] = Lagrange.DrvTriLclSingle(n, order, k, n, pntCrd, nodAre[j]);
                        }
                        dic1[pntCrd][j] = drvLcl;
                    }
                }
            }
            return LclDrv;
        }

        /// <summary>
        /// Evaluate Lagrange shape function derivative of a single node in a triangle.
        /// Local derivatives are taken from, or stored in, <see cref="LclDrv"/>.
        /// </summary>
        /// <param name="n">Dimension.</param>
        /// <param name="order">The order.</param>
        /// <param name="nod">Node.</param>
        /// <param name="pntAre">Area coordinates of the point.</param>
        /// <param name="JB">Jacobian.</param>
        /// <param name="drv">The derivative; allocated if null or of the wrong size.</param>
        /// <returns></returns>
        public static double[] DrvTriSingle(int n, int order, int nod, double[] pntAre, double[,] JB, double[] drv = null)
        {
            if (drv == null || drv.Length != n)
                drv = new double[n];
            double[] drvLcl;
            if (LclDrv.ContainsKey(n) && LclDrv[n].ContainsKey(order) && LclDrv[n][order].ContainsKey(pntAre) && LclDrv[n][order][pntAre].ContainsKey(nod))
            {
                drvLcl = LclDrv[n][order][pntAre][nod];
            }
            else
            {
                drvLcl = new double[n];
                double[] are = GetAreaCrd(n, order)[nod];
                for (int i = 0; i < n; i++)
                {
                    drvLcl[i] = Lagrange.DrvTriLclSingle(n, order, i, n, pntAre, are);
                }
                // create local drv
                if (!LclDrv.ContainsKey(n))
                    LclDrv[n] = new Dictionary<int, Dictionary<double[], Dictionary<int, double[]>>>();
                if (!LclDrv[n].ContainsKey(order))
                    LclDrv[n][order] = new Dictionary<double[], Dictionary<int, double[]>>();
                if (!LclDrv[n][order].ContainsKey(pntAre))
                    LclDrv[n][order][pntAre] = new Dictionary<int, double[]>();
                LclDrv[n][order][pntAre][nod] = drvLcl; // copy the reference- no real copy 
            }
            return drv = Dense.MatMul(JB, drvLcl, ref drv, 0, -1, false);
        }

        #endregion triangle

        #region drvTri analytic solution methods local space Methods proof of concept stand alone

        public static double[] DrvTriLcl(double[] drv, int n, int order, int k, int m, double[] pntAre, List<double[]> are)
        {
            drv = DrvTriAre(drv, n, order, k, pntAre, are);
            double[] drv2 = new double[drv.Length];
            drv = Vec.Minus(drv, DrvTriAre(drv2, n, order, m, pntAre, are), drv);
            return drv;
        }

        public static double DrvTriLclSingle(int n, int order, int k, int m, double[] pntAre, double[] nodAre)
        {
            return DrvTriAreSingle(n, order,k, pntAre,nodAre) - DrvTriAreSingle(n, order, m, pntAre, nodAre);
        }

        /// <summary>
        /// Evaluate Lagrange shape function derivatives with respect to area coordinate 'k' in a triangle for all nodes.
        /// </summary>
        /// <param name="drv">The derivatives.</param>
        /// <param name="n">Dimension.</param>
        /// <param name="order">The order.</param>
        /// <param name="k">Area coordinate.</param>
        /// <param name="pntAre">Area coordinates of the point.</param>
        /// <param name="are">Area coordinates of the nodes.</param>
        /// <returns></returns>
        public static double[] DrvTriAre(double[] drv, int n, int order, int k, double[] pntAre, List<double[]> are = null)
        {
            if (are == null)
                are = GetAreaCrd(n, order);
            for (int i = 0; i < are.Count; i++)
            {
                drv[i] = DrvTriAreSingle(n, order, k, pntAre, are[i]);
            }
            return drv;
        }

        public static double DrvTriAreSingle(int n, int order, int k, double[] pntAre, double[] nodAre)
        {
            // create plan of base functions for each axis the specific base function V(x) for each node, each var
            double drvRes = 1.0d;
            for (int j = 0; j <= n; j++)
                drvRes *= j == k ? LagrangeDrv(order, nodAre[j], nodAre[j], pntAre[j]) : LagrangeFun(order, nodAre[j], nodAre[j], pntAre[j]);

            return drvRes;
        }



        /// <summary>
        /// Evaluate the one dimensional Lagrange polynomial.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <param name="m">Upper bound of the interpolation points.</param>
        /// <param name="k">Interpolation point of the polynomial.</param>
        /// <param name="x">Evaluation point.</param>
        /// <returns></returns>
        public static double LagrangeFun(int order, double m, double k, double x)
        {
            double lagRes = 0.0d;

            if (k > m) return lagRes;

            //order zero, singleNode
            lagRes = 1.0d;
            if (order == 0) return lagRes;

            // evaluate the function
            double dnm = 1.0d;
            double numLst = 1.0d;
            double increment = 1.0d / order;
            double i = 0.0d;
            while (i <= m)
            {
                if (Math.Abs(i - k) >= 1e-8)
                {
                    numLst *= x - i;
                    dnm *= k - i;
                }
                i += increment;
            }
            return lagRes = numLst / dnm;
        }

        /// <summary>
        /// Evaluate the derivative of the one dimensional Lagrange polynomial.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <param name="m">Upper bound of the interpolation points.</param>
        /// <param name="k">Interpolation point of the polynomial.</param>
        /// <param name="x">Evaluation point.</param>
        /// <returns></returns>
        public static double LagrangeDrv(int order, double m, double k, double x)
        {
            double lgdRes = 0.0d;

            if (k > m || order == 0) return lgdRes;

            double lgdNum = 0.0d;
            double lgdDnm = 1.0d;
            double increment = 1.0d / order;
            double i = 0.0d;
            while (i <= m)
            {
                if (Math.Abs(i - k) >= 1e-8)
                {
                    lgdDnm *= k - i;
                    double j = 0.0d;
                    double lgdDnm2 = 1.0d;
                    while (j <= m)
                    {
                        if (Math.Abs(j - i) >= 1e-8 && Math.Abs(j - k) >= 1e-8)
                        {
                            lgdDnm2 *= x - j;
                        }
                        j += increment;
                    }
                    lgdNum += lgdDnm2;
                }
                i += increment;
            }
            return lgdRes = lgdNum / lgdDnm;
        }

        #endregion

        #region boundary integrals routines

        /// <summary>
        /// Calculate 'pure' 'inner' node integral, modifications are done in calling procedure
        /// </summary>
        /// <param name="dim"></param>
        /// <param name="nmb">number of node</param>
        /// <param name="ord">order of node</param>
        /// <param name="factor">volume of element: integral along boundary or volume</param>
        /// <returns></returns>
        public static double IntTriAnlN(int dim, int nmb, int ord, double factor)
        {
            double res = 0.0;
            int[] idx = Vec.Init(new int[dim + 1], 0);

            //switch through used functions
            switch (ord)
            {
                //linear function
                case 1:
                    idx[nmb]++;
                    res += IntTriAnl(dim, idx, factor);
                    break;
                case 2:
                    if (nmb <= dim)
                    {
                        //quadratic edge nodes
                        idx[nmb]++;
                        res -= IntTriAnl(dim, idx, factor);
                        idx[nmb]++;
                        res += 2 * IntTriAnl(dim, idx, factor);
                    }
                    else
                    {
                        for (int j = nmb; j <= nmb + 1; j++)
                            idx[j % (dim + 1)]++;
                        res += 4.0 * IntTriAnl(dim, idx, factor);
                    }
                    break;
            }
            return res;
        }

        /// <summary>
        /// Calculate 'pure' 'inner' node times 'pure' 'inner' other node integral
        /// </summary>
        /// <param name="dim"></param>
        /// <param name="nmbOne">number of first node</param>
        /// <param name="ordOne">order of first node</param>
        /// <param name="nmbTwo">number of second node</param>
        /// <param name="ordTwo">order of second node</param>
        /// <param name="factor"></param>
        /// <returns></returns>
        public static double IntTriAnlNxN(int dim, int nmbOne, int ordOne, int nmbTwo, int ordTwo, double factor)
        {
            if (dim == 0) return 1.0;

            double res = 0.0;
            int[] idx = Vec.Init(new int[dim + 1], 0);

            //switch through used functions
            switch (ordOne)
            {
                case 1:
                    switch (ordTwo)
                    {
                        case 1:
                            idx[nmbOne]++;
                            idx[nmbTwo]++;
                            res += IntTriAnl(dim, idx, factor);
                            break;
                        case 2:
                            idx[nmbOne]++;
                            if (nmbTwo <= dim)
                            {
                                //quadratic edge nodes
                                idx[nmbTwo]++;
                                res -= IntTriAnl(dim, idx, factor);
                                idx[nmbTwo]++;
                                res += 2 * IntTriAnl(dim, idx, factor);
                            }
                            else
                            {
                                for (int j = nmbTwo; j <= nmbTwo + 1; j++)
                                    idx[j % (dim + 1)]++;
                                res += 4.0 * IntTriAnl(dim, idx, factor);
                            }
                            break;
                    }
                    break;
                case 2:
                    if (ordTwo == 1)
                    {
                        idx[nmbTwo]++;
                        if (nmbOne <= dim)
                        {
                            //quadratic edge nodes
                            idx[nmbOne]++;
                            res -= IntTriAnl(dim, idx, factor);
                            idx[nmbOne]++;
                            res += 2 * IntTriAnl(dim, idx, factor);
                        }
                        else
                        {
                            for (int j = nmbOne; j <= nmbOne + 1; j++)
                                idx[j % (dim + 1)]++;
                            res += 4.0 * IntTriAnl(dim, idx, factor);
                        }
                    }
                    else if (ordTwo == 2)
                    {
                        //quadratic times quadratic nodes: 2L² - L at corners, 4·L·L at edges
                        int[][] fctOne = nmbOne <= dim ? new[] { new[] { nmbOne, nmbOne }, new[] { nmbOne } } : new[] { new[] { nmbOne, nmbOne + 1 } };
                        int[][] fctTwo = nmbTwo <= dim ? new[] { new[] { nmbTwo, nmbTwo }, new[] { nmbTwo } } : new[] { new[] { nmbTwo, nmbTwo + 1 } };
                        foreach (int[] one in fctOne)
                            foreach (int[] two in fctTwo)
                            {
                                idx = Vec.Init(new int[dim + 1], 0);
                                foreach (int j in one.Concat(two))
                                    idx[j % (dim + 1)]++;
                                res += (one.Length == 1 ? -1.0 : nmbOne <= dim ? 2.0 : 4.0) * (two.Length == 1 ? -1.0 : nmbTwo <= dim ? 2.0 : 4.0) * IntTriAnl(dim, idx, factor);
                            }
                    }
                    break;
            }
            return res;
        }

        /// <summary>
        /// Analytical integration where index numbers are the leading coefficients (devisors) of the facultys in the numerator 
        /// </summary>
        /// <param name="dim"></param>
        /// <param name="idx"></param>
        /// <param name="factor"></param>
        /// <returns></returns>
        public static double IntTriAnl(int dim, int[] idx, double factor)
        {
            double res = 0.0;
            double quo = Calc.Factorial(idx.Length - 1) * factor;
            int sumBas = idx.Length - 1;

            for (int i = 0; i < idx.Length; i++)
            {
                quo *= Calc.Factorial(idx[i]);
                sumBas += idx[i];
            }
            res += quo / Calc.Factorial(sumBas);

            return res;
        }


        #endregion

        /// <summary>
        /// Calculate normal of a hyper plane from its coordinates: internal unallocated wrapper around <see cref="Calc.NorPlan(double[,], int, double, ref double[], bool)"/>.
        /// </summary>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="lvl">  Number of rows. </param>
        /// <param name="order">    The order. </param>
        /// <param name="crd">  The dictionary of order by list of coordinates. </param>
        /// <param name="are">  The area. </param>
        /// <param name="pntAre">   The area of point. </param>
        /// <returns>
        /// An array of double.
        /// </returns>
        public static double[] FormNormalTri(int n, int lvl, int order, double[][] crd, List<double[]> are, double[] pntAre)
        {

            double[] res = new double[n];
            double[,] lcsCrd = new double[n, n];
            if (n - lvl != 1) return res;
            double[,] jb = new double[lvl, n];
            jb = Calc.FormJacobian(n, lvl, order, crd, are, pntAre, jb);
            //create square matrix with columns
            switch (n)
            {
                case 2:
                    res[0] = jb[0, 1];
                    res[1] = -jb[0, 0];
                    break;
                case 3:
                    res[0] = jb[0, 1] * jb[1, 2] - jb[0, 2] * jb[1, 1];
                    res[1] = jb[0, 2] * jb[1, 0] - jb[0, 0] * jb[1, 2];
                    res[2] = jb[0, 0] * jb[1, 1] - jb[0, 1] * jb[1, 0];
                    break;
            }

            //copy Jacobian
            for (int i = 0; i < lvl; i++)
                for (int j = 0; j < n; j++)
                    lcsCrd[j, i + 1] = jb[i, j];
            res = Calc.NorPlan(lcsCrd, 0, 1.0, ref res, true);
            return res;
        }

        /// <summary>
        /// Form left-handed coordinate sytem in 3D or right-handed in 2D with 'outer normal' of tetrahedron or normal of triangle - but it could be extended to n dimensions...
        /// </summary>
        /// <param name="n">    Geometrical dimension. </param>
        /// <param name="lvl">  Number of rows. </param>
        /// <param name="order">    The order. </param>
        /// <param name="crd">  The dictionary of order by list of coordinates. </param>
        /// <param name="are">  The area. </param>
        /// <param name="pntAre">   The area of point. </param>
        /// <param name="rotate">   True to rotate. </param>
        /// <returns>
        /// An array of double.
        /// </returns>
        public static double[][] FormLCSTri(int n, int lvl, int order, double[][] crd, List<double[]> are, double[] pntAre, bool rotate = false)
        {
            double[] drv = new double[n];
            double[,] lcsCrd = new double[n, n];
            double[,] lcsHlp = new double[n, n];
            double[][] lcsRes = Jag.NewDoubleJagged(n,n);
            double[,] jb = new double[lvl, n];
            jb = Calc.FormJacobian(n, lvl, order, crd, are, pntAre, jb);
            //copy Jacobian
            for (int i = 0; i < lvl; i++)
                for (int j = 0; j < n; j++)
                    lcsCrd[j, i + 1] = jb[i, j];
            drv = Calc.NorPlan(lcsCrd, 0, 1.0, ref drv, true);
            for (int k = 0; k < n; k++)
            {
                lcsHlp[0, k] = drv[k];
                lcsHlp[1, k] = jb[0, k];
            }

            lcsRes = Dense.CopyTo(Dense.Normalize(lcsHlp, 2), ref lcsRes);
            if (rotate)
            {
                Vec.Negate(lcsRes[n - 1]);
                Dense.SwapRows(lcsRes, 0, n - 1);
            }
            return lcsRes;
        }

        /// <summary>
        /// Form left-handed coordinate sytem in 3D or right-handed in 2D with 'outer normal' of tetrahedron or normal of triangle - but it could be extended to n dimensions...
        /// </summary>
        /// <param name="crd">Coordinates of the nodes.</param>
        /// <param name="rotate">True to rotate.</param>
        /// <returns></returns>
        public static double[][] FormLCSTri(double[][] crd, bool rotate = false)
        {
            int num = crd.Length;
            if (num < 1) return null;
            int n = crd[0].Length;

            double[] drvLcl = new double[n];
            double[,] lcsCrd = new double[n, n];
            double[,] lcsHlp = new double[n, n];
            double[][] lcsRes = Jag.NewDoubleJagged(n,n);
            //form spanning vectors
            for (int i = 1; i < num; i++)
                for (int j = 0; j < n; j++)
                    lcsCrd[j, n - num + i] = crd[i][j] - crd[0][j];
            if (num == n) 
                drvLcl = Calc.NorPlan(lcsCrd, 0, 1.0, ref drvLcl, true);
            else if (num < n && num > 1)
            {
                double[,] lcsCrd2 = new double[num - 1, n];
                drvLcl = Calc.NormalToSubspace(Dense.CopyTo(Dense.Transpose(lcsCrd), ref lcsCrd2, n - num + 1, n), 0, num - 1, drvLcl);
            }
            else
                return Dense.Diagonal(lcsRes, 1.0);
            //copy Normal
            for (int k = 0; k < n; k++)
            {
                lcsHlp[0, k] = drvLcl[k];
                if (num > 1)
                    lcsHlp[1, k] = crd[1][k] - crd[0][k];
            }
            lcsRes = Dense.CopyTo(Dense.Normalize(lcsHlp, num > 1 ? 2 : 1), ref lcsRes);
            if (!rotate) return lcsRes;

            return Jag.Rotate(lcsRes, true);
        }

        #endregion

        #endregion

        #region instances

        /// <summary>
        /// Store area coordinates. 
        /// </summary>
        /// <remarks>
        /// Key: dimension. Each newly formed area coordinate system has its characteristic order.
        /// Within of a dimension all elements have the same coordinate system, therefore the following dictionary has
        /// order as key and not 'double' (floating point format of ABAQUS style==element order) as each element can have its individual order number. 
        /// </remarks>
        public static Dictionary<int, Dictionary<int, double>> AreDeg = new Dictionary<int, Dictionary<int, double>>();

        /// <summary>
        /// Triangle dictionary of lists of area coordinates
        /// Key: dimension.
        /// </summary>
        /// <remarks>
        /// Each newly formed area coordinate system has its characteristic order.
        /// <para>Within of a dimension all elements have the same coordinate system, therefore the following dictionary has order as key and not '<i>double</i>'
        /// (floating point format of ABAQUS style==element order) as each element can have its individual order number.</para>
        /// </remarks>
        public static Dictionary<int, Dictionary<double, List<double[]>>> Are= new Dictionary<int, Dictionary<double, List<double[]>>>();

        /// <summary>
        /// Store shape functions at location 'point' for all nodos of order.
        /// </summary>
        /// <remarks>
        /// Dictionary of local LclShp[n][order][double[] area][int node index].
        /// </remarks>
        public static Dictionary<int, Dictionary<int, Dictionary<double[], Dictionary<int, double>>>> LclShp = new Dictionary<int, Dictionary<int, Dictionary<double[], Dictionary<int, double>>>>();

        /// <summary>
        /// Store derivatives at location 'point' for all nodos of order.
        /// </summary>
        /// <remarks>
        /// Dictionary of local LclDrv[n][order][double[] area][int node index][ith unknown],
        /// </remarks>
        public static Dictionary<int, Dictionary<int, Dictionary<double[], Dictionary<int, double[]>>>> LclDrv = new Dictionary<int, Dictionary<int, Dictionary<double[], Dictionary<int, double[]>>>>();


        #endregion
    }
}
