/*
 * Gathers the results at one plot point from every element of one type registered there, and
 * appends one new value to each series in resSet. Each element's contribution is divided by the
 * matching factor in SclFct and weighted by the reciprocal of the element count, so summing over
 * the elements gives an average. Values collect in the scratch row resP. Each slot is found
 * through VarIdx with a key built from a variable tag, a result group, a point label and a fixed
 * suffix. After the element loop, solid elements get derived values such as displacement
 * magnitude, principal values, invariants and hardening state. The last step splits each resSet
 * key at ';' into tag and group and appends the matching slot of resP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Numeric;
using Synevan.Data;
using Synevan.Shapes;
using Synevan.Analysis;
using Synevan.Mesh;
using Synevan.Localize;

namespace Synevan.Analysis.G2
{
    /// <summary>
    /// Contains the main method for getting the results from elements into an alynalytical model and resulting in a ResultSet
    /// that the ResultViewer can make use of
    /// </summary>
    public partial class G2Output
    {
    
        /// <summary>
        /// Process a ResultPointGroup containing solutions from multiple elements and process them to produce a
        /// ResultPoint containing global arraya
        /// </summary>
        /// <param name="resSet">A results set destined for ResultViewer (for output)</param>
        /// <param name="resPnt">A record containing results sets from elements</param>
        /// <param name="prbSts">Plain strain or axisymmetric state</param>
        /// <param name="femTyp">Type of elements producing resPnt</param>
        /// <param name="SclFct">Unit conversion</param>
        public void FormPlotPoint(Dictionary<string, List<double>> resSet, ResultPoint resPnt,
            Synevan.Data.EDimensionality prbSts, Synevan.Data.EFEType femTyp, Dictionary<string, double> SclFct)
        {
            // var maps result names to the arrays passed into the element queries; keys such as
            // "σ′", "u" and "ε" are read directly by the branches that use them, while optional
            // ones like "pˢ", "pₑ", "pₑₒ", "εᵖ" and "εᵉ" are tested with ContainsKey first.
            Dictionary<string, double[]> var = Analysis.Var;
            G2FEM fem = Analysis.Fem;
            int Dim = fem.Mesh.Dim;
            int idx = 0;
            double[] varVal = null;
            double[] N = null;
            // elmTyp is the assembly type mapped from femTyp, and it, rather than femTyp, indexes
            // the node DOF tables used below.
            EFEType elmTyp = Telmeza.Fem.FElement.TypAsm[femTyp];
            EFECode code = fem.Info.ElementCode;
            // dof maps each displacement DOF to its position in a result vector; it is null when
            // the assembly type has no displacement DOFs, which also makes count below zero.
            Dictionary<EFEDof, int> dof = Telmeza.Fem.FENode.Dof[elmTyp].ContainsKey(EFEDofType.Displacement) ? Telmeza.Fem.FENode.Dof[elmTyp][EFEDofType.Displacement] : null;
            // One slot per resSet entry, so every index taken from VarIdx below must be smaller
            // than resSet.Count.
            double[] resP = new double[resSet.Count];
            // The point label holds the control number and the element type, so the same tag and
            // group at another point or for another element type resolve to a different VarIdx
            // slot.
            string XYString = Resources.Anl.Out_Point + " " + resPnt.ControlNumber.ToString() + " (" + femTyp.ToString() + ")";
            string suffix = @"XYplots";
            // The related shape must be a Node: the as-cast yields null for any other shape, and
            // reading Position then throws; the coordinates are multiplied by the length factor
            // before they are compared with element data.
            double[] pnt = ((resPnt.RelatedShape) as Node).Position.ToArray().Multiply(SclFct["Length"]);
            // Weight that turns the sum over elements into a mean; with three elements at the
            // point each adds one third. With no elements the double division gives infinity, but
            // the element loop then never runs.
            double recip = 1D / ResPnt[resPnt][femTyp].Count;
            // The number of displacement DOFs other than P_Porosity, so the accumulators below
            // leave out the porosity entry of the stress vector.
            int count = dof != null ? dof.Keys.Where(dof0 => dof0 != EFEDof.P_Porosity).Count() : 0;
            // stcStr sums the scaled σ′ values, stcTotStr the same values with the pressure term
            // added, stcTotStn the "ε" values, stcStnP and stcStn the "εᵖ" and "εᵉ" values; stcDsp
            // and stcVel only hold one element's vector at a time.
            double[] stcDsp = new double[count];
            double[] stcVel = new double[count];
            double[] stcTotStr = new double[count];
            double[] stcStr = new double[count];
            double[] stcTotStn = new double[count];
            double[] stcStn = new double[count];
            double[] stcStnP = new double[count];
            // tH, tHy and tHc sum the weighted "H" value, the Lode result in degrees and the
            // GetYield result; they are only filled when Analysis.Hardening is set, and otherwise
            // stay zero.
            double tH = 0D;
            double tHy = 0D;
            double tHc = 0D;
            // Every material-variable key starts at zero, so the later += and the final write
            // never meet a missing key.
            Dictionary<EFEDof, double> varMat = new Dictionary<EFEDof, double>();
            foreach (EFEDof var0 in Telmeza.Fem.FENode.MatVar.Keys)
            {
                varMat[var0] = 0D;
            }
            // Number of pore DOFs of the assembly type; it bounds how many flow components are
            // copied into consecutive slots of resP.
            int pwpCnt = Telmeza.Fem.FENode.Dof[Telmeza.Fem.FElement.TypAsm[femTyp]].ContainsKey(EFEDofType.Pore) ? Telmeza.Fem.FENode.Dof[Telmeza.Fem.FElement.TypAsm[femTyp]][EFEDofType.Pore].Count : 0;
            double[] uen = new double[pwpCnt];
            double porStrn = 0;
            double suction = 0;
            double entr = 0;
            // eig, vec2 and dyad are reused by three eigen-decompositions; only the [0,0], [1,1],
            // [0,1] and [1,0] entries of dyad are ever set, so with Dim above two the other
            // entries stay zero.
            double[] eig = new double[Dim];
            double[,] vec2 = new double[Dim, Dim];
            double[,] dyad = new double[Dim, Dim];

            // resP must start at zero because most branches add into it with +=.
            Vec.Init(resP, 0D);
            // Each element of femTyp at this point contributes once for each DOF type it has nodes
            // for.
            foreach (G2FElement elm in ResPnt[resPnt][femTyp])
            {
                idx = 0;
                // Material-specific positions of the displacement DOFs in the σ′ vector, null when
                // the element has no material or that material has no displacement entry.
                Dictionary<EFEDof, int> matDof = (elm.Mat != null && Telmeza.Fem.FENode.MatDof[elm.Mat].ContainsKey(EFEDofType.Displacement)) ? Telmeza.Fem.FENode.MatDof[elm.Mat][EFEDofType.Displacement] : null;
                foreach (EFEDofType typ in elm.Nod.Keys)
                {
                    // In stochastic mode the branch below gathers stress, pore-flow,
                    // structural-force, plate-reaction and anchor outputs, and also accepts RHSLHS
                    // analyses. The continue after it skips the deterministic switch for this DOF
                    // type. Inside a switch, continue moves on to the next DOF type of the
                    // enclosing foreach.
                    if (Analysis.Stochastic)
                    {
                        switch (anlTyp)
                        {
                            case EAnalysisType.Static:
                            case EAnalysisType.RHSLHS:
                            case EAnalysisType.Consolidation:
                            case EAnalysisType.Dynamic:
                                // N holds the element's Lagrange shape values at pnt, so the
                                // values read below are interpolated at the point rather than
                                // taken at a node.
                                N = Lagrange.Smp(Dim, pnt, elm.Crd, ref N);
                                switch (femTyp)
                                {
                                    case EFEType.Solid_8Node:
                                        switch (typ)
                                        {
                                            case EFEDofType.Displacement:
                                                varVal = elm.GetVarValue(var["σ′"], Dim, fem, femTyp, typ, typ, -1, null, N, null, null, fem.Info.ElementFamily);
                                                // varp from "pˢ" is not divided by any factor; varpe
                                                // comes from "pₑ" when present, otherwise from the
                                                // P_Porosity slot of the σ′ vector, otherwise zero,
                                                // and the first two cases are divided by the stress
                                                // factor.
                                                double varp = var.ContainsKey("pˢ") ? elm.GetVarValue(var["pˢ"], Dim, fem, femTyp, EFEDofType.Porosity, EFEDofType.Porosity, -1, null, N)[0] : 0D;
                                                double varpe = var.ContainsKey("pₑ") ? elm.GetVarValue(var["pₑ"], Dim, fem, femTyp, EFEDofType.Porosity, EFEDofType.Porosity, -1, null, N)[0] / SclFct["Stress"] : dof.ContainsKey(EFEDof.P_Porosity) ? varVal[dof[EFEDof.P_Porosity]] / SclFct["Stress"] : 0D;
                                                porStrn += varpe * recip;
                                                suction += varp * recip;
                                                break;
                                            case EFEDofType.Pore:
                                                // Pore flow is divided by the velocity factor and
                                                // weighted by recip; under axisymmetry the sign is
                                                // flipped.
                                                double wtrSclFct = code == EFECode.Axisymmetry ? -recip / SclFct["Velocity"] : recip / SclFct["Velocity"];
                                                uen = (elm.GetVarValue(var["u"], Dim, fem, femTyp, typ, typ, -1, null, N)).Multiply(wtrSclFct);
                                                // Flow components go to consecutive slots starting
                                                // at the "u[x]" key of the solids group, so VarIdx
                                                // must place the other components directly after
                                                // that one.
                                                idx = VarIdx["u[x]" + Resources.Anl.Out_Solids + XYString + suffix];
                                                for (int i = 0; i < pwpCnt; i++)
                                                {
                                                    resP[idx++] += uen[i];
                                                }
                                                break;
                                        }
                                        break;
                                    case EFEType.Frame_4Node:
                                    case EFEType.Frame_8Node:
                                    case EFEType.Frame_16Node:
                                    case EFEType.ElasticMat_8Node:
                                    case EFEType.Solid_27NodeTri:
                                        {
                                            // Spacing of the point node; every structural
                                            // contribution in this branch is multiplied by it.
                                            double spc = (resPnt.RelatedShape as Node).Spacing();
                                            // GetNode returns the local index of the element node
                                            // at pnt, boxed as object, or null; on null this DOF
                                            // type of the element adds nothing.
                                            object ngbr = elm.GetNode(typ, pnt, null, true);
                                            if (ngbr == null)
                                            {
                                                continue;
                                            }
                                            switch (typ)
                                            {
                                                case EFEDofType.Displacement:
                                                    // Moments are divided by the moment factor; the
                                                    // axial entry is divided once more by the ratio of
                                                    // force to moment factor, which leaves it over the
                                                    // force factor. With a moment factor of 1000 and a
                                                    // force factor of 10, coef is recip/1000, and the
                                                    // axial entry becomes recip/1000/0.01 = recip/10.
                                                    double coef = recip / SclFct["Moment"];
                                                    double[] varn = (elm.GetStructForces(var["σ′"], elm.Nod[typ][(int)ngbr], code, 1D)).Multiply(coef);
                                                    if (dof.ContainsKey(EFEDof.Force_N))
                                                    {
                                                        varn[dof[EFEDof.Force_N]] /= SclFct["Force"] / SclFct["Moment"];
                                                    }
                                                    // One slot per force component, consecutive from the
                                                    // "N" key of the structures group.
                                                    idx = VarIdx["N" + Resources.Anl.Out_Structs + XYString + suffix];
                                                    for (int i = 0; i < varn.Length; i++)
                                                    {
                                                        resP[idx++] += varn[i] * spc;
                                                    }
                                                    break;
                                                case EFEDofType.Pore:
                                                    double wtrSclFct = recip / SclFct["Velocity"];
                                                    // For structures the flow is read with Dim - 1 and
                                                    // the area coordinates of local node ngbr instead of
                                                    // the shape values at pnt, and no axisymmetry sign
                                                    // change is applied.
                                                    uen = (elm.GetVarValue(var["u"], Dim - 1, fem, femTyp, typ, typ, -1, null, Lagrange.GetAreaCrd(Dim - 1, 1D)[(int)ngbr])).Multiply(wtrSclFct);
                                                    idx = VarIdx["u[x]" + Resources.Anl.Out_Structs + XYString + suffix];
                                                    for (int i = 0; i < pwpCnt; i++)
                                                    {
                                                        resP[idx++] += uen[i];
                                                    }
                                                    break;
                                            }
                                            break;
                                        }
                                    case EFEType.Plate_8Node:
                                        {
                                            double spc = (resPnt.RelatedShape as Node).Spacing();
                                            object ngbr = elm.GetNode(typ, pnt, null, true);
                                            // Plates contribute only through their Rotation entry,
                                            // and the reactions come from the PlateBC feature of
                                            // the element's domain shape; an element whose shape
                                            // has no such feature is skipped.
                                            if (ngbr == null || typ != EFEDofType.Rotation)
                                            {
                                                continue;
                                            }
                                            int nDof = Telmeza.Fem.FENode.Dof[elmTyp][typ].Count;
                                            int locNod = (int)ngbr;
                                            PlateBC wll = (elm.Dom as Telmeza.Mesh.D2.D2Domain).Shp.ContainsFeature(typeof(PlateBC)) ?
                                                          (elm.Dom as Telmeza.Mesh.D2.D2Domain).Shp.FeatureOfType<PlateBC>() :
                                                          null;
                                            if (wll == null)
                                            {
                                                continue;
                                            }
                                            spc = (resPnt.RelatedShape as Node).Spacing();
                                            double[] varn = wll.GetNodalReactions(Dim, var["R"], elm.Nod[typ][locNod].Str);
                                            idx = VarIdx["R[x]" + Resources.Anl.Out_NodalReactions + XYString + suffix];
                                            for (int i = 0; i < nDof; i++)
                                            {
                                                // The first Dim components are forces and are
                                                // divided by the force factor; the rest are moments
                                                // and are divided by the moment factor. Each is
                                                // weighted by recip and multiplied by the spacing.
                                                resP[idx++] += varn[i] * recip * spc / (i < Dim ? SclFct["Force"] : SclFct["Moment"]);
                                            }
                                            // After the loop idx points just past the nDof
                                            // components, and that slot receives the length of the
                                            // first two. With nDof = 3 and sums 3 and 4, it gets
                                            // 5. Because this assigns with = from the running
                                            // sums, the value left after the last element matches
                                            // the final sums.
                                            resP[idx] = Math.Sqrt(resP[idx - nDof] * resP[idx - nDof] + resP[idx - nDof + 1] * resP[idx - nDof + 1]);
                                            break;
                                        }
                                    case EFEType.Link_3Node:
                                        {
                                            // A link contributes only for its Rotation entry, and
                                            // its force is read from an anchor element found
                                            // through the parent domains, not from elm itself.
                                            if (typ != EFEDofType.Rotation)
                                            {
                                                continue;
                                            }


                                            int nDof = Telmeza.Fem.FENode.Dof[elmTyp][typ].Count;
                                            double spc = (resPnt.RelatedShape as Node).Spacing();
                                            Telmeza.Mesh.D2.D2Domain dom = elm.Dom as Telmeza.Mesh.D2.D2Domain;
                                            if (dom.Prn != null && dom.Prn.Count > 0)
                                            {
                                                // The anchor domain is the first parent domain whose
                                                // shape is not in Analysis.Graph; when every
                                                // parent's shape is in the graph, this element is
                                                // skipped.
                                                Telmeza.Mesh.D2.D2Domain anchorDom = dom.Prn.Any(d => !Analysis.Graph.Contains(d.Shp)) ?
                                                                     dom.Prn.First(d => !Analysis.Graph.Contains(d.Shp)) :
                                                                     null;
                                                if (anchorDom == null)
                                                {
                                                    continue;
                                                }
                                                Telmeza.Fem.FElement anchorElm = fem.SmpDic[anchorDom.Smp.First()].First();
                                                // The anchor node is the one whose coordinates equal
                                                // pnt within 1E-12; when none matches, the first
                                                // displacement node is used.
                                                Telmeza.Fem.FENode anchorNode = anchorElm.Nod[EFEDofType.Displacement].FirstOrDefault(nodAnc => Vec.Equal(
                                                              nodAnc.Crd, pnt, 1E-12)) ??
                                                              anchorElm.Nod[EFEDofType.Displacement][0];
                                                // The last argument divides the forces by the force
                                                // factor. Slots are then assigned with = and without
                                                // recip, so when several link elements share the
                                                // point the last one processed sets the values.
                                                varVal = (anchorElm as G2FElement).GetStructForces(var["σ′"], anchorNode as G2FENode, code, 1D / SclFct["Force"]);
                                                idx = VarIdx["N" + Resources.Anl.Out_AnchorForce + XYString + suffix];
                                                for (int i = 0; i < nDof; i++)
                                                {
                                                    resP[idx++] = varVal[i] * spc;
                                                }
                                            }
                                            break;
                                        }
                                }
                                break;
                        }
                        continue;
                    }
                    // Deterministic path: the same element types are handled as above, but the
                    // solid displacement branch also builds the full stress, strain and hardening
                    // state; RHSLHS analyses add nothing here.
                    switch (anlTyp)
                    {
                        case EAnalysisType.Static:
                        case EAnalysisType.Consolidation:
                        case EAnalysisType.Dynamic:
                            switch (femTyp)
                            {
                                case EFEType.Solid_8Node:
                                    // The element node at pnt, or the first displacement node when
                                    // there is none; it supplies the node parameters and the node
                                    // passed to GetYield.
                                    G2FENode isoPnt = (elm.GetNode(EFEDofType.Displacement, pnt)
                                        ?? elm.Nod[EFEDofType.Displacement][0]) as G2FENode;
                                    N = Lagrange.Smp(Dim, pnt, elm.Crd, ref N);
                                    // Node parameters for that node, or null, in which case no
                                    // Lode angle is added to tHy.
                                    Dictionary<string, object> parNod = fem.NodPar.ContainsKey(isoPnt) ? fem.NodPar[isoPnt] : null;
                                    switch (typ)
                                    {
                                        case EFEDofType.Displacement:
                                            // Stress values are divided by the stress factor and
                                            // weighted by recip.
                                            double coef = recip / SclFct["Stress"];
                                            varVal = elm.GetVarValue(var["σ′"], Dim, fem, femTyp, typ, typ, -1, null, N, null, null, fem.Info.ElementFamily);
                                            double varp = (var.ContainsKey("pˢ") ? elm.GetVarValue(var["pˢ"], Dim, fem, femTyp, EFEDofType.Porosity, EFEDofType.Porosity, -1, null, N)[0] : 0D);
                                            double varpe = (var.ContainsKey("pₑ") ? elm.GetVarValue(var["pₑ"], Dim, fem, femTyp, EFEDofType.Porosity, EFEDofType.Porosity, -1, null, N)[0] / SclFct["Stress"] : dof.ContainsKey(EFEDof.P_Porosity) ? varVal[dof[EFEDof.P_Porosity]] / SclFct["Stress"] : 0D);
                                            // Copies only the first count entries of σ′, which
                                            // leaves out the porosity position counted away
                                            // earlier.
                                            for (int i = 0; i < count; i++)
                                            {
                                                stcDsp[i] = varVal[i];
                                            }
                                            Vec.Plus(stcStr, stcDsp.Multiply(coef));
                                            // The pressure term goes into every component whose
                                            // index is below that of Disp_Z, and only negative
                                            // varp counts. If Disp_X, Disp_Y and Disp_Z map to 0,
                                            // 1 and 2, components 0 and 1 each get (min(0, varp) +
                                            // varpe) · recip; with varp = -20, varpe = 5 and recip
                                            // = 0.5 that is -7.5.
                                            for (int i = 0; i < dof[EFEDof.Disp_Z]; i++)
                                            {
                                                stcDsp[i] += (Math.Min(0D, varp) + varpe) * recip;
                                            }

                                            Vec.Plus(stcTotStr, stcDsp);

                                            porStrn += varpe * recip;
                                            // entr sums the weighted "pₑₒ" values; it later
                                            // divides porStrn.
                                            if (var.ContainsKey("pₑₒ"))
                                            {
                                                double preCon = elm.GetVarValue(var["pₑₒ"], Dim, fem, femTyp, EFEDofType.Porosity, EFEDofType.Porosity, -1, null, N)[0] / SclFct["Stress"];
                                                entr += preCon * recip;
                                            }
                                            // stcVel is reused to hold each strain vector read for
                                            // this element before it is weighted and summed.
                                            stcVel = elm.GetVarValue(var["ε"], Dim, fem, femTyp, typ, typ, -1, null, N, null, null, fem.Info.ElementFamily);
                                            Vec.Plus(stcTotStn, stcVel.Multiply(recip));
                                            if (var.ContainsKey("εᵖ"))
                                            {
                                                stcVel = elm.GetVarValue(var["εᵖ"], Dim, fem, femTyp, typ, typ, -1, null, N, null, null, fem.Info.ElementFamily);
                                                Vec.Plus(stcStnP, stcVel.Multiply(recip));
                                            }
                                            if (var.ContainsKey("εᵉ"))
                                            {
                                                stcVel = elm.GetVarValue(var["εᵉ"], Dim, fem, femTyp, typ, typ, -1, null, N, null, null, fem.Info.ElementFamily);
                                                Vec.Plus(stcStn, stcVel.Multiply(recip));
                                            }
                                            // Without hardening, continue moves on to the next DOF
                                            // type, skipping the H, Lode, yield and
                                            // material-variable sums for this element.
                                            if (!Analysis.Hardening)
                                            {
                                                continue;
                                            }

                                            //Geomechanically active hardening tracking quantities
                                            double[] dR = new double[6];
                                            // dR stays six zeros unless the material is named
                                            // "AUS". In that case it becomes (fac, -2·fac, fac, 0,
                                            // 0, 0) with fac = 0.5·a·su; for a = 0.2 and su = 50
                                            // this is (5, -10, 5, 0, 0, 0).
                                            if (parNod != null)
                                            {
                                                if (!parNod.ContainsKey("θ"))
                                                {
                                                    string matNam = elm.Mat.MaterialTypeName.Name;
                                                    if (matNam == "AUS")
                                                    {
                                                        double su = (double)parNod["su"];
                                                        double a = (double)parNod["a"];
                                                        double fac = .5 * a * su;
                                                        dR = new double[] { fac, -2 * fac, fac, 0, 0, 0 };
                                                    }
                                                    // Dividing by π/180 converts the Lode result from
                                                    // radians to degrees before it is weighted.
                                                    tHy += Telmeza.Fem.Stress.Lode(varVal, prbSts, dR) * recip / (Math.PI / 180D);
                                                }
                                                else
                                                {
                                                    tHy += Telmeza.Fem.Stress.Lode(varVal, prbSts, null) * recip / (Math.PI / 180D);
                                                }
                                            }
                                            // The yield value from GetYield for the node at the
                                            // point, weighted by recip.
                                            tHc += G2FENodeStatic.GetYield(isoPnt, fem, Info, this.Analysis.Par, var, femTyp, anlTyp,
                                                            this.Analysis.Solve.anlPhs, prbSts, varVal, 1, SclFct,
                                                            code, fem.Analysis.TimeScope, false, false, true) * recip;
                                            // The "H" value is weighted by recip alone when the
                                            // material has a P_Avg entry, otherwise by coef, which
                                            // also divides it by the stress factor.
                                            tH += elm.GetVarValue(var["H"], Dim, fem, femTyp, typ, typ, -1, null, N, null, null, fem.Info.ElementFamily, 1)[0] *
                                                  (matDof.ContainsKey(EFEDof.P_Avg) ? recip : coef);
                                            // Each material variable is read from the σ′ vector at
                                            // its matDof position. P_Avg is weighted by recip and
                                            // the others by coef; variables the material lacks add
                                            // zero.
                                            foreach (EFEDof dof0 in Telmeza.Fem.FENode.MatVar.Keys)
                                                    varMat[dof0] += (matDof.ContainsKey(dof0) ? varVal[matDof[dof0]] * (dof0 == EFEDof.P_Avg ? recip : coef) : 0D);
                                            break;
                                        case EFEDofType.Pore:
                                            // Same pore-flow handling as in the stochastic path:
                                            // divided by the velocity factor, weighted by recip,
                                            // sign flipped under axisymmetry.
                                            double wtrSclFct = code == EFECode.Axisymmetry ? -recip / SclFct["Velocity"] : recip / SclFct["Velocity"];
                                            uen = (elm.GetVarValue(var["u"], Dim, fem, femTyp, typ, typ, -1, null, N)).Multiply(wtrSclFct);
                                            idx = VarIdx["u[x]" + Resources.Anl.Out_Solids + XYString + suffix];
                                            for (int i = 0; i < pwpCnt; i++)
                                            {
                                                resP[idx++] += uen[i];
                                            }
                                            break;
                                    }
                                    break;
                                case EFEType.Frame_4Node:
                                case EFEType.Frame_8Node:
                                case EFEType.Frame_16Node:
                                case EFEType.ElasticMat_8Node:
                                case EFEType.Solid_27NodeTri:
                                    {
                                        double spc = (resPnt.RelatedShape as Node).Spacing();
                                        // Same structural extraction as in the stochastic path; a
                                        // null node index skips this DOF type of the element.
                                        object ngbr = elm.GetNode(typ, pnt, null, true);
                                        if (ngbr == null)
                                        {
                                            continue;
                                        }
                                        switch (typ)
                                        {
                                            case EFEDofType.Displacement:
                                                double coef = recip / SclFct["Moment"];
                                                double[] varn = (elm.GetStructForces(var["σ′"], elm.Nod[typ][(int)ngbr] as G2FENode, code, 1D)).Multiply(coef);
                                                if (dof.ContainsKey(EFEDof.Force_N))
                                                {
                                                    // Leaves the axial entry divided by the force factor
                                                    // instead of the moment factor, as in the stochastic
                                                    // path.
                                                    varn[dof[EFEDof.Force_N]] /= SclFct["Force"] / SclFct["Moment"];
                                                }
                                                idx = VarIdx["N" + Resources.Anl.Out_Structs + XYString + suffix];
                                                for (int i = 0; i < varn.Length; i++)
                                                {
                                                    resP[idx++] += varn[i] * spc;
                                                }
                                                break;
                                            case EFEDofType.Pore:
                                                double wtrSclFct = recip / SclFct["Velocity"];
                                                // Flow at the structure node is interpolated with
                                                // the area coordinates of node ngbr in Dim - 1.
                                                uen = (elm.GetVarValue(var["u"], Dim - 1, fem, femTyp, typ, typ, -1, null, Lagrange.GetAreaCrd(Dim - 1, 1D)[(int)ngbr])).Multiply(wtrSclFct);
                                                idx = VarIdx["u[x]" + Resources.Anl.Out_Structs + XYString + suffix];
                                                for (int i = 0; i < pwpCnt; i++)
                                                {
                                                    resP[idx++] += uen[i];
                                                }
                                                break;
                                        }
                                        break;
                                    }
                                case EFEType.Plate_8Node:
                                    {
                                        object ngbr = elm.GetNode(typ, pnt, null, true);
                                        // Only the Rotation entry of a plate element with a
                                        // PlateBC feature on its domain shape adds reactions.
                                        if (ngbr == null || typ != EFEDofType.Rotation)
                                        {
                                            continue;
                                        }
                                        int nDof = Telmeza.Fem.FENode.Dof[elmTyp][typ].Count;
                                        int locNod = (int)ngbr;
                                        PlateBC wll = (elm.Dom as Telmeza.Mesh.D2.D2Domain).Shp.ContainsFeature(typeof(PlateBC)) ?
                                                      (elm.Dom as Telmeza.Mesh.D2.D2Domain).Shp.FeatureOfType<PlateBC>() :
                                                      null;
                                        if (wll == null)
                                        {
                                            continue;
                                        }
                                        double spc = (resPnt.RelatedShape as Node).Spacing();
                                        double[] varn = wll.GetNodalReactions(Dim, var["R"], elm.Nod[typ][locNod].Str);
                                        idx = VarIdx["R[x]" + Resources.Anl.Out_NodalReactions + XYString + suffix];
                                        for (int i = 0; i < nDof; i++)
                                        {
                                            resP[idx++] += varn[i] * recip * spc / (i < Dim ? SclFct["Force"] : SclFct["Moment"]);
                                        }
                                        // Length of the first two reaction components, recomputed
                                        // from the running sums after each element.
                                        resP[idx] = Math.Sqrt(resP[idx - nDof] * resP[idx - nDof] + resP[idx - nDof + 1] * resP[idx - nDof + 1]);
                                        break;
                                    }
                                case EFEType.Link_3Node:
                                    {
                                        if (typ != EFEDofType.Rotation)
                                        {
                                            continue;
                                        }

                                        int nDof = Telmeza.Fem.FENode.Dof[elmTyp][typ].Count;
                                        double spc = (resPnt.RelatedShape as Node).Spacing();
                                        Telmeza.Mesh.D2.D2Domain dom = elm.Dom as Telmeza.Mesh.D2.D2Domain;
                                        if (dom.Prn != null && dom.Prn.Count > 0)
                                        {
                                            // The anchor lookup follows the same rules as in the
                                            // stochastic path: the first parent not in
                                            // Analysis.Graph, then the node matching pnt or else
                                            // the first node.
                                            Telmeza.Mesh.D2.D2Domain anchorDom = dom.Prn.Any(d => !Analysis.Graph.Contains(d.Shp)) ?
                                                                 dom.Prn.First(d => !Analysis.Graph.Contains(d.Shp)) :
                                                                 null;
                                            if (anchorDom == null)
                                            {
                                                continue;
                                            }
                                            Telmeza.Fem.FElement anchorElm = fem.SmpDic[anchorDom.Smp.First()].First();
                                            Telmeza.Fem.FENode anchorNode = anchorElm.Nod[EFEDofType.Displacement].FirstOrDefault(nodAnc => Vec.Equal(
                                                          nodAnc.Crd, pnt, 1E-12)) ??
                                                          anchorElm.Nod[EFEDofType.Displacement][0];
                                            varVal = (anchorElm as G2FElement).GetStructForces(var["σ′"], anchorNode as G2FENode, code, 1D / SclFct["Force"]);
                                            idx = VarIdx["N" + Resources.Anl.Out_AnchorForce + XYString + suffix];
                                            for (int i = 0; i < nDof; i++)
                                            {
                                                // Assigned rather than summed, so the last link
                                                // element processed at the point decides these
                                                // slots.
                                                resP[idx++] = varVal[i] * spc;
                                            }
                                        }
                                        break;
                                    }
                            }
                            break;
                    }
                }
            }
            // Derived values are written only after all elements have added their share, because
            // they depend on the completed sums.
            if (Analysis.Stochastic)
            {
                switch (anlTyp)
                {
                    case EAnalysisType.Static:
                    case EAnalysisType.Consolidation:
                    case EAnalysisType.Dynamic:

                        switch (femTyp)
                        {
                            case EFEType.Solid_8Node:
                                idx = VarIdx["|u|" + Resources.Anl.Out_Solids + XYString + suffix];
                                // resP is dotted with itself using the range arguments 1 and Dim +
                                // 1, so the magnitude depends on which slots that range covers,
                                // not on where the "|u|" slot lies.
                                resP[idx] = Math.Sqrt(Calc.DotProduct(resP, resP, 1, Dim + 1));
                                string s0 = "p[s]" + Resources.Anl.Out_Solids + XYString + suffix;
                                // The suction and pressure slots are filled only when VarIdx has
                                // keys for them.
                                if (VarIdx.ContainsKey(s0))
                                {
                                    resP[VarIdx[s0]] = suction;
                                }
                                s0 = "p[e]" + Resources.Anl.Out_Solids + XYString + suffix;
                                if (VarIdx.ContainsKey(s0))
                                {
                                    resP[VarIdx[s0]] = porStrn;
                                }
                                break;
                            case EFEType.Frame_4Node:
                            case EFEType.Frame_8Node:
                            case EFEType.Frame_16Node:
                            case EFEType.ElasticMat_8Node:
                            case EFEType.Solid_27NodeTri:
                                idx = VarIdx["|u|" + Resources.Anl.Out_Structs + XYString + suffix];
                                resP[idx] = Math.Sqrt(Calc.DotProduct(resP, resP, 1, Dim + 1));
                                break;
                        }
                        break;
                }
            }
            else
            {
                switch (anlTyp)
                {
                    case EAnalysisType.Static:
                    case EAnalysisType.Consolidation:
                    case EAnalysisType.Dynamic:

                        switch (femTyp)
                        {
                            case EFEType.Solid_8Node:
                                idx = VarIdx["|u|" + Resources.Anl.Out_Solids + XYString + suffix];
                                resP[idx] = Math.Sqrt(Calc.DotProduct(resP, resP, 1, Dim + 1));
                                // A 2-by-2 total stress matrix: the X and Y components on the
                                // diagonal and the component at the Disp_Z position as the
                                // symmetric off-diagonal.
                                dyad[0, 0] = stcTotStr[dof[EFEDof.Disp_X]];
                                dyad[1, 1] = stcTotStr[dof[EFEDof.Disp_Y]];
                                dyad[0, 1] = stcTotStr[dof[EFEDof.Disp_Z]];
                                dyad[1, 0] = dyad[0, 1];
                                // Eigenvalues go into eig and eigenvectors into vec2, and
                                // EigenSort then reorders both together.
                                NumMethods.Jacobi(dyad, Dim, eig, vec2, 50);
                                NumMethods.EigenSort(Dim, eig, vec2, true);

                                // Four consecutive slots get both eigenvalues, their sum and their
                                // difference; with eigenvalues 30 and 10 these are 30, 10, 40 and
                                // -20.
                                idx = VarIdx["σ[1]" + Resources.Anl.Out_Solids + XYString + suffix];
                                resP[idx++] = eig[0];
                                resP[idx++] = eig[1];
                                resP[idx++] = eig[0] + eig[1];
                                resP[idx++] = eig[1] - eig[0];
                                double[] dev = null;
                                idx = VarIdx["p" + Resources.Anl.Out_Solids + XYString + suffix];
                                // I1 fills dev, which J2 then needs, so these two calls must stay
                                // in this order.
                                resP[idx++] = Telmeza.Fem.Stress.I1(stcTotStr, ref dev, prbSts);
                                resP[idx++] = Telmeza.Fem.Stress.J2(dev) * Math.Sqrt(3);
                                // Each strain component is multiplied by its GE entry before the
                                // matrix is built, so the strain eigenvalues use the scaled
                                // components.
                                dyad[0, 0] = stcTotStn[dof[EFEDof.Disp_X]] * G2FENode.GE[dof[EFEDof.Disp_X]];
                                dyad[1, 1] = stcTotStn[dof[EFEDof.Disp_Y]] * G2FENode.GE[dof[EFEDof.Disp_Y]];
                                dyad[0, 1] = stcTotStn[dof[EFEDof.Disp_Z]] * G2FENode.GE[dof[EFEDof.Disp_Z]];
                                dyad[1, 0] = dyad[0, 1];
                                NumMethods.Jacobi(dyad, Dim, eig, vec2, 50);
                                NumMethods.EigenSort(Dim, eig, vec2, true);
                                idx = VarIdx["ε[1]" + Resources.Anl.Out_Solids + XYString + suffix];
                                resP[idx++] = eig[0];
                                resP[idx++] = eig[1];
                                // Sum of the X, Y and, when present, YX strain components.
                                resP[idx++] = stcTotStn[dof[EFEDof.Disp_X]] + stcTotStn[dof[EFEDof.Disp_Y]] + (dof.ContainsKey(EFEDof.Disp_YX) ? stcTotStn[dof[EFEDof.Disp_YX]] : 0);
                                // tHc is written even without hardening, in which case it is zero.
                                resP[idx++] = tHc;
                                // The "εᵖ" and "εᵉ" sums take slots only when those variables
                                // exist, so the positions after this one shift and the VarIdx
                                // layout must match.
                                if (var.ContainsKey("εᵖ"))
                                {
                                    resP[idx++] = stcStnP[dof[EFEDof.Disp_X]] + stcStnP[dof[EFEDof.Disp_Y]] + (dof.ContainsKey(EFEDof.Disp_YX) ? stcStnP[dof[EFEDof.Disp_YX]] : 0);
                                }
                                if (var.ContainsKey("εᵉ"))
                                {
                                    resP[idx++] = stcStn[dof[EFEDof.Disp_X]] + stcStn[dof[EFEDof.Disp_Y]] + (dof.ContainsKey(EFEDof.Disp_YX) ? stcStn[dof[EFEDof.Disp_YX]] : 0);
                                }
                                dyad[0, 0] = stcStr[dof[EFEDof.Disp_X]];
                                dyad[1, 1] = stcStr[dof[EFEDof.Disp_Y]];
                                dyad[0, 1] = stcStr[dof[EFEDof.Disp_Z]];
                                dyad[1, 0] = dyad[0, 1];
                                NumMethods.Jacobi(dyad, Dim, eig, vec2, 50);
                                NumMethods.EigenSort(Dim, eig, vec2, true);
                                string s1 = "σ′[1]" + Resources.Anl.Out_Solids + XYString + suffix;
                                // The effective-stress block is written only when VarIdx has its
                                // first key; it uses the σ′ sums, which have no pressure term.
                                if (VarIdx.ContainsKey(s1))
                                {

                                    idx = VarIdx["σ′[1]" + Resources.Anl.Out_Solids + XYString + suffix];
                                    resP[idx++] = eig[0];
                                    resP[idx++] = eig[1];
                                    resP[idx++] = eig[0] + eig[1];
                                    resP[idx++] = eig[1] - eig[0];
                                    // dev is refilled here from stcStr, so the following J2 uses
                                    // the effective-stress deviator.
                                    resP[idx++] = Telmeza.Fem.Stress.I1(stcStr, ref dev, prbSts);
                                    resP[idx++] = Telmeza.Fem.Stress.J2(dev) * Math.Sqrt(3);
                                    resP[idx++] = porStrn;
                                    if (var.ContainsKey("pₑₒ"))
                                    {
                                        // With no "pₑₒ" contribution entr is zero, and the double
                                        // division yields infinity or NaN.
                                        resP[idx++] = porStrn / entr;
                                    }
                                }
                                // Without hardening the H and material-variable slots keep the
                                // zero they started with.
                                if (!Analysis.Hardening)
                                {
                                    break;
                                }
                                //Account for the state quantities
                                s1 = "H" + Resources.Anl.Out_Solids + XYString + suffix;
                                if (VarIdx.ContainsKey(s1))
                                {
                                    idx = VarIdx["H" + Resources.Anl.Out_Solids + XYString + suffix];
                                    // Writes the weighted "H" value and then the Lode angle in
                                    // degrees.
                                    resP[idx++] = tH;
                                    resP[idx++] = tHy;
                                }
                                // Material variables continue from wherever idx was left by the
                                // last block written, in the key order of the material-variable
                                // table.
                                foreach (EFEDof dof0 in Telmeza.Fem.FENode.MatVar.Keys)
                                    resP[idx++] = varMat[dof0];
                                break;
                            case EFEType.Frame_4Node:
                            case EFEType.Frame_8Node:
                            case EFEType.Frame_16Node:
                            case EFEType.ElasticMat_8Node:
                            case EFEType.Solid_27NodeTri:
                                idx = VarIdx["|u|" + Resources.Anl.Out_Structs + XYString + suffix];
                                resP[idx] = Math.Sqrt(Calc.DotProduct(resP, resP, 1, Dim + 1));
                                break;
                        }
                        break;
                }
            }
            // Every resSet key has the form tag;group. A key with no ';' makes keyParse[1] throw
            // an IndexOutOfRangeException. Each list gains exactly one value per call.
            foreach (string key in resSet.Keys)
            {
                string[] keyParse = key.Split(';');
                string tag = keyParse[0];
                string grp = keyParse[1];
                resSet[key].Add(resP[VarIdx[tag + grp + XYString + suffix]]);

            }
        }
    }
}
