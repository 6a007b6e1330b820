/*
 * Extension methods on the G2 assemble, solve, analysis and element objects that post-process and
 * steer a consolidation-type finite-element run. They total nodal discharge, build per-element
 * weightings in the shared "γ′" and "∫qˢ·∆hˢ" arrays, measure mobilized volume and peak structural
 * forces, and compute degree of consolidation, consolidation time and the next time-step or step
 * multiplier. Most methods read and write the string-keyed dictionaries Var, Val, Par and MS, so a
 * key written by one method is read by another. FormEffectiveWeights creates "γ′" when missing and
 * zeroes it, and FormExcessWeight adds into that same array without creating it, so "γ′" must
 * exist first. InitProgressSummary creates the PDF and CDF plots named after the stage, and
 * FormProgressSummary fills them.
 */
namespace Synevan.Analysis.G2 {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using Synevan.Data;
    using Synevan.Numeric;
    using Synevan.Shapes;
    using Telmeza.Fem;
    using Telmeza.Mesh.D2;
    using Synevan.Mesh;
    using Tables = Telmeza.Extensions.Tables;

    /// <summary>Set of extension methods used in the G2 Analysis.</summary>
    public static partial class G2Extensions {
        /// <summary>Gets the total discharge from the nodal flows.</summary>
        /// <param name="asm">Assemble object for FEM model.</param>
        /// <returns>Total discharge</returns>
        public static double GetTotalDischarge(this G2Assemble asm) {
            // Both checks enclose the whole summation, so the method returns 0 when "qnˢ" is
            // missing or "Ae,h" is absent or empty.
            double value = 0.0;
            if (asm.Analysis.Var.ContainsKey("qnˢ")) {
                var qnˢ = asm.Analysis.Var["qnˢ"];
                if (asm.MS.ContainsKey("Ae,h") && !asm.MS["Ae,h"].IsEmpty) {
                    var conns = asm.MS["Ae,h"];
                    // Sum the flows of each row onto its first entry and mark every connected entry
                    var sum = new double[qnˢ.Length];
                    // iszero marks every index listed in "Ae,h". A marked index contributes sum[i]
                    // instead of its own flow, and sum[i] stays 0 unless that index heads a row,
                    // so a listed non-head index adds nothing of its own.
                    var iszero = new int[qnˢ.Length];
                    // row is the head index of the current CSR row, taken from the row's first
                    // column entry. Idr holds the row start offsets and Col the column indices.
                    int row = 0;
                    // Example: qnˢ = [2, 3, -1, 4] and one row with Col [1, 2] give sum[1] = 3 +
                    // (-1) = 2 and mark indices 1 and 2. The total is then 2 + 2 + 0 + 4 = 8, so
                    // the method returns 4.
                    for (int i = 0; i < conns.NumRow; i++) {
                        for (int j = conns.Idr[i]; j < conns.Idr[i + 1]; j++) {
                            int k = conns.Col[j];
                            // First value is the row index
                            if (j == conns.Idr[i]) { row = k; }
                            sum[row] += qnˢ[k];
                            iszero[k] = 1;
                        }
                    }
                    for (int i = 0; i < qnˢ.Length; i++) {
                        value += ((iszero[i] == 0) ? qnˢ[i] : sum[i]);
                    }
                }
            }
            return 0.5 * value;
        }

        /// <summary>Method for weighting phase values by physical stress-level.</summary>
        /// <param name="asm">Assemble object for FEM model.</param>
        /// <param name="action">Weightings are always applied in SI unit. If the variables are not in SI units, use Multiply (default) to convert SI weightings back to given unit and Divide for converting given value to SI.</param>
        public static void FormEffectiveWeights(this G2Assemble asm, EScalingAction action = EScalingAction.Multiply) {
            // For each G2_μ element with pressure dofs, writes a nodal average into "∫qˢ·∆hˢ" (one
            // entry per element ID) and a two-component weighting into "γ′" (dim entries per
            // element ID). Both arrays are created when missing and zeroed on every call, so
            // results do not carry over between calls.
            G2FEM fem = asm.Fem;
            int dim = fem.Mesh.Dim;
            // sclLen divides node coordinates before GetWeight and multiplies the pressure
            // derivatives.
            double sclLen = Tables.SclFct["Length"];
            // nPrm is the primary dof count of a G2_μ node and sets the span of each node's dot
            // product.
            int nPrm = FENode.Dof[EFEType.G2_μ][EFEDofType.Primary].Count;
            // Get vars
            Dictionary<string, double[]> var = asm.Analysis.Var;
            double[] μμˢ = var["qqˢ"];
            double[] μˢ = var["qˢ"];
            double[] Sˢ = var["Sˢ"];
            // Zeros written below for impermeable nodes go into pᶠ. They persist for later
            // elements that share those nodes within this call.
            double[] pᶠ = new double[var["pᶠ"].Length];
            pᶠ = Vec.CopyTo(var["pᶠ"], pᶠ);
            double[][] gvd = null;

            // Set ∫qˢ·∆hˢ and weightings
            if (!var.ContainsKey("∫qˢ·∆hˢ")) { var["∫qˢ·∆hˢ"] = new double[FElement.IDs[EFEType.G2_μ]]; }
            Vec.Init(var["∫qˢ·∆hˢ"], 0.0);
            if (!var.ContainsKey("γ′")) { var["γ′"] = new double[dim * FElement.IDs[EFEType.G2_μ]]; }
            Vec.Init(var["γ′"], 0.0);
            // Only domains whose FEType is G2_μ are visited. Weightings of other elements stay at
            // the zero set above.
            var μdoms = fem.Elt.Keys.Where(dom => dom.FEType == EFEType.G2_μ);
            foreach (D2Domain μdom in μdoms) {
                // Iterate over all types with pressure dofs
                var dissTyps = fem.Elt[μdom].Keys.Where(femTyp => FElement.DofTyp[femTyp].Contains(EFEDofType.Pressure));
                foreach (EFEType dissTyp in dissTyps) {
                    var dissAre = FElement.Are[dissTyp][EFEDofType.Primary];
                    foreach (G2FElement elt in fem.Elt[μdom][dissTyp]) {
                        // e is this element's offset in "γ′". Element IDs are 1-based, so with dim
                        // 2, ID 1 maps to entries 0 and 1, and ID 3 maps to entries 4 and 5.
                        int e = dim * (elt.ID - 1);
                        // First, overwrite pore pressure of impermeable nodes to avoid accidentally using it
                        if (elt.Mat.IsImpermeable) {
                            foreach (FENode nod in elt.Nod[EFEDofType.Pressure]) {
                                pᶠ[nod.Str] = 0.0;
                            }
                        }

                        // skip is applied after the node loop, once the element's sums are
                        // complete.
                        bool skip = elt.Mat.Category == EMaterialCategory.Support;
                        // Each node adds 1/ndim of its contribution, so the stored values are
                        // averages over the primary nodes.
                        int ndim = elt.Nod[EFEDofType.Primary].Length;
                        for (int i = 0; i < ndim; i++) {
                            var node = elt.Nod[EFEDofType.Primary][i];
                            int ind = node.Str;
                            // Ss is the Sˢ value evaluated at dissAre[i] for this node. A null
                            // result is treated as 0 in the weight.
                            double[] Ss = elt.GetVarValue(Sˢ, fem.Mesh.Dim, fem, EFEType.G2_μ, EFEDofType.Pressure, EFEDofType.Pressure, -1, null, dissAre[i], null, null, EElementFamily.Primary, -1);
                            // With Multiply, the SI weight is divided by the Gamma scale factor.
                            // With Divide, it is used as it is.
                            double γ = GetWeight(elt.Mat, (Ss == null) ? 0 : Ss[0], Vec.Divide(node.Crd, sclLen)) * (action == EScalingAction.Multiply ? 1.0 / Tables.SclFct["Gamma"] : 1.0);
                            // gvd holds the derivatives of the pressure copy at this node. Its
                            // first row supplies the two components written to the x and y
                            // weighting entries.
                            gvd = elt.GetVarDrv(pᶠ, dim, fem, EFEType.G2_μ, EFEDofType.Pressure, EFEDofType.Pressure, null, -1, null, dissAre[i], null, true);
                            // Accumulates the dot product of the "qqˢ" and "qˢ" entries from ind
                            // to ind + nPrm, divided by the node count.
                            var["∫qˢ·∆hˢ"][elt.ID - 1] += Calc.DotProduct(μμˢ, μˢ, ind, ind + nPrm) / ndim;
                            // Example: with ndim = 3 and scaled first derivatives 3, 6 and 9,
                            // γ′[e] ends as -(3 + 6 + 9) / 3 = -6.
                            var["γ′"][e] += -gvd[0][0] * sclLen / ndim;    // Β
                            var["γ′"][e + 1] += (γ - (gvd[0][1] * sclLen)) / ndim;
                        }

                        if (skip) {
                            // Support-material elements lose the x weighting and keep only a
                            // non-negative y weighting. For example, -2.5 becomes 0 and 1.5 stays
                            // 1.5.
                            var["γ′"][e] = 0.0;
                            var["γ′"][e + 1] = Math.Max(0.0, var["γ′"][e + 1]);
                        }
                    }
                }
            }
        }

        /// <summary>Method for weighting displacement values by excess stresses (suctions) from reaching region of no strength.</summary>
        /// <param name="asm">Assemble object for FEM model.</param>
        public static double[] FormExcessWeight(this G2Assemble asm) {
            // Adds to "γ′" and returns it. It neither creates nor zeroes the array, so the key
            // must already exist, and repeated calls keep adding.
            G2FEM fem = asm.Fem;
            int dim = fem.Mesh.Dim;
            double sclLen = Tables.SclFct["Length"];
            Dictionary<string, double[]> var = asm.Analysis.Var;
            double[] lcs = null;
            double[][] gvd = null;

            var u̲u̲doms = fem.Elt.Keys.Where(dom => dom.FEType == EFEType.G2_μ);
            foreach (D2Domain u̲u̲dom in u̲u̲doms) {
                // Iterate over all cohesive surfaces
                var typs = fem.Elt[u̲u̲dom].Keys.Where(femTyp => FElement.DofTyp[femTyp].Contains(EFEDofType.Cohesive));
                foreach (EFEType typ in typs) {
                    // σLo is the offset of the σLo component among this type's cohesive dofs and
                    // picks the matching row of gvd.
                    int σLo = FENode.Dof[typ][EFEDofType.Cohesive][EFEDof.σLo];
                    foreach (G2FElement elt in fem.Elt[u̲u̲dom][typ]) {
                        int e = dim * (elt.ID - 1);
                        // lcs is computed by Lagrange.Smp from elt.Smp.Cnt and the element
                        // coordinates. It is reused across elements through ref and is the single
                        // point where the derivative is evaluated.
                        lcs = Lagrange.Smp(dim, elt.Smp.Cnt, elt.Crd, ref lcs, true);
                        // Unlike FormEffectiveWeights, each element adds one derivative
                        // evaluation, not an average over its nodes.
                        gvd = elt.GetVarDrv(var["σ′"], dim, fem, EFEType.G2_μ, EFEDofType.Cohesive, EFEDofType.Cohesive, null, -1, null, lcs, null, true);
                        // Evaluate derivative w.r.t zero-stress state and store weightings in model
                        var["γ′"][e] += -gvd[σLo][0] * sclLen;    // Βx
                        var["γ′"][e + 1] += -gvd[σLo][1] * sclLen; // Βy
                    }
                }
            }
            // The returned array is the one stored in var, so later changes to it are seen through
            // var["γ′"].
            return var["γ′"];
        }

        /// <summary>Method for finding the volume of all 'active' (mobilized) soil domains.</summary>
        /// <param name="asm">Assemble object for FEM model.</param>
        /// <param name="Var">Mapped results.</param>
        /// <param name="Val">Values dictionary.</param>
        /// <param name="tol">Tolerance of maximum displacements.</param>
        public static double FindMobilizedVolume(this G2Assemble asm, Dictionary<string, double[]> Var, Dictionary<string, double> Val, double tol = 1e-3) {
            // volAll sums element sizes. vol sums each size times the fraction of its displacement
            // nodes whose largest absolute component exceeds tol * maxU.
            double volAll = 0.0;
            double vol = 0.0;
            if (Var.ContainsKey("u")) {
                var u = Var["u"];
                double maxU = FindMaxDisplacement(u, asm.Fem, true, true);
                int dim = asm.Fem.Mesh.Dim;
                var uIptl = new double[dim];
                // First find largest displacements in all elements with displacement relations
                for (int lvl = dim; lvl >= 0; lvl--) {
                    // The level number is used directly as the EResType value that each type's
                    // AssociatedResType attribute must match.
                    var resTyp = (EResType)Enum.ToObject(typeof(EResType), lvl);
                    var dom3D = asm.Fem.Elt.Keys.Where(dom => ((DDomain)dom).Lvl == lvl).ToList();
                    foreach (D2Domain dom in dom3D) {
                        // A type qualifies when its assembled type has displacement dofs and its
                        // enum field carries an AssociatedResType equal to resTyp.
                        var uTyps = asm.Fem.Elt[dom].Keys.Where(femTyp => FENode.Dof[FElement.TypAsm[femTyp]].ContainsKey(EFEDofType.Displacement) && (typeof(EFEType).GetField(femTyp.ToString()).FirstAttribute<AssociatedResType>()).ResType == resTyp);
                        foreach (EFEType uTyp in uTyps) {
                            foreach (G2FElement elt in asm.Fem.Elt[dom][uTyp]) {
                                double λ = 0.0;
                                foreach (FENode nod in elt.Nod[EFEDofType.Displacement]) {
                                    int sU = nod.Str;
                                    // Copies the dim displacement components of this node,
                                    // starting at nod.Str, into uIptl.
                                    uIptl = Vec.CopyTo(u, uIptl, sU, sU + dim, -sU, 0.0, 1.0);
                                    // Example: maxU = 0.2 and tol = 1e-3 give a threshold of
                                    // 0.0002. An element of size 2 with 3 of its 4 nodes above
                                    // that threshold adds 2 to volAll and 1.5 to vol.
                                    if (Vec.MaxValAbs(uIptl) > tol * maxU) {
                                        ++λ;
                                    }
                                }
                                volAll += elt.Smp.Sze;
                                vol += elt.Smp.Sze * λ / elt.Nod[EFEDofType.Displacement].Length;
                            }
                        }
                    }
                    if (volAll > 0) { break; }
                }
                // Val is written only when "u" is present. Otherwise the method returns 0 and
                // leaves Val untouched.
                Val["Vm"] = vol;
                Val["V"] = volAll;
            }
            return vol;
        }

        /// <summary>Method for finding max N and M in the problem.</summary>
        /// <param name="asm">Assemble object for FEM model.</param>
        /// <param name="Var">Mapped results.</param>
        /// <param name="Val">Values dictionary.</param>
        public static void FindMaxForces(this G2Assemble asm, Dictionary<string, double[]> Var, Dictionary<string, double> Val) {
            if (Var.ContainsKey("σ′")) {
                var σ = Var["σ′"];
                double Nmax = 0.0;
                double Mmax = 0.0;
                // Only the five listed structural node types are scanned, and only those present
                // in Nod.
                foreach (EFEType structTyp in asm.Fem.Nod.Keys.Where(f => f == EFEType.G5_φ || f == EFEType.G5_ψ || f == EFEType.G3_v_uᴼ || f == EFEType.G3_v_uᴴ || f == EFEType.G5_χ)) {
                    // Nodes with Lcl above 1 are skipped.
                    foreach (G2FENode node in asm.Fem.Nod[structTyp][EFEDofType.Cohesive].Where(n => n.Lcl <= 1)) {
                        int sΣ = node.Str;
                        // Every cohesive dof of the type is checked. m and n entries update the
                        // running maxima of |σ′| at node.Str plus the dof offset, and other dofs
                        // are ignored.
                        foreach (KeyValuePair<EFEDof, int> kvp in FENode.Dof[structTyp][EFEDofType.Cohesive]) {
                            switch ((EFEDof)Enum.ToObject(typeof(EFEDof), kvp.Key)) {
                                case EFEDof.m: Mmax = Math.Max(Mmax, Math.Abs(σ[sΣ + kvp.Value])); break;
                                case EFEDof.n: Nmax = Math.Max(Nmax, Math.Abs(σ[sΣ + kvp.Value])); break;
                            }
                        }
                    }
                }
                // A key is written only for a positive maximum, so an all-zero result leaves any
                // earlier "M max" or "N max" in Val unchanged.
                if (Mmax > 0.0) { Val["M max"] = Mmax; }
                if (Nmax > 0.0) { Val["N max"] = Nmax; }
            }
        }

        /// <summary>Method to check if a double node element type has flow across it.</summary>
        /// <param name="elt">Input element.</param>
        /// <returns>Flow boolean (true if flow is possible).</returns>
        public static bool FlowJoint(this G2FElement elt) {
            // Returns true at the first pair of distinct pressure nodes that coincide within 1e-12
            // and whose owning elements' materials are both drained, while the joint's own
            // material is not drained. Elements that are not G2FEJoint or have no pressure nodes
            // give false.
            if (elt is G2FEJoint && elt.Nod.ContainsKey(EFEDofType.Pressure)) {
                // Iterate all combinations of nodes
                var thsMat = elt.Mat;
                // Pairs use j > i, so each unordered pair is tested once and no node is paired
                // with itself. Null slots are skipped.
                for (int i = 0; i < elt.Nod[EFEDofType.Pressure].Length; i++) {
                    var nod1 = elt.Nod[EFEDofType.Pressure][i];
                    if (nod1 != null) {
                        var mat1 = (nod1.Elt as G2FElement).Mat;
                        for (int j = i + 1; j < elt.Nod[EFEDofType.Pressure].Length; j++) {
                            var nod2 = elt.Nod[EFEDofType.Pressure][j];
                            if (nod2 != null) {
                                var mat2 = (nod2.Elt as G2FElement).Mat;
                                // Are nodes at same location and interface not impermeable
                                if (Vec.Equal(nod1.Crd, nod2.Crd, 1e-12) && Drainage(mat1) == EDrainage.Drained && Drainage(mat2) == EDrainage.Drained && Drainage(thsMat) != EDrainage.Drained) {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>Method for checking the orientation of the element by some arbitrary point in the same direction as the sign of the normals.</summary>
        public static double[][] CheckOrientation(this double[][] cs, G2FElement elt, double[] pnt = null) {
            // When the first vector of cs points away from the reference, Jag.Rotate is applied
            // twice and that result replaces cs. The reference is aux for G2_μ and the outward
            // direction for G2_pile. G2_μ without pnt, and every other type, return cs itself.
            switch (elt.Typ) {
                case EFEType.G2_μ:
                    if (pnt != null) {
                        var aux = new double[pnt.Length];
                        // aux is the vector from the element's sample centre to pnt.
                        aux = Vec.Minus(pnt, elt.Smp.Cnt, aux);
                        if (Calc.DotProduct(cs[0], aux) < 0.0) { return Jag.Rotate(Jag.Rotate(cs, true), true); }
                    }
                    break;
                case EFEType.G2_pile:
                    // A zero outward direction gives a dot product of 0, which does not trigger
                    // the rotation.
                    if (Calc.DotProduct(cs[0], elt.GetOutwardDirection()) < 0.0) { return Jag.Rotate(Jag.Rotate(cs, true), true); }
                    break;
            }
            return cs;
        }

        /// <summary>Method for checking the vector signs of a given element type.</summary>
        public static bool CheckSign(this double[][] cs, G2FElement elt) {
            // Matches the G2_pile test in CheckOrientation: false means the first vector points
            // against the outward direction. Every other element type gives true.
            switch (elt.Typ) {
                case EFEType.G2_pile:
                    if (Calc.DotProduct(cs[0], elt.GetOutwardDirection()) < 0.0) { return false; }
                    break;
            }
            return true;
        }

        /// <summary>
        /// Returns a zero vector sized like the sample centre, except for G2_pile elements with an
        /// active base. For those it returns the vector from the midpoint of the domain's first
        /// pile edge to that edge's base node, at its start or end.
        /// </summary>
        public static double[] GetOutwardDirection(this G2FElement elt) {
            var dx = new double[elt.Smp.Cnt.Length];
            switch (elt.Typ) {
                case EFEType.G2_pile:
                    var edge = (((D2Domain)elt.Dom).Shp as Node).Edges.Select(i => i.Edge).FirstOrDefault(e => e.ContainsFeature(typeof(Pile)));
                    var pile = edge.FeatureOfType<Pile>();
                    if (pile.BaseLocation != EPileBaseLocation.NotActive) { return (((pile.BaseLocation == EPileBaseLocation.AtStart) ? edge.NodBgn.Position : edge.NodEnd.Position) - edge.MidPoint).ToArray(); }
                    break;
            }
            return dx;
        }

        /// <summary>Method for initializing the PDF and CDF plots including the axis back-bone.</summary>
        /// <param name="analysis">G2 Analysis</param>
        public static void InitProgressSummary(this G2Analysis analysis) {
            // Sets up the "PDF (stage)" and "CDF (stage)" plots that FormProgressSummary later
            // fills. Nothing is created when the "Global" XY plot set is empty.
            var prg = analysis.Progress;
            var stage = analysis.Stage;
            var xyPlots = analysis.Output.XYplots["Global"];
            if (xyPlots.Count > 0) {
                // The axis label is the part of the first plot key before its first ';'.
                string type = xyPlots.First().Key.Split(';')[0];
                prg.InitializeProgressPlot("PDF (" + stage.Name + ")", double.NaN, double.NaN);
                prg.InitializeProgressPlot("CDF (" + stage.Name + ")", double.NaN, double.NaN);
                prg.UpdatePlotTitles("PDF (" + stage.Name + ")", type, "Probability Distribution Function");
                prg.UpdatePlotTitles("CDF (" + stage.Name + ")", type, "Cumulative Distribution Function");
                prg.AddProgressPlotLine("CDF (" + stage.Name + ")", "CDF", "#0000FF");
            }
        }

        /// <summary>Method for displaying the PDF and CDF progress plots for a given Monte-Carlo analysis.</summary>
        /// <param name="analysis">G2 Analysis</param>
        public static void FormProgressSummary(this G2Analysis analysis) {
            // Extract and process
            var prg = analysis.Progress;
            var stage = analysis.Stage;
            var results = analysis.Result;
            // Plots are rebuilt from the current results before the values of the first "Global"
            // plot are taken as the sample set.
            analysis.Output.FormPlots(results, false, false);
            var xyPlots = analysis.Output.XYplots["Global"];
            if (xyPlots.Count > 0) {
                var succeeded = xyPlots.First().Value.ToArray();
                if (succeeded.Length > 0) {
                    // Max(100, Min(100, n / 10)) is always 100, so nCDF = min(100, n). For
                    // example, 50 samples give 50 CDF points and 5000 give 100.
                    int nCDF = Math.Min(Math.Max(100, Math.Min(100, succeeded.Length / 10)), succeeded.Length);
                    // nPDF adds one bin per 100 samples, from 10 up to 20. For example, 50 samples
                    // give 10, 500 give 15, and 1000 or more give 20.
                    int nPDF = Math.Min(20, (int)Math.Floor(10.0 + (succeeded.Length / 100.0)));
                    // Compute needed data
                    var stoc = new Stochastic(succeeded, 10.0, 1.0);
                    // Communicate outputs to user
                    prg.UpdateHistogram("PDF (" + stage.Name + ")", stoc.FormPDF(nPDF, false));
                    prg.UpdateProgressPlot("CDF (" + stage.Name + ")", "CDF", stoc.FormCDF(nCDF));
                }
            }
        }

        /// <summary>Helper method for printing information in the exported table for failed convergence runs.</summary>
        /// <param name="variable">Variable array.</param>
        /// <param name="varSet">Variable set dictionary.</param>
        /// <param name="key">Key of the next variable.</param>
        /// <param name="varNme">Variable name.</param>
        /// <returns>Full set of exported table variables.</returns>
        public static Dictionary<int, ResultVariable> FormPlotFailed(this double[] variable, Dictionary<int, ResultVariable> varSet, ref int key, string varNme) {
            // Add variable and count
            varSet[key] = new ResultVariable(varNme, EResVarType.Real, varNme, null);
            // key is advanced after each entry. The value variable lands at the incoming key, its
            // count variable at key + 1, and the caller's key ends 2 higher: 5 yields entries 5
            // and 6 and becomes 7. Existing entries at those keys are replaced.
            varSet[key++].Values = variable;
            varSet[key] = new ResultVariable(varNme + "(Count)", EResVarType.RealArray, varNme + "(Count)", null);
            varSet[key++].Values = new double[variable.Length];
            // Counts are 1-based, so a 3-element variable gets counts 1, 2 and 3.
            for (int i = 0; i < variable.Length; i++) {
                varSet[key - 1].Values[i] = (i + 1);
            }
            // Link the two together
            varSet[key - 2].Refs = new List<ResultVariable> { varSet[key - 1] };
            // Return
            return varSet;
        }

        /// <summary>Activate value displacement constraints on ON_VALUE Dirichlet boundaries.</summary>
        /// <param name="sol">Solve object for FEM model.</param>
        public static void ActivateValueDisplacements(this G2Solve sol) {
            // Stacks the rows of "Bb,ur" under "Bb,u" in one sparse matrix. It also shifts the
            // "uᶜᵒᶫ" row keys so they address the appended rows.
            G2Assemble asm = sol.Asm;
            var uᶜᵒᶫ = new Dictionary<int, double>();
            // Keys are shifted by the row count of the original "Bb,u", which must be read before
            // MS["Bb,u"] is replaced. For example, with 10 rows, key 2 becomes 12.
            foreach (int row in asm.RBB["uᶜᵒᶫ"].Keys) {
                uᶜᵒᶫ[asm.MS["Bb,u"].NumRow + row] = asm.RBB["uᶜᵒᶫ"][row];
            }
            asm.RBB["uᶜᵒᶫ"] = uᶜᵒᶫ;
            int cols = asm.MS["Bb,u"].NumRow + asm.MS["Bb,ur"].NumRow;
            var cl = new CoordList(asm.MS["Bb,u"].NumCol, cols);
            cl.Add(asm.MS["Bb,u"], 0, 0, 0, false, false);
            // "Bb,ur" is added with a row offset equal to the old "Bb,u" row count and no column
            // offset.
            cl.Add(asm.MS["Bb,ur"], asm.MS["Bb,u"].NumRow, 0, 0, false, false);
            asm.MS["Bb,u"] = cl.ToSparse(0.0, false, false);
            // DisplacementsToReactions runs on the combined matrix, after the replacement.
            if (asm.MS.ContainsKey("Bb,u") && asm.MS["Bb,u"] != null) { asm.DisplacementsToReactions(false, true); }
        }

        /// <summary>Method used to compute the degree-of-consolidation (DoC).</summary>
        /// <param name="solve">Solve object.</param>
        /// <param name="stepW">Work increment to test.</param>
        /// <param name="stepP">Volumetric strain increment to test.</param>
        public static double GetDoC(this G2Solve solve, double stepW = 0, double stepP = 0) {
            // stepW is not passed on; only the strain-based measure is used.
            return solve.GetDoC_P(stepP);
        }

        /// <summary>Method used to compute the degree-of-consolidation (DoC) using excess strains aka over-consolidation.</summary>
        /// <param name="solve">Solve object.</param>
        /// <param name="stepP">Volumetric strain increment to test.</param>
        public static double GetDoC_P(this G2Solve solve, double stepP = 0) {
            var val = solve.Val;
            var var = solve.Var;
            // The ratio is capped at 1 and the divisor floored at 1e-16, so DOC is at least 0, and
            // a negative ratio pushes DOC above 1, which the next line caps. Example: average pₑ
            // of 30, stepP 0 and "pₑₒ avr" 120 give 1 - 0.25 = 0.75.
            double DOC = 1.0 - Math.Min(1.0, (var["pₑ"].GetAveragePe(solve.Asm.Fem, var["pₑₒ"]) + stepP) / Math.Max(1e-16, val["pₑₒ avr"]));
            return Math.Min(1.0, DOC);
        }

        /// <summary>Method used to compute the degree-of-consolidation (DoC) using excess work aka over-consolidation.</summary>
        /// <param name="solve">Solve object.</param>
        /// <param name="stepW">Work increment to test.</param>
        public static double GetDoC_W(this G2Solve solve, double stepW = 0) {
            var val = solve.Val;
            // Example: "∫p·u" 50, stepW 0, "∫p·u ST" 20 and "∫p·u LT" 60 give (50 - 20) / 60 =
            // 0.5. Only an upper cap of 1 is applied, so the result can be negative.
            double DOC = (val["∫p·u"] + stepW - val["∫p·u ST"]) / Math.Max(1e-16, val["∫p·u LT"]);
            return Math.Min(1.0, DOC);
        }

        /// <summary>Method used to approximate analytical 1D consolidation time for next step.</summary>
        /// <param name="solve">Solve object.</param>
        /// <param name="stressLevel">Mean stress-level in analyzed domain. Used to compute M of MCC.</param>
        public static double GetConsolidationTime(this G2Solve solve, double stressLevel) {
            // t caps each candidate and is returned when there is no undrained solid. Each solid
            // gives 4 * max(0.001, min(1000, z² / kMax)), so candidates lie between 0.004 and
            // 4000, and the smallest one is returned.
            double t = 1000.0;
            double tMin = double.PositiveInfinity;
            // Mobilize mean elastic properties for existing undrained solids
            double γW = (double)solve.Info.GetValue("Gravity");
            foreach (Solid drn in solve.Analysis.Features.Keys.Where(s => s is Solid && Drainage(((Solid)s).Material) == EDrainage.Undrained)) {
                double z = drn.RelatedShape.Bounds.Height;
                // origin is the centre of the solid's bounding box, scaled by the length factor.
                // Spatially varying material parameters are read there.
                var origin = (Point)(((Vector)drn.RelatedShape.Bounds.BottomLeft + (Vector)drn.RelatedShape.Bounds.TopRight) * Tables.SclFct["Length"] / 2.0);
                var mat = drn.Material;
                // These defaults remain for material types not listed below.
                double E = 1.0, ν = 0.0, K = 1.0, G = 1.0, kx = 1.0, ky = 1.0;
                switch (mat.MaterialTypeName.Name) {
                    case "Mohr-Coulomb":
                    case "Drucker-Prager":
                    case "Hoek-Brown":
                    case "GSK":
                    case "Bolton":
                    case "Linear Elastic":
                        switch ((EParSet)mat.GetParameterValue("ParSet", null)) {
                            case EParSet.Primary:
                                E = (double)mat.GetParameterValue("E", origin);
                                ν = (double)mat.GetParameterValue("Nu", origin);
                                break;
                            case EParSet.Secondary:
                                K = (double)mat.GetParameterValue("K", origin);
                                G = (double)mat.GetParameterValue("G", origin);
                                // Standard conversion from bulk and shear modulus to Young's
                                // modulus and Poisson's ratio. For example, K = 3 and G = 1 give E
                                // = 2.7 and ν = 0.35.
                                E = 9.0 * K * G / (3.0 * K + G);
                                ν = (3.0 * K - 2.0 * G) / (2.0 * (3.0 * K + G));
                                break;
                        }
                        kx = (double)mat.GetParameterValue("kx", origin);
                        ky = (double)mat.GetParameterValue("ky", origin);
                        break;
                    case "Tresca":
                    case "AUS":
                        switch ((EParSet)mat.GetParameterValue("ParSet", null)) {
                            case EParSet.Primary:
                                E = (double)mat.GetParameterValue("E", origin);
                                break;
                            case EParSet.Secondary:
                                G = (double)mat.GetParameterValue("G", origin);
                                // With ν fixed at 0.5, E = 2G(1 + ν) reduces to 3G.
                                E = 3.0 * G;
                                break;
                        }
                        ν = 0.5;
                        kx = (double)mat.GetParameterValue("kx", origin);
                        ky = (double)mat.GetParameterValue("ky", origin);
                        break;
                    case "Modified Cam Clay":
                        double Cr = (double)mat.GetParameterValue("Cr", origin);
                        double e0 = (double)mat.GetParameterValue("e0", origin);
                        double eval = 1.0 + e0;
                        // The bulk modulus follows the stress level as p(1 + e0)/Cr, with p
                        // converted by the stress scale factor, and is floored at Par["K min"]. E
                        // then follows from K and ν.
                        K = Math.Max(solve.Par["K min"], stressLevel * Tables.SclFct["Stress"] * eval / Cr); ;
                        ν = (double)mat.GetParameterValue("Nu", origin);
                        E = 3.0 * K * (1.0 - 2.0 * ν);
                        kx = (double)mat.GetParameterValue("kx", origin);
                        ky = (double)mat.GetParameterValue("ky", origin);
                        break;
                    case "HMC":
                        switch ((EParSet)mat.GetParameterValue("ParSet", null)) {
                            case EParSet.Primary:
                                E = (double)mat.GetParameterValue("Eur", origin);
                                double E50 = (double)mat.GetParameterValue("E50", origin);
                                ν = (double)mat.GetParameterValue("Nu", origin);
                                break;
                            case EParSet.Secondary:
                                G = (double)mat.GetParameterValue("Gur", origin);
                                double G50 = (double)mat.GetParameterValue("G50", origin);
                                K = (double)mat.GetParameterValue("Kur", origin);
                                E = 9.0 * K * G / (3.0 * K + G);
                                ν = (3.0 * K - 2.0 * G) / (2.0 * (3.0 * K + G));
                                break;
                        }
                        kx = (double)mat.GetParameterValue("kx", origin);
                        ky = (double)mat.GetParameterValue("ky", origin);
                        break;
                }
                // α is the constrained (oedometric) modulus from E and ν, and kMax = max(kx,
                // ky)·α/γW acts as a consolidation coefficient, so z²/kMax is a drainage time
                // scale over height z. Example: z = 2 and kMax = 0.5 give 8, so the candidate is
                // 32.
                var α = (1.0 - ν) * E / (1.0 + ν) / (1.0 - 2 * ν);
                var kMax = Math.Max(kx, ky) * α / γW;
                tMin = Math.Min(tMin, 4.0 * Math.Max(0.001, Math.Min(t, (z * z) / kMax)));
            }
            return double.IsPositiveInfinity(tMin) ? t : tMin;
        }

        /// <summary>Gets the time-step for the given consolidation target and whether the step size may be incremented.</summary>
        internal static KeyValuePair<double, bool> GetConsolidationTargetStep(this G2Solve solve, EConsolidationTarget target) {
            var val = solve.Val;
            var par = solve.Par;

            // Get ∆t limited by the minimum and maximum time-steps
            double Δt = 1.0;
            // denominator is the number of steps left including the current one, at least 1. For
            // example, NumStp 10 and phsStp 7 give 4.
            double denominator = Math.Max(1.0, solve.NumStp - solve.phsStp + 1);
            bool incrimentSize = true;
            // Targets other than Time and DoC keep Δt = 1 and allow the step to grow.
            switch (target) {
                case EConsolidationTarget.Time:
                    double Δt_tgt = (par["tTarget"] - val["tₒ"]);
                    // Δt = (T + 1)^(phsStp/NumStp) - (T + 1)^((phsStp - 1)/NumStp), with T =
                    // tTarget - tₒ. Steps grow geometrically and, before clamping, their sum over
                    // phsStp = 1..NumStp telescopes to T. Example: T = 999 and NumStp = 3 give 9,
                    // 90 and 900. Growth stays allowed in this mode.
                    Δt = Math.Min(par["∆t max"], Math.Max(par["∆t min"], Math.Exp(solve.phsStp * Math.Log(Δt_tgt + 1) / solve.NumStp) - Math.Exp((solve.phsStp - 1) * Math.Log(Δt_tgt + 1) / solve.NumStp)));
                    break;
                case EConsolidationTarget.DoC:
                    double DOC_inc = par["dTarget"] - val["DoC n-1"];
                    // The remaining DoC is split evenly over the remaining steps. Δt is the last
                    // ∆t scaled by the wanted increment over the last achieved ∆DoC, a factor
                    // limited to 0.1–10. Example: dTarget 0.9, "DoC n-1" 0.5 and 4 steps left give
                    // ∆DoC® 0.1, and a last ∆DoC of 0.05 doubles ∆t.
                    val["∆DoC®"] = DOC_inc / denominator;
                    double DoCadj = Math.Min(10.0, Math.Max(0.1, val["∆DoC®"] / Math.Max(1e-16, val["∆DoC"])));
                    Δt = Math.Min(par["∆t max"], Math.Max(par["∆t min"], val["∆t"] * DoCadj));
                    val["DoC®"] = val["DoC n-1"] + val["∆DoC®"];
                    // The step may grow only if the reached DoC is within 25% of DoC® while more
                    // than one step remains, or within 5% on the last step.
                    incrimentSize = Math.Abs(val["DoC"] / Math.Max(1e-16, val["DoC®"]) - 1.0) < ((denominator > 1.0) ? 0.25 : 0.05);
                    break;
            }
            return new KeyValuePair<double, bool>(Δt, incrimentSize);
        }

        /// <summary>Method used to set the MEPtarget-controlled step-size target.</summary>
        internal static double SetMEPTargetStep(this G2Solve solve) {
            // Returns a step multiplier, target over implied value, for the MEPtarget mode read
            // from Info, with Displacement when unset. It also stores the target in Par as "uMax",
            // "aMax" or "wMax".
            var var = solve.Var;
            var par = solve.Par;
            var ctr = solve.OptCtr;

            object obj = solve.Info.GetValue("MEPtarget");
            EMEPtarget flw = (obj != null ? (EMEPtarget)obj : EMEPtarget.Displacement);

            // multTargets stays 1 for modes not handled below.
            double multTargets = 1.0;
            switch (flw) {
                case EMEPtarget.Displacement:
                    double impliedValue = solve.FindControlDisplacement(var["∆u"]) / par["FixedPhaseFactor"];
                    obj = solve.Info.GetValue("uTarget");
                    double targetValueU = obj != null ? (double)obj : double.PositiveInfinity;
                    par["uMax"] = targetValueU;
                    // Only a positive finite target changes the multiplier. The implied value is
                    // floored at 1e-16 and the ratio is clamped to [1e-08, 1e+08]; for example,
                    // target 0.1 over implied 0.02 gives 5.
                    if (targetValueU > 0 && targetValueU < double.MaxValue) {
                        multTargets = Math.Max(Math.Min(100000000.0, targetValueU / Math.Max(1e-16, impliedValue)), 1e-08);
                    }
                    break;
                case EMEPtarget.Acceleration:
                    // The acceleration is compared as read from the control values, with neither
                    // the phase factor nor a scale factor applied.
                    impliedValue = ctr[EOptControl.AccelMax_AccAll];
                    obj = solve.Info.GetValue("aTarget");
                    double targetValuea = obj != null ? (double)obj : double.PositiveInfinity;
                    par["aMax"] = targetValuea;
                    if (targetValuea > 0 && targetValuea < double.MaxValue) {
                        multTargets = Math.Max(Math.Min(100000000.0, targetValuea / Math.Max(1e-16, impliedValue)), 1e-08);
                    }
                    break;
                case EMEPtarget.Work:
                    // The work value is divided by both the phase factor and the work scale factor
                    // before the comparison.
                    impliedValue = ctr[EOptControl.WorkDone] / par["FixedPhaseFactor"] / Tables.SclFct["Work"];
                    obj = solve.Info.GetValue("wTarget");
                    double targetValueW = obj != null ? (double)obj : double.PositiveInfinity;
                    par["wMax"] = targetValueW;
                    if (targetValueW > 0 && targetValueW < double.MaxValue) {
                        multTargets = Math.Max(Math.Min(100000000.0, targetValueW / Math.Max(1e-16, impliedValue)), 1e-08);
                    }
                    break;
            }

            return multTargets;
        }
    }
}
