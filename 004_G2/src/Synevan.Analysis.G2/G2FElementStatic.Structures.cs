/*
 * Builds the per-node pieces of a G2 static analysis as extension methods on elements:
 * pore-pressure and joint load vectors for solid triangles, gravity and body-load vectors for
 * beams and membranes, constraint (A) and scaling (B) matrix rows for structural and spring
 * elements, and structural forces and solid tractions read back from a solved vector. Callers pass
 * a start index (pos, colStr, nodSts, nodVel) and either a caller-owned array, which is written in
 * place, or a sparse dictionary keyed by global row, which is added into. EFECode picks the path:
 * Predictor uses element-centre or twin-point values, while Corrector works per velocity node with
 * Lagrange integrals or the Rcof, Acof, Bcof and Fcof coefficient tables. Results are scaled by
 * Tables.SclFct entries and, where given, by partial safety weights.
 */
using Synevan.Numeric;
using Telmeza.Fem;
using Telmeza.Extensions;
using Synevan.Data;
using System;
using Telmeza.Mesh.D2;
using Synevan.Parameters;
using System.Collections.Generic;
using System.Linq;

namespace Synevan.Analysis.G2
{
    /// <summary>
    /// Static class G2FElementStatic provides methods to perform equilibrium FEM analysis (stress)
    /// </summary>
    public static partial class G2FElementStatic
    {
        #region Current Staggered Grid System stresses

        /// <summary>
        /// Forms one point of the static pore-pressure vector (RBE) - analytical
        /// </summary>
        public static void FormRSolidAnlPorePressure(this G2FElement elt, Dictionary<int, double> RBE, int pos, G2FEM fem, SynevanParameters info, int n, EFEType femTyp,
            int nodVel, EFECode eltKod, double[] spwp, double safWgh)
        {
            // psi stays null when femTyp is neither triangle type or no derivative comes back, so
            // RBE1 keeps its zeros and a zero contribution is still added at pos.
            double[][] psi = null;
            // Location vectors of the CPS3 velocity nodes; in the SolidCPS3 case are[nodVel] is
            // the point where the pressure derivative is evaluated.
            List<double[]> are = FElement.Are[EFEType.SolidCPS3][EFEDofType.Velocity];
            // Degree found from the spatial dimension and this element's velocity node count; it
            // only feeds the corrector integral weight.
            int velDeg = (int)Lagrange.AreDeg[n][elt.Nod[EFEDofType.Velocity].Length];

            var dim = fem.Info.Dimensionality;
            double[] RBE1 = new double[n];

            switch (femTyp)
            {
                case EFEType.SolidCPS3:
                    // Derivative of the pressure field held in spwp, evaluated at velocity node
                    // nodVel; psi[0] is the row that becomes the node contribution.
                    psi = GetVarDrv(elt, spwp, n, fem, EFEType.SolidCPS3, EFEDofType.Pressure, EFEDofType.Pressure, null, -1, null, are[nodVel], null, false);
                    if (psi != null)
                    {
                        // Predictor takes the derivative with its sign flipped, while Corrector
                        // weights it by the analytical triangle integral of shape function nodVel
                        // with coefficient 1.0.
                        RBE1 = eltKod == EFECode.Predictor ? psi[0].Multiply(-1.0) : psi[0].Multiply(Lagrange.IntTriAnlN(n, nodVel, velDeg, 1.0));
                    }
                    break;
                case EFEType.SolidCPST3:
                    // Without a sample domain this branch computes nothing, so RBE1 stays zero.
                    if (elt.Smp.Dom != null)
                    {
                        // Predictor evaluates at the Point DOF layout and Corrector at the
                        // velocity layout. No location is passed here, unlike the CPS3 case.
                        EFEDofType dofTyp = eltKod == EFECode.Predictor ? EFEDofType.Point : EFEDofType.Velocity;
                        psi = GetVarDrv(elt, spwp, n, fem, EFEType.SolidCPS3, EFEDofType.Pressure, dofTyp, null, -1, null, null, null, false);
                        if (psi != null)
                        {
                            if (eltKod == EFECode.Predictor)
                            {
                                RBE1 = psi[0].Multiply(-1.0);
                            }
                            else
                            {
                                RBE1 = psi[0].Multiply(Lagrange.IntTriAnlN(n, nodVel, velDeg, 1.0));

                                // if this node is an interface node
                                // include also the pressure of the other handside of the interface
                                if (!(elt.Nod[EFEDofType.Velocity][nodVel].Elt as G2FElement).Mat.IsImpermeable)
                                {
                                    // The twin is looked up through the sample's entry in
                                    // fem.SmpDic. Only pos changes: the whole contribution is
                                    // written at the twin's start row instead of this node's row,
                                    // and it is not split between the two.
                                    FENode twinNode = elt.Nod[EFEDofType.Velocity][nodVel].GetTwin(EFEDofType.Velocity, fem.SmpDic[elt.Smp]);
                                    if (twinNode != null && (twinNode.Elt as G2FElement).Mat.IsImpermeable)
                                    {
                                        pos = twinNode.Str;
                                    }
                                }
                            }
                        }
                    }
                    break;
            }


            // for axisymmetric analyses
            if (dim == EDimensionality.Axisymmetric)
            {
                // Axisymmetric weight is the absolute radial coordinate: the sample centre for
                // Predictor and the velocity node for Corrector. For example, a node at x = -2
                // multiplies every component by 2.
                RBE1 = RBE1.Multiply(Math.Abs(eltKod == EFECode.Predictor ? elt.Smp.Cnt[0] : Math.Abs(elt.Nod[EFEDofType.Velocity][nodVel].Crd[0])));
            }

            // The vector is added into the sparse RBE from row pos onward, scaled by the "Stress"
            // scale factor times the weight safety factor safWgh.
            RBE.Add(RBE1, pos, 1.0E-16, false, Tables.SclFct["Stress"] * safWgh);
        }

        /// <summary>
        /// Forms one point of the static joint vector (R) - analytical
        /// </summary>
        public static double[] FormRJointAnl(this G2FElement elt, G2FEM fem, SynevanParameters info, int n, int ordVel, int nodVel, double[] R, 
            Load load, double[][] smpCrd, double[][] lodLCS, double sclFct, List<int> lodNod)
        {
            double[] RBE1 = new double[n];
            double[] val1 = new double[n];
            double[] coord = new double[n];
            // R is the caller's buffer and is cleared first because the corrector loop sums into
            // it. In the global predictor case R is replaced by val1 rather than filled.
            R.Init(0.0);

            EFECode eltKod = fem.Info.ElementCode;
            if (eltKod == EFECode.Predictor)
            {
                // Predictor evaluates the load once, at the element's twin point, converted to
                // load length units by dividing by the "Length" scale factor.
                coord = elt.GetTwinPoint().Divide(Tables.SclFct["Length"]);

                // The -0.5 halves the load and flips its sign. For example, a load value of (4, 0)
                // gives (-2, 0).
                val1 = load.GetValue(coord).Multiply(-0.5);
                // A load given in global axes is used as is. Otherwise it is rotated by lodLCS,
                // with R as the output buffer.
                R = load.CoordinateSystem == ECoordinateSystem.Global ? val1 : val1.VecMul(lodLCS, ref R);
            }
            else
            {
                // Corrector sums over the loaded nodes listed in lodNod, weighting each node's
                // load value by an analytical integral.
                for (int i = 0; i < lodNod.Count; i++)
                {
                    double ai;
                    // Weight pairing velocity node nodVel (order ordVel) with the i-th loaded node
                    // at polynomial order n - 1.
                    ai = Lagrange.IntTriAnlNxN(n - 1, nodVel, ordVel, i, 1, 1.0);

                    // Sample coordinate of the i-th loaded node, copied into coord and scaled by
                    // the "Length" factor before the load is evaluated.
                    coord = smpCrd[lodNod[i]].CopyTo(coord).Divide(Tables.SclFct["Length"]);
                    val1 = load.GetValue(coord);
                    // Same global-versus-local choice as the predictor, but the result is scaled
                    // by ai before being added to R.
                    RBE1 = (load.CoordinateSystem == ECoordinateSystem.Global ? val1.CopyTo(RBE1) : val1.VecMul(lodLCS, ref RBE1)).Multiply(ai);
                    R = R.Plus(RBE1);
                }
            }

            // Both paths end scaled by the sample size Sze.
            return R.Multiply(elt.Smp.Sze);
        }

        /// <summary>
        /// Forms one line of the scaling diagonal B-matrix
        /// </summary>
        public static void FormDfmSclAnl(this G2FElement elt, EFECode eltKod, EFEType eltTyp, double[] dfmFct,
        int colStr, int numCol, double eltSze)
        {
            // Base factor is the element's Point node count over eltSze. For example, 2 nodes with
            // eltSze 0.5 give 4.
            double Sze = (elt.Nod[EFEDofType.Point].Length) / eltSze;
            switch (eltTyp)
            {
                case EFEType.ElementBeam:
                case EFEType.Spring:
                case EFEType.Membrane:
                case EFEType.Plate:
                case EFEType.Element1DAD:
                    // Structural types double the factor in Predictor (4 becomes 8 in the
                    // example). Every other type keeps the base value.
                    Sze *= eltKod == EFECode.Predictor ? 2 : 1;
                    break;
            }

            // The same factor fills numCol consecutive entries from colStr, so dfmFct must hold at
            // least colStr + numCol entries.
            for (int j = 0; j < numCol; j++)
            {
                dfmFct[colStr + j] = Sze;
            }
        }

        /// <summary>
        /// Forms one point of the gravity static vector (RBE) - analytical
        /// </summary>
        public static void FormRStrucGravity(this G2FElement elt, G2FEM fem, Dictionary<ELoadType, Dictionary<ELoadOption, Dictionary<int, double>>> RBE, ELoadCategory category,
            int n, int nodVel, int pos, double gravity, EFEType femTyp, double[][] eltLCS, double[] pnt, double L,
            Dictionary<ELoadOption, double[]> bodyLoad, Dictionary<ELoadOption, ELoadUnits> bodyUnits, double safFxd, double safMlt, double safWgh, bool useT = true, bool useN = true)
        {
            double[] val = new double[n];
            double[] val1 = new double[n];
            double[] sumT = new double[n];
            double[] sumFxd = new double[n];
            double[] sumMlt = new double[n];
            double[][] R = null;
            double nomVal = 0.0;
            // Column offset of velocity node nodVel inside the Rcof block, whose node stride is n
            // + 1. For n = 2 and nodVel = 1 it is 3.
            int RColSt = nodVel * (n + 1);
            var dim = fem.Info.Dimensionality;

            // Only beams and membranes add anything. For any other femTyp, RBE is left unchanged.
            if (femTyp == EFEType.ElementBeam || femTyp == EFEType.Membrane)
            {
                R = Jag.NewDoubleJagged(n, n);

                
                if (fem.Info.ElementCode == EFECode.Predictor)
                {
                    // Predictor radial weight is |pnt.x + 2·centre.x| / 3. For example, pnt.x = 1
                    // and centre.x = 4 give 3.
                    double AxFct = dim == EDimensionality.Axisymmetric ? Math.Abs(pnt[0] + 2.0 * elt.Smp.Cnt[0]) / 3.0 : 1.0;

                    nomVal = 0.0;
                    switch (femTyp)
                    {
                        case EFEType.ElementBeam:
                            // Beam self-weight per length is the "Weight" parameter at pnt times
                            // gravity times 0.001.
                            nomVal = (double)elt.Mat.GetParameterValue("Weight", pnt, true) * gravity * 0.001;
                            break;
                        case EFEType.Membrane:
                            double area = 0.0;
                            double reqv = 0.0;
                            elt.Mat.GetReqv(pnt, out area, out reqv);
                            double spacing = (double)elt.Mat.GetParameterValue("Spacing", pnt, true);
                            // Membrane self-weight is "Gamma" times area/spacing. A spacing at or
                            // below 1e-16 uses factor 1 instead, which avoids dividing by zero.
                            // For example, area 0.2 and spacing 0.5 give 0.4·Gamma.
                            nomVal = (double)elt.Mat.GetParameterValue("Gamma", pnt, true) * (spacing > 1.0E-16 ? area / spacing : 1.0);
                            break;
                    }

                    val[0] = 0.0;
                    // Self-weight acts only along the negative second global component.
                    val[1] = -nomVal;
                    // Rotated into the element axes given by eltLCS.
                    sumT = val.VecMul(eltLCS, ref sumT, 0, -1, true).Multiply(AxFct);
                    // The applied body-load vector is scaled by the "Weight" factor when given in
                    // SI units, and otherwise by the nominal self-weight, so non-SI values act as
                    // multiples of it. This overwrites val, so the self-weight vector must be used
                    // before this line.
                    val = bodyLoad[ELoadOption.Applied].Multiply(bodyUnits[ELoadOption.Applied] == ELoadUnits.SI ? Tables.SclFct["Weight"] : nomVal, val);
                    sumFxd = val.VecMul(eltLCS, ref sumFxd, 0, -1, true).Multiply(AxFct);
                    val = bodyLoad[ELoadOption.Dead].Multiply(bodyUnits[ELoadOption.Dead] == ELoadUnits.SI ? Tables.SclFct["Weight"] : nomVal, val);
                    sumMlt = val.VecMul(eltLCS, ref sumMlt, 0, -1, true).Multiply(AxFct);
                }
                else
                {
                    // Corrector handles the two end nodes separately. Each uses its own row block
                    // of the corrector Rcof table, scaled by length L, and material values read at
                    // that node, and the results are summed.
                    for (int i = 0; i < 2; i++)
                    {
                        int nodStr = i * n;
                        // Radial weight for each end node is its own |x|, with no averaging.
                        double AxFct = dim == EDimensionality.Axisymmetric ? Math.Abs(elt.Nod[EFEDofType.Velocity][i].Crd[0]) : 1.0;
                        R = Dense.CopyTo(Rcof[(elt.Dom as D2Domain).FEType][EFECode.Corrector], ref R, RColSt, RColSt + n, nodStr, nodStr + n).Multiply(L);

                        nomVal = 0.0;
                        switch (femTyp)
                        {
                            case EFEType.ElementBeam:
                                nomVal = (double)elt.Mat.GetParameterValue("Weight", elt.Nod[EFEDofType.Velocity][i].Crd, true) * gravity * 0.001;
                                break;
                            case EFEType.Membrane:
                                double area = 0.0;
                                double reqv = 0.0;
                                elt.Mat.GetReqv(pnt, out area, out reqv);
                                double spacing = (double)elt.Mat.GetParameterValue("Spacing", elt.Nod[EFEDofType.Velocity][i].Crd, true);
                                nomVal = (double)elt.Mat.GetParameterValue("Gamma", elt.Nod[EFEDofType.Velocity][i].Crd, true) * (spacing > 1.0E-16 ? area / spacing : 1.0);
                                break;
                        }

                        val[0] = 0.0;
                        val[1] = -nomVal;
                        // Rcof block times the load vector gives this end node's share, which is
                        // added after the radial weight.
                        val1 = R.MatMul(val, ref val1);
                        sumT = sumT.Plus(val1.Multiply(AxFct));

                        val = bodyLoad[ELoadOption.Applied].Multiply(bodyUnits[ELoadOption.Applied] == ELoadUnits.SI ? Tables.SclFct["Weight"] : nomVal, val);
                        val1 = R.MatMul(val, ref val1);
                        sumFxd = sumFxd.Plus(val1.Multiply(AxFct));

                        val = bodyLoad[ELoadOption.Dead].Multiply(bodyUnits[ELoadOption.Dead] == ELoadUnits.SI ? Tables.SclFct["Weight"] : nomVal, val);
                        val1 = R.MatMul(val, ref val1);
                        sumMlt = sumMlt.Plus(val1.Multiply(AxFct));
                    }
                }

                // Under UpdatedMech, self-weight goes to the Dead bucket. Any other category sends
                // it to Applied.
                ELoadOption eltLoadOption = category == ELoadCategory.UpdatedMech ? ELoadOption.Dead : ELoadOption.Applied;
                // useT adds the first component at row pos and useN the second at pos + 1. The
                // dead distributed load is added only for the Static category.
                if (useT)
                {
                    RBE[ELoadType.Gravity][eltLoadOption].Add(sumT[0] * safWgh, pos);
                    RBE[ELoadType.Distributed][ELoadOption.Applied].Add(sumFxd[0] * safFxd, pos);
                    if (category == ELoadCategory.Static) RBE[ELoadType.Distributed][ELoadOption.Dead].Add(sumMlt[0] * safMlt, pos);
                }
                if (useN)
                {
                    RBE[ELoadType.Gravity][eltLoadOption].Add(sumT[1] * safWgh, pos + 1);
                    RBE[ELoadType.Distributed][ELoadOption.Applied].Add(sumFxd[1] * safFxd, pos + 1);
                    if (category == ELoadCategory.Static) RBE[ELoadType.Distributed][ELoadOption.Dead].Add(sumMlt[1] * safMlt, pos + 1);
                }
            }
        }
        #endregion

        #region Structural related functions
        /// <summary>
        /// Forms one line of the constraint A-matrix
        /// </summary>
        public static double[][] FormAStrucAnl(this G2FElement elt,  
            int n, int nodSts, int nodCpl, int numSts, double L, double[][] A)
        {
            // Row offset for the stress node is nodSts·numSts, and column offset for the coupled
            // node is nodCpl·n.
            int ACofSts = nodSts * numSts;
            int ACofCpl = nodCpl * n;
            EFEType elementType = (elt.Dom as D2Domain).FEType;
            switch (elementType)
            {
                case EFEType.ElementBeam:
                case EFEType.Spring:
                case EFEType.Membrane:
                    for (int k = 0; k < numSts; k++)
                    {
                        // For beam-like types the first column is divided by L² and the second by
                        // L. With L = 2 these are /4 and /2.
                        A[k][0] = Acof[(elt.Dom as D2Domain).FEType][EFECode.Predictor][ACofCpl + k, ACofSts] / L / L;
                        A[k][1] = Acof[(elt.Dom as D2Domain).FEType][EFECode.Predictor][ACofCpl + k, ACofSts + 1] / L;
                    }
                    break;
                case EFEType.Plate:
                case EFEType.Element1DAD:
                    for (int k = 0; k < numSts; k++)
                    {
                        // Plate-type rows use nodCpl + k directly and only the first column,
                        // divided by L once.
                        A[k][0] = Acof[(elt.Dom as D2Domain).FEType][EFECode.Predictor][nodCpl + k, ACofSts] / L; // only axial/normal forces
                    }
                    break;
            }
            return A;
        }

        /// <summary>
        /// Forms one line of the scaling branch B-matrix (beam)
        /// </summary>
        public static double[,] FormBStrucAnl(this G2FElement elt, EFECode eltKod,
            int n, int nodSts, int nodVel, int numSts, int numVel, double[][] LCS, double L, double[,] B)
        {
            // Offsets into the Bcof block: the stress node's row start and the velocity node's
            // column start.
            int BCofSts = nodSts * numSts;
            int BCofVel = nodVel * numVel;
            EFEType elementType = (elt.Dom as D2Domain).FEType;
            switch (elementType)
            {
                case EFEType.ElementBeam:
                case EFEType.Spring:
                case EFEType.Membrane:
                    // Each component j of the first row is projected on the second LCS axis and
                    // divided by L, and of the second row on the first axis with no length
                    // scaling.
                    for (int j = 0; j < n; j++)
                    {
                        // Axial force (S) and moment (M)
                        B[0, j] = Bcof[(elt.Dom as D2Domain).FEType][eltKod][0][BCofSts, BCofVel + j] * LCS[1][j] / L;
                        // Shear force (V)
                        B[1, j] = Bcof[(elt.Dom as D2Domain).FEType][eltKod][0][BCofSts + 1, BCofVel + j] * LCS[0][j];
                    }

                    // Column n is copied straight from Bcof, with no projection or length scaling.
                    B[0, n] = Bcof[(elt.Dom as D2Domain).FEType][eltKod][0][BCofSts, BCofVel + n];
                    B[1, n] = Bcof[(elt.Dom as D2Domain).FEType][eltKod][0][BCofSts + 1, BCofVel + n];
                    break;
                case EFEType.Plate:
                case EFEType.Element1DAD:
                    // Plate types fill only row 0, projected on the first LCS axis. Other entries
                    // of B keep whatever the caller left.
                    for (int j = 0; j < n; j++)
                    {
                        // Axial force along the elements
                        B[0, j] = Bcof[(elt.Dom as D2Domain).FEType][eltKod][0][BCofSts, BCofVel + j] * LCS[0][j];
                    }
                    break;
            }
            return B;
        }

        /// <summary>
        /// Forms one line of the scaling branch B-matrix (spring)
        /// </summary>
        public static double[,] FormBSpringAnl(this G2FElement elt, EDimensionality prbSts, EFECode eltKod,
        int n, int nodSts, int nodVel, double[][] vtxCrd, double[,] B, int[,] dfm, bool scale, bool setNil)
        {
            double[] psiSts = new double[n];
            // Derivative of shape function nodSts in Predictor and nodVel in Corrector, over the
            // sample vertices with sample size Sze.
            if (eltKod == EFECode.Predictor)
            {
                psiSts = Lagrange.DrvSmpSingleAnl(psiSts, n, nodSts, vtxCrd, elt.Smp.Sze, scale);
            }
            else
            {
                psiSts = Lagrange.DrvSmpSingleAnl(psiSts, n, nodVel, vtxCrd, elt.Smp.Sze, scale);
            }

            int l = B.GetLength(0);

            // With setNil false, B keeps its old values and the derivative terms are added on top.
            if (setNil)
            {
                Dense.Init(B, 0.0);
            }

            // Only diagonal entries change: B[j,j] gains the derivative entry chosen by dfm[j,j],
            // so dfm must be at least l×l with entries below n.
            for (int j = 0; j < l; j++)
            {
                B[j, j] += psiSts[dfm[j, j]];
            }

            return B;
        }

        /// <summary>
        /// Forms one point of the static vector (R) - analytical
        /// </summary>
        public static double[] FormRStrucKinAnl(this FElement elt, EFECode eltKod, int nodVel, int numVel, int numSts, object force, double[][] lodLCS, double[][] eltLCS,
            double L, double[] R, double sclFct, double gravity = 1.0)
        {
            // R is the caller's buffer; it is cleared and then summed over both end nodes.
            R.Init(0.0);

            int numNod = elt.Smp.Cnt.Length;
            double[] val = null;
            double[] val1 = null;
            double[][] RCof = null;
            double[] coord = new double[numNod];
            double[] val2 = new double[numNod];
            // val3 is written at indices 0 and 1, so the FlowBC path needs numNod ≥ 2.
            double[] val3 = new double[numNod];
            int CofColSt = nodVel * numVel;
            EFEType elementType = (elt.Dom as D2Domain).FEType;
            // Element1DAD returns the zeroed R at once. Listed structural types get an RCof buffer
            // of numVel × numNod.
            switch (elementType)
            {
                case EFEType.ElementBeam:
                case EFEType.Spring:
                case EFEType.Membrane:
                case EFEType.Plate:
                    RCof = Jag.NewDoubleJagged(numVel, numNod);
                    break;
                case EFEType.Element1DAD:
                    return R;
            }

            // Loop over the two end nodes; nodTyp is each node's row offset into the Rcof block.
            for (int nodStr = 0; nodStr < 2; nodStr++)
            {
                int nodTyp = nodStr * numNod;
                coord = elt.Nod[EFEDofType.Velocity][nodStr].Crd.Divide(Tables.SclFct["Length"]);

                // A Load is evaluated at the node and rotated when it is not global. A FlowBC
                // contributes only its Q value, placed in the second component and rotated by
                // lodLCS. For any other force object, val2 keeps its previous value.
                if (force is Load)
                {
                    var nbkLoad = (Load)force;
                    val2 = nbkLoad.CoordinateSystem == ECoordinateSystem.Global ? nbkLoad.GetValue(coord) : nbkLoad.GetValue(coord).VecMul(lodLCS, ref val1);
                }
                else if (force is FlowBC)
                {
                    FlowBC auxForce = (FlowBC)force;
                    val3[0] = 0; val3[1] = auxForce.GetValue(coord, null, gravity, EFlowBCType.Q)[0];
                    val2 = val3.VecMul(lodLCS, ref val1);
                }

                RCof = Dense.CopyTo(Rcof[(elt.Dom as D2Domain).FEType][EFECode.Corrector], ref RCof, CofColSt, CofColSt + numVel, nodTyp, nodTyp + numNod).Multiply(L);
                // The last RCof row is scaled again by L, with sign + for nodVel 0 and −
                // otherwise.
                RCof[numVel - 1].Multiply(nodVel == 0 ? L : -L);
                val = RCof.MatMul(val2, ref val);
                R = R.Plus(val);
            }
            return R;
        }

        /// <summary>
        /// Gets the static structural forces at a reference node (for plate types only the first force)
        /// </summary>
        public static double[] GetStructForces(this FElement elt, double[] stress, FENode refNod, EFECode eltKod, double sclFct)
        {
            EFEType eltTyp = (elt.Dom as D2Domain).FEType;
            int numNod = elt.Smp.Cnt.Length;
            double[] forces = null;
            int numDof = FENode.Dof[eltTyp][EFEDofType.Point].Count;
            double[] auxStsDof = new double[elt.Nod[EFEDofType.Point].Length * numDof];
            // The reference node is matched by reference against the first two Point nodes, giving
            // 0, 1 or -1 for any other node.
            int nodStr = (refNod == elt.Nod[EFEDofType.Point][0]) ? 0 : (refNod == elt.Nod[EFEDofType.Point][1]) ? 1 : -1;

            // do not print forces if they are for the 'twin' node
            if (nodStr < 0) return null;

            // Each node's output block in Fcof has numNod + 1 rows, and brStr selects the
            // reference node's block.
            int br = numNod + 1;
            int brStr = nodStr * br;

            // assemble the DOFs from each node
            for (int ncnt = 0; ncnt < elt.Nod[EFEDofType.Point].Length; ncnt++)
            {
                FENode nod = elt.Nod[EFEDofType.Point][ncnt];
                // Gathers each node's numDof solved values, starting at its global index Str, into
                // slot ncnt·numDof. For example, with numDof 3, node 1 fills entries 3..5.
                auxStsDof = stress.CopyTo(auxStsDof, nod.Str, nod.Str + numDof, -nod.Str + ncnt * numDof, 0.0);
            }

            // Only rows brStr..brStr+br of the Fcof table are multiplied, giving the forces at the
            // reference node.
            forces = Dense.MatMul(Fcof[eltTyp][eltKod], auxStsDof, ref forces, brStr, brStr + br, false);

            // for numerical precision
            forces[1] /= elt.Smp.Sze * sclFct;

            // Beam, spring and membrane return the full block. Plate types return a one-entry
            // array with forces[0].
            switch (eltTyp)
            {

                case EFEType.ElementBeam:
                case EFEType.Spring:
                case EFEType.Membrane:
                    return forces;
                case EFEType.Plate:
                case EFEType.Element1DAD:
                    return new double[] { forces[0] };
                default:
                    return forces;
            }
        }

        /// <summary>
        /// Gets the static structural forces at a point of the element (for plate types only the first force)
        /// </summary>
        public static double[] GetStructForces(this FElement elt, double[] stress, double[] point, EFECode eltKod, double sclFct)
        {
            EFEType eltTyp = (elt.Dom as D2Domain).FEType;

            int numNod = elt.Smp.Cnt.Length;
            double[] forces = null;
            double[] ang = null;
            double[] funcVal = new double[numNod];

            int numDof = FENode.Dof[eltTyp][EFEDofType.Point].Count;
            double[] auxStsDof = new double[elt.Nod[EFEDofType.Point].Length * numDof];

            for (int ncnt = 0; ncnt < elt.Nod[EFEDofType.Point].Length; ncnt++)
            {
                FENode nod = elt.Nod[EFEDofType.Point][ncnt];
                auxStsDof = stress.CopyTo(auxStsDof, nod.Str, nod.Str + numDof, -nod.Str + ncnt * numDof, 0.0);
            }

            // All Fcof rows are used here, giving every node's block, which is then interpolated
            // at point.
            forces = Dense.MatMul(Fcof[eltTyp][eltKod], auxStsDof, ref forces, 0, -1, false);

            // Shape function values at point, taken over element coordinates expanded by 1e-4·Sze.
            // Only the first numNod values are kept.
            funcVal = Lagrange.Smp(numNod, point, elt.GetExpandedCrd(1.0E-4 * elt.Smp.Sze), ref ang, true).CopyTo(funcVal, 0, numNod, 0);

            int auxI = numNod + 1;
            double[] auxD = new double[auxI];

            // auxD[j] = Σ_i forces[i·(numNod+1) + j]·N_i. For example, with N = (0.25, 0.75), each
            // component is a quarter of node 0's value plus three quarters of node 1's.
            for (int i = 0; i < numNod; i++)
            {
                int aux = i * auxI;
                for (int j = 0; j < auxI; j++)
                {
                    auxD[j] += forces[aux + j] * funcVal[i];
                }
            }

            // Same division of the second component by Sze·sclFct as the node-based overload, so
            // both readings share one scale.
            auxD[1] /= elt.Smp.Sze * sclFct;

            switch (eltTyp)
            {

                case EFEType.ElementBeam:
                case EFEType.Spring:
                case EFEType.Membrane:
                    return auxD;
                case EFEType.Plate:
                case EFEType.Element1DAD:
                    return new double[] { auxD[0] };
                default:
                    return auxD;
            }
        }
        #endregion

        /// <summary>
        /// Gets displacement boundary conditions for mesoscale structural elements - analytical
        /// </summary>
        public static double[] GetSolidTractions(this G2FElement elt, double[] var, G2FENode refNod, EFECode eltKod, G2FEM fem)
        {
            int dim = fem.Mesh.Dim;

            Dictionary<EFEType, int[,]> dfm = fem.Dfm;
            Dictionary<FENode, List<FECoupling>> cplDic = fem.CplDic;

            double[] presOrVel = new double[dim];
            // bc holds two halves of dim entries each: couplings with negative orientation write
            // the first half, all others the second.
            double[] bc = new double[2 * dim];

            // Without a SolidCPS3 DOF layout there is nothing to read, so zeros are returned.
            if (!FENode.Dof.ContainsKey(EFEType.SolidCPS3))
            {
                return bc;
            }
            else
            {
                int nodDofCnt = FENode.Dof[EFEType.SolidCPS3][EFEDofType.Point].Count;
                double[] auxVelOrPres = new double[nodDofCnt];

                // Local axes of this element from its coordinates, used below to express values in
                // local components.
                double[][] LCS = Telmeza.Mesh.D2.SimplexExtensions.FormLCS(elt.Crd, true);

                if (cplDic.ContainsKey(refNod))
                {
                    // Only couplings of refNod whose current element is elt count. A later
                    // coupling with the same orientation sign overwrites the earlier half.
                    foreach (FECoupling cpl in cplDic[refNod].Where(cpl => cpl.CurElt == elt))
                    {
                        G2FENode nod = cpl.CplNod as G2FENode;
                        int sgn = cpl.Orn < 0 ? 0 : dim;
                        if (eltKod == EFECode.Predictor)
                        {
                            // Predictor copies the coupled node's DOF block from var starting at
                            // its global index Str.
                            auxVelOrPres = var.CopyTo(auxVelOrPres, nod.Str, nod.Str + nodDofCnt, -nod.Str, 0.0);
                        }
                        else
                        {
                            G2FElement nodElt = nod.Elt as G2FElement;
                            // Corrector interpolates velocities at the coupled node's position
                            // inside that node's own element. Collapsed elements are treated as
                            // SolidCPST3.
                            int pos = (int)nodElt.GetNode(EFEDofType.Velocity, null, nod, true);
                            EFEType tmpEltTyp = nodElt.IsCollapsed() ? EFEType.SolidCPST3 : EFEType.SolidCPS3;
                            List<double[]> tmpAre = FElement.Are[tmpEltTyp][EFEDofType.Point];
                            // The interpolation degree comes from the Lagrange table for the
                            // Lagrangian family or collapsed elements, and from the Gauss table
                            // otherwise, both keyed by point count.
                            int vitDeg = fem.Info.ElementFamily == EElementFamily.Lagrangian || tmpEltTyp == EFEType.SolidCPST3 ? (int)Lagrange.AreDeg[dim][tmpAre.Count] : (int)Gauss.AreDeg[dim][tmpAre.Count];
                            double[] tmpLoc = null;
                            double[] val1 = FElement.Are[tmpEltTyp][EFEDofType.Velocity][pos];
                            auxVelOrPres = nodElt.GetVarValue(var, dim, fem, EFEType.SolidCPS3, EFEDofType.Point, EFEDofType.Velocity, vitDeg, tmpAre, val1, tmpLoc);
                        }

                        // Rotated from global into this element's local axes using the CPS3 DOF
                        // mapping.
                        presOrVel = Stress.FormTransformMatrix(LCS, ECoordinateSystem.Local, dim, EFEDofType.Point, FENode.Dof[EFEType.SolidCPS3][EFEDofType.Point], dfm[EFEType.SolidCPS3], true).MatMul(auxVelOrPres, ref presOrVel);
                        // Writes the dim local components into bc at offset sgn.
                        bc = presOrVel.CopyTo(bc, 0, dim, sgn);
                    }
                }

                return bc;
            }
        }
    }
}
