/*
 * Assembles the structural equilibrium system for the elements of one edge domain. It writes
 * equilibrium coefficients into BE, coupling rows into BB and load terms into the RBE
 * dictionaries, and records coupled rows in asm.Cpl and prestress rows in asm.PreStressRows.
 * FormEquilibriumStruc sets up per-edge factors and body loads, calls FormMatrices once, then
 * walks every element's nodal nodes against its out-of-plane nodes. BE.NumRow acts as a shared
 * cursor: the prestress, axisymmetric and wall branches each claim fresh rows by advancing it.
 * FormEquilibriumHinge adds joint rows that link each joint's rotations to those of its referenced
 * element.
 */
namespace Synevan.Analysis.G2 {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Synevan.Data;
    using Synevan.Shapes;
    using Synevan.Numeric;
    using Synevan.Parameters;
    using static Telmeza.Fem.FElement;
    using static Telmeza.Fem.Stress;
    using Telmeza.Fem;
    using static Telmeza.Extensions.Tables;
    using static Synevan.Data.EFEDofType;
    using static Telmeza.Fem.FENode;
    using static Telmeza.Mesh.D2.SimplexExtensions;
    using static Synevan.Analysis.G2.G2Extensions;
    using Telmeza.Mesh;
    using Telmeza.Mesh.D2;

    /// <summary>
    /// Static analysis FEM information
    /// </summary>
    public static partial class G2FElementStatic{

        /// <summary>
        /// Form the B Matrix, P Vector, and Pe Vector
        /// </summary>
        public static void FormEquilibriumStruc(G2Assemble asm, CoordList BE, CoordList BT, CoordList BB, Dictionary<ELoadType, Dictionary<ELoadOption,
                                            Dictionary<int, double>>> RBE, D2Domain dom, EFEType femTyp, EAnalysisPhase anlPhs,
                                            Dictionary<EFEType, int[,]> dfm, SynevanParameters info, double[] dfmFct) {

            G2FEM fem = asm.Fem;
            EAnalysisType anl = asm.anlTyp;
            // FIL is null when the analysis has no "pᶠ" variable, and that null is passed on to
            // every GetVarValue call; link forces are only added when the returned L is non-null.
            double[] FIL = asm.Analysis.Var.ContainsKey("pᶠ") ? asm.Analysis.Var["pᶠ"] : null;
            EFEDofType dofI = EFEDofType.Nodal;
            EFEDofType dofO = EFEDofType.OutOfPlane;
            // typ is the assembly type mapped from femTyp and drives the dof counts and
            // FormMatrices, while the element lookup below still keys on femTyp itself.
            EFEType typ = TypAsm[femTyp];
            EDimensionality dmn = fem.Info.Dimensionality;
            EFECode cde = fem.Info.ElementCode;
            // Both faces are read once here; they are used only to drop flow loads on a side of
            // the edge that has a face.
            Edge edge = dom.Shp as Edge;
            Face leftFace = edge.GetLeftFace();
            Face rightFace = edge.GetRightFace();

            // Values
            int fmD = fem.Mesh.Dim;
            int fmO = FENode.Dof[typ][dofO].Count;
            int fmI = FENode.Dof[typ][dofI].Count;
            // cpl lives for the whole call, so each coupled node gets its BB rows once, even when
            // several elements or both the link and truss branches reach it.
            HashSet<G2FENode> cpl = new HashSet<G2FENode>();
            double[][] A = Jag.NewDoubleJagged(fmD, fmO);
            double[,] B = new double[fmO, fmI];
            double[] R = Vec.Init(new double[fmI], 0);
            double[] ld = Vec.Init(new double[fmD], 0);
            double[] PreS = new double[fmD];
            double[] crd = new double[fmD];
            double[] crdN = new double[fmD];
            double[] cen = new double[fmD];
            double[] L = null;
            double[] siz = null;
            double[][] Ahp = Jag.NewDoubleJagged(fmD, fmD);
            double[][] Bhp = Jag.NewDoubleJagged(fmD, fmD);
            double[][] Bhm = Jag.NewDoubleJagged(fmD, fmD);
            // Ibj is the identity and Idiag its negative; adding them at the same BB row under
            // columns jndex and kndex pairs the two nodes' dofs with opposite signs.
            double[][] Ibj = Dense.Diagonal(Jag.NewDoubleJagged(fmD, fmD), 1);
            double[][] Idiag = Dense.Diagonal(Jag.NewDoubleJagged(fmD, fmD), -1);
            // Ahdm stays null unless dfm has a Link2D entry, in which case it is rebuilt for each
            // element.
            double[][] Ahdm = null;
            double[][] BeS = null;

            Dictionary<ELoadOption, Dictionary<int, double>> rDist = RBE[ELoadType.Distributed];
            double grav = (double)info.GetValue("Gravity");
            ELoadCategory cat = info.GetValue("LoadCategory") as ELoadCategory? ?? ELoadCategory.Field;
            // Field loads are written to the Load option of the distributed dictionary, and every
            // other category to the Mass option.
            ELoadOption otp = (cat == ELoadCategory.Field) ? ELoadOption.Load : ELoadOption.Mass;
            // Both factors stay 1 when the edge has no body load feature.
            double aTDF = 1, aTDFM = 1;
            // dv is a reduction factor taken only for WallBasement and multiplies the link force
            // and gravity terms below.
            double dv = femTyp==EFEType.WallBasement? SafFct[EDAType.Wall][edge.FeatureOfType<Plate>().WeightType][EDALoadCategory.Reduction] : 1;
            // Both body vectors start at zero with Acceleration units, so an edge with no body
            // load features passes zero vectors on to FormRStrucGravity.
            Dictionary<ELoadOption,double[]> edge_body = new Dictionary<ELoadOption, double[]> { { ELoadOption.Load, new double[fmD] }, { ELoadOption.Mass, new double[fmD] } };
            Dictionary<ELoadOption,ELoadUnits> edge_unit = new Dictionary<ELoadOption, ELoadUnits> { { ELoadOption.Load, ELoadUnits.Acceleration }, { ELoadOption.Mass, ELoadUnits.Acceleration } };
            FixedBodyLoad fbl = edge.ContainsFeature(typeof(FixedBodyLoad))?edge.FeatureOfType<FixedBodyLoad>():null;
            MultiplierBodyLoad eml = edge.ContainsFeature(typeof(MultiplierBodyLoad)) ? edge.FeatureOfType<MultiplierBodyLoad>() : null;
            if (fbl != null) {
                aTDF = SafFct[EDAType.Body][fbl.LoadType][fbl.LoadCategory];
                edge_unit[ELoadOption.Load] = fbl.BodyUnits;
                // The X and Y components are chosen by the feature's units; only indices 0 and 1
                // are filled, so any further dimension stays 0.
                edge_body[ELoadOption.Load][0] = (fbl.BodyUnits == ELoadUnits.Acceleration) ? fbl.Xf : fbl.Xa;
                edge_body[ELoadOption.Load][1] = (fbl.BodyUnits == ELoadUnits.Acceleration) ? fbl.Yf : fbl.Ya;
               }
            if (eml != null) {
                aTDFM = SafFct[EDAType.Body][eml.LoadType][eml.LoadCategory];
                edge_unit[ELoadOption.Mass] = eml.BodyUnits;
                edge_body[ELoadOption.Mass][0] = (eml.BodyUnits == ELoadUnits.Acceleration) ? eml.Xf : eml.Xa;
                edge_body[ELoadOption.Mass][1] = (eml.BodyUnits == ELoadUnits.Acceleration) ? eml.Yf : eml.Ya;
            }

            // Form Matrices
            FormMatrices(typ, fem.Info.ElementCode);

            foreach (G2FElement elt in fem.Elt[dom][femTyp]) {

                // Initialize Operators
                double sze = elt.Smp.Sze;
                siz = elt.Smp.Cnt;
                // cen is the element's Cnt divided by the length scale and serves as the reference
                // point for each load's FormLCS.
                cen = siz.CopyTo(cen).Divide(SclFct["Length"]);

                EFEDofType dofp = (fem.Info.ElementCode == EFECode.Axisymmetric) ? EFEDofType.OutOfPlane : EFEDofType.Nodal;
                Ahp = elt.Crd.FormLCS(true);
                // Bhp comes from the same call as Ahp; it is used only through CheckOrientation
                // for TrussAxial couplings.
                Bhp = elt.Crd.FormLCS(true);

                if (dfm.ContainsKey(EFEType.Link2D)) { Ahdm = Telmeza.Fem.Stress.FormTransformMatrix(Ahp, ECoordinateSystem.Local, fmD, dofp, Dof[EFEType.Link2D][EFEDofType.OutOfPlane], dfm[EFEType.Link2D], true); }

                if (femTyp == EFEType.Prestress) {
                    Connector conn = edge.FeatureOfType<Connector>();
                    // Prestress rows are written only when the connector enables prestress and the
                    // current phase is in this list.
                    if (conn.UsePrestress == EYesNo.Yes && new EAnalysisPhase[] {
                        EAnalysisPhase.BEGIN, EAnalysisPhase.DO_ABS_FORCE, EAnalysisPhase.DO_REL_FORCE, EAnalysisPhase.DO_REL_DELTADELTA,
                        EAnalysisPhase.SHUTDOWN, EAnalysisPhase.DO_ABS_QUICK, EAnalysisPhase.DO_DISPLACEMENTS, EAnalysisPhase.TAKEDOWN, EAnalysisPhase.DO_REL_DELTA
                    }.Contains(anlPhs)) {
                        EParSet par = (EParSet)G2Extensions.GetParameterValue(conn.Material, "ParSet", null, true);
                        double spc = (double)G2Extensions.GetParameterValue(conn.Material, "Spacing", null, false);
                        // For any other ParSet value neither case runs, so PreS keeps whatever it
                        // held before.
                        switch (par) {
                            case EParSet.Craig: PreS[0] = conn.PrestressForce * SclFct["Force"] / spc; PreS[1] = 0; break;
                            // For Credo the force is Prestress times the cross area, scaled by 0.1
                            // and the stress scale; for example Prestress 10 and area 2 give 2
                            // before the scale.
                            case EParSet.Credo: double Ach = (double)G2Extensions.GetParameterValue(conn.Material, "CrossArea", siz, true); PreS[0] = conn.Prestress * Ach * 0.1 * SclFct["Stress"]; PreS[1] = 0; break;
                        }
                        for (int j = 0; j < elt.Nod[dofO].Length; j++) {
                            int number = elt.Nod[dofO][j].Str;
                            asm.PreStressRows.Add(BE.NumRow);
                            BE.Add(1, BE.NumRow, number, 1e-16);
                            // The post-increment happens after the argument is read, so the
                            // prestress load lands on the same row as the unit entry just added;
                            // each out-of-plane node therefore takes exactly one new row.
                            RBE[ELoadType.Prestress][ELoadOption.Load].Add(PreS[0], BE.NumRow++, 1e-12);
                        }
                    }
                }

                // Nodal Equations
                for (int j = 0; j < elt.Nod[dofI].Length; j++) {
                    G2FENode nj = elt.Nod[dofI][j] as G2FENode;
                    int jndex = nj.Str;
                    // fac is 1 unless the dimensionality is axisymmetric. With an axisymmetric
                    // code it is |x + 2·siz[0]|/3, so x = 3 and siz[0] = 6 give |3 + 12|/3 = 5;
                    // otherwise it is |x|.
                    double fac = dmn != EDimensionality.Axisymmetric ? 1 : cde == EFECode.Axisymmetric ? Math.Abs(nj.Crd[0] + 2 * siz[0]) / 3 : Math.Abs(nj.Crd[0]);

                    if (fem.CplDic.ContainsKey(nj)) {

                        // Link Verticals
                        if (fem.CplDic[nj].All(c => FElement.TypAsm[c.CplElt.Typ] == EFEType.Link2D)) {
                            foreach (FECoupling k in fem.CplDic[nj].Where(n => n.CurElt == elt)) {
                                G2FENode nk = k.CplNod as G2FENode;
                                int kndex = nk.Str;
                                if (!cpl.Contains(nk)) {
                                    cpl.Add(nk);
                                    BB.Add(Ibj, BB.NumRow, jndex, factor: 1);
                                    BB.Add(Idiag, BB.NumRow, kndex, factor: 1);
                                    for (int a = 0; a < fmD; a++) {
                                        int row = jndex + a;
                                        // The set for each dof row is created on first use; dof a
                                        // of node j is mapped to dof a of node k.
                                        if (!asm.Cpl.ContainsKey(row)) {
                                            asm.Cpl[row] = new HashSet<int>();
                                        }
                                        asm.Cpl[row].Add(kndex + a);
                                    }
                                }

                                // L is fetched again for every m with the same arguments; only scl
                                // varies with m, through the Lagrange integral of shape functions
                                // j and m over the element size.
                                for (int m = 0; m < elt.Nod[dofI].Length; m++) {
                                    L = GetVarValue(k.CplElt as G2FElement, FIL, fem.Mesh.Dim, fem, EFEType.Link2D, EFEDofType.Force, EFEDofType.Nodal, -1, null, null, nk.Crd);
                                    double scl = Lagrange.IntTriAnlNxN(fem.Mesh.Dim - 1, j, 1, m, 1, sze) * SclFct["Stress"] * dv * fac;
                                    // The link force is projected on the second row of Ahp and
                                    // added at the coupled node's index with sign -Orn.
                                    if (L != null) { rDist[otp].Add(Ahp[1], kndex, 1e-16, false, -k.Orn * L[0] * scl); }
                                }
                            }
                        }
                    }

                    // Form Y-direction truss equilibrium
                    if (fem.CplDic.ContainsKey(nj) && fem.CplDic[nj].All(c => c.CplElt.Typ == EFEType.TrussAxial || c.CplElt.Typ == EFEType.TrussWeb)) {
                        foreach (FECoupling k in fem.CplDic[nj].Where(n => n.CurElt == elt)) {
                            G2FENode nk = k.CplNod as G2FENode;
                            G2FElement oth = k.CplElt as G2FElement;
                            int kndex = nk.Str;
                            if (!cpl.Contains(nk)) {
                                cpl.Add(nk);
                                // A TrussAxial neighbour takes the orientation-checked Bhp, and a
                                // TrussWeb neighbour takes Ahp directly.
                                BB.Add(oth.Typ==EFEType.TrussAxial?G2Extensions.CheckOrientation(Bhp, oth, null): Ahp, BB.NumRow, jndex, factor: 1);
                                BB.Add(Idiag, BB.NumRow, kndex, factor: 1);
                            }
                        }
                    }

                    // Traverse each node and form equilibrium
                    for (int k = 0; k < elt.Nod[dofO].Length; k++) {

                        // Form Beam B and Shell L matrices
                        G2FENode nk = elt.Nod[dofO][k] as G2FENode;
                        int kndex = nk.Str;
                        // B is rebuilt for each (k, j) pair, reusing the buffer, and is added
                        // transposed at row jndex and column kndex.
                        B = FormBStrucAnl(elt, fem.Info.ElementCode == EFECode.Axisymmetric ? EFECode.Axisymmetric : EFECode.Planar, fmD, k, j, fmO, fmI, Ahp, sze, B);
                        BE.Add(B, jndex, kndex, 1e-16, factor: 1, transposed: true);

                        // Form momentum operators if needed
                        FormDfmSclAnl(elt, cde, femTyp, dfmFct, nk.Str, fmO, elt.Smp.Sze > 0 ? elt.Smp.Sze : 1);

                        // Form Beam A and Shell R matrices
                        if (cde == EFECode.Axisymmetric) {
                            A = FormAStrucAnl(elt, fmD, k, j, fmO, sze, A);
                            // In the axisymmetric case the A block goes to the current cursor row,
                            // the same row block that the loads for node j use below.
                            BE.Add(A, BE.NumRow, kndex, 1e-16);
                                                        
                            // Add Beam Hinge Couplings for Transverse Forces and for Rotational Displacements  
                            if (j == k && fem.CplDic.ContainsKey(nk)) {
                                if (fem.CplDic[nk].All(c => TypAsm[c.CplElt.Typ] == EFEType.Link2D)) {
                                    foreach (FECoupling m in fem.CplDic[nk].Where(n => n.CurElt == elt)) {
                                        G2FENode nm = m.CplNod as G2FENode;
                                        int mndex = nm.Str;
                                        // BeS is Ahdm scaled by fac times the coupling
                                        // orientation; Ahdm is set only when dfm has a Link2D
                                        // entry.
                                        BeS = Jag.Multiply(Ahdm, fac * m.Orn, ref BeS);
                                        BE.Add(BeS, BE.NumRow, mndex, 1e-16);
                                        L = GetVarValue(nm.Elt as G2FElement, FIL, fem.Mesh.Dim, fem, EFEType.Link2D, EFEDofType.Force, EFEDofType.OutOfPlane, -1, null, null, nm.Crd);
                                        // The link moment goes to the row after the cursor, the
                                        // second row of this node's block.
                                        if (L != null) { rDist[otp].Add(-m.Orn * L[0] * SclFct["Stress"] * dv * fac, BE.NumRow+1); }
                                    }
                                }
                                if (j == k && fem.CplDic.ContainsKey(nk)) {
                                    if (fem.CplDic[nk].All(c => c.CplElt.Typ == EFEType.TrussAxial || c.CplElt.Typ == EFEType.TrussWeb)) {
                                        foreach (FECoupling m in fem.CplDic[nk].Where(n => n.CurElt == elt)) {
                                            G2FENode nm = m.CplNod as G2FENode;
                                            G2FElement oth = m.CplElt as G2FElement;
                                            int mndex = nm.Str;
                                            // The truss hinge block is ±identity scaled by 2/Sze,
                                            // so Sze = 4 gives 0.5; CheckSign picks the negative
                                            // identity.
                                            BE.Add(Jag.Multiply(G2Extensions.CheckSign(Ahp,oth)?Idiag:Ibj, 2.0 / elt.Smp.Sze, ref BeS), BE.NumRow, mndex, 1e-16);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Fill RBE Forces and Moments = Orthogonal External Loads Plus Gravity
                    if (cde == EFECode.Axisymmetric) {

                        // External Distributed Plane Loads
                        foreach (DistributedLoad x in edge.Features.Values.OfType<DistributedLoad>()) {
                            double tda = SafFct[EDAType.Body][x.LoadType][x.LoadCategory];
                            double scl = SclFct["D_Load"] * fac;
                            // Fixed distributed loads go to the Load option of _Distributed and
                            // all other distributed loads to its Mass option.
                            Dictionary<int, double> out_dist = x is FixedDistributedLoad ? RBE[ELoadType._Distributed][ELoadOption.Load] : RBE[ELoadType._Distributed][ELoadOption.Mass];
                            Bhm = x.FormLCS(fmD, cen.ToPoint(default(System.Windows.Point)));
                            crdN = (nj.Crd).Divide(SclFct["Length"]);
                            // A load given in local axes is first rotated by the load's Bhm, then
                            // every value is turned into the element frame by Ahp.
                            PreS = ( x.CoordinateSystem == ECoordinateSystem.Global ? x.GetValue(crdN) : x.GetValue(crdN).VecMul(Bhm,ref ld)).VecMul(Ahp, ref PreS, check:true);
                            ld = PreS.CopyTo(ref ld,0,fmD).Multiply(tda * scl);
                            out_dist.Add(ld, BE.NumRow);
                        }
                        // Flow Loads
                        foreach (FlowBC x in edge.Features.Values.OfType<FlowBC>().Where(f=>f.Type==EFlowBCType.Vertical_HG || f.Type==EFlowBCType.Flux)) {
                            // Together with the next test, this skips a flow load whose side has a
                            // face, so flow loads act only on a face-free side.
                            if (x.Side != EEdgeSide.Left || leftFace == null) {
                                if (x.Side != EEdgeSide.Right || rightFace == null) {
                                    double scl = SclFct["D_Load"] * fac;
                                    Dictionary<int, double> out_dist = RBE[ELoadType.Distributed][ELoadOption.Load];
                                    Bhm = x.FormLCS(fmD, cen.ToPoint(default(System.Windows.Point)));
                                    crdN = (nj.Crd).Divide(SclFct["Length"]);
                                    crd[0] = 0;
                                    // Only the normal component is set, from the Flux value at the
                                    // node's scaled coordinates, and the tangential one is zero.
                                    crd[1] = x.GetValue(crdN, null, grav, EFlowBCType.Flux)[0];
                                    PreS = crd.VecMul(Bhm, ref ld).VecMul(Ahp, ref PreS, check: true);
                                    ld = PreS.CopyTo(ref ld, 0, fmD).Multiply(scl);
                                    out_dist.Add(ld, BE.NumRow);
                                }
                            }
                        }

                        // Node Forces
                        FormRStrucGravity(elt, fem, RBE, cat, fmD, j, BE.NumRow, grav, femTyp, Ahp, nj.Crd, sze, edge_body, edge_unit, aTDF, aTDFM, dv);
                        // Each nodal node claims fmD rows here, which the A, hinge and load
                        // entries above all shared.
                        BE.NumRow += fmD;
                    }

                    // Fill RKin Forces and Moments = Vertical External Loads
                    else {

                        // External Distributed Plane Loads - Force and Moment 
                        foreach (DistributedLoad x in edge.Features.Values.OfType<DistributedLoad>()) {
                            double tda = SafFct[EDAType.Body][x.LoadType][x.LoadCategory];
                            double scl = SclFct["D_Load"] * fac;
                            Dictionary<int, double> out_dist = x is FixedDistributedLoad ? RBE[ELoadType._Distributed][ELoadOption.Load] : RBE[ELoadType._Distributed][ELoadOption.Mass];
                            Bhm = x.FormLCS(fmD, cen.ToPoint(default(System.Windows.Point)));
                            // FormRStrucKinAnl returns the node's load vector, which is scaled by
                            // the load factor and D_Load·fac before it is added.
                            R = FormRStrucKinAnl(elt, fem.Info.ElementCode, j, fmI, fmO, x, Bhm, Ahp, sze, R, fem.Mesh.SclFct).Multiply(tda * scl);
                            out_dist.Add(R, jndex);
                        }
                        // Flow Loads
                        foreach (FlowBC x in edge.Features.Values.OfType<FlowBC>().Where(f => f.Type == EFlowBCType.Vertical_HG || f.Type == EFlowBCType.Flux)) {
                            if (x.Side != EEdgeSide.Left || leftFace == null) {
                                if (x.Side != EEdgeSide.Right || rightFace == null) {
                                    double scl = SclFct["D_Load"] * fac;
                                    Dictionary<int, double> out_dist = RBE[ELoadType.Distributed][ELoadOption.Load];
                                    Bhm = x.FormLCS(fmD, cen.ToPoint(default(System.Windows.Point)));
                                    R = FormRStrucKinAnl(elt, fem.Info.ElementCode, j, fmI, fmO, x, Bhm, Ahp, sze, R, fem.Mesh.SclFct, grav).Multiply(scl);
                                    out_dist.Add(R, jndex);
                                }
                            }
                        }

                        // Node Forces - Force and Moment 
                        FormRStrucGravity(elt, fem, RBE, cat, fmD, j, jndex, grav, femTyp, Ahp, nj.Crd, sze, edge_body, edge_unit, aTDF, aTDFM, dv);

                        if ((femTyp == EFEType.WallBasement) || (femTyp == EFEType.WallTop) || (femTyp == EFEType.WallHinged)) {
                            // The wall row adds (-1)^j at the rotation of out-of-plane node j (its
                            // Str + 1), so j = 0, 1, 2 give +1, -1, +1 on one shared row.
                            int M = elt.Nod[EFEDofType.OutOfPlane][j].Str + 1;
                            BE.Add(Math.Pow(-1, j), BE.NumRow, M);
                        }
                    }
                }

                // Wall elements each claim one extra row, which holds the ±1 entries in planar
                // code or the A terms below in axisymmetric code.
                if ((femTyp == EFEType.WallBasement) || (femTyp == EFEType.WallTop) || (femTyp == EFEType.WallHinged)) {
                    if (cde == EFECode.Axisymmetric) {
                        // lastnode is the position derived from the level's AreDeg table and the
                        // out-of-plane node count; GetAreaCrd gives the coordinates that set how
                        // many passes of j run.
                        int lastnode = (int)Lagrange.AreDeg[dom.Lvl][elt.Nod[EFEDofType.OutOfPlane].Length] - 1;
                        List<double[]> twoCrds = Lagrange.GetAreaCrd(dom.Lvl, lastnode);
                        for (int j = 0; j < twoCrds.Count; j++) {
                            // The first two passes weigh the A row by 0.5 and the rest by -1.
                            double scl = (j < 2) ? 0.5 : -1;
                            for (int k = 0; k < elt.Nod[EFEDofType.OutOfPlane].Length; k++) {
                                int nodeID = (elt.Nod[EFEDofType.OutOfPlane][k] as G2FENode).Str;
                                A = FormAStrucAnl(elt, fmD, k, j, fmO, sze, A);
                                // Only the first row of A is used.
                                BE.Add(A[0].Multiply(scl), BE.NumRow, nodeID, 1e-16);
                            }
                        }
                    }
                    // The cursor advances once per wall element after all its entries are added.
                    BE.NumRow++;
                }
            }
        }

        /// <summary>
        /// Set the joint value to be 0
        /// </summary>
        public static void FormEquilibriumHinge(G2Assemble asm, CoordList BE, D2Domain dom, EFEType femTyp, EAnalysisPhase anlPhs) {
            // Rows are indexed by each joint's nodal node number, not by the cursor, so every
            // out-of-plane node of a joint adds into the same row.
            foreach (G2FEJoint elt in asm.Fem.Elt[dom][femTyp]) {
                for (int j = 0; j < elt.Nod[EFEDofType.Nodal].Length; j++) {
                    int number = elt.Nod[EFEDofType.Nodal][j].Str;
                    for (int l = 0; l < elt.Nod[EFEDofType.OutOfPlane].Length; l++) {
                        G2FENode onode = elt.Nod[EFEDofType.OutOfPlane][l] as G2FENode;
                        int onob = onode.Str;
                        double spr = (double)G2Extensions.GetParameterValue(elt.Mat, "RotationalStiffness", onode.Crd, true);
                        // kndex is the referenced element's out-of-plane node at the same
                        // coordinates as this joint node.
                        int kndex = (elt.Ref.GetNode(EFEDofType.OutOfPlane, onode.Crd) as G2FENode).Str;
                        BE.Add(1, number, kndex);
                        // With zero stiffness the row holds only the referenced rotation; with
                        // positive stiffness it also subtracts the joint's own rotation.
                        if (spr > 0) { BE.Add(-1, number, onob); }
                    }
                }
            }
        }
    }
}
