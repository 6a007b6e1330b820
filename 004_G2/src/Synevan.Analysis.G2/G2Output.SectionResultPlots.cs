/*
 * Turns one stage's finite element results into plot values. FormSectionNodeResult evaluates a
 * user-defined section at a point and returns one double per variable of the requested result set.
 * Each enabled output category writes into its own slice of that vector, starting at an index
 * looked up in VarIdx, so the vector's layout is set by whatever filled VarIdx and CatFlg.
 * Sectional forces are integrated from stresses sampled along probe lines, while displacements,
 * stresses and pore pressures are sampled at the point itself. InitPlotDic gathers the finite
 * elements around each result point into ResPnt, trims them with FilterResPoints, and only then
 * sets up per-point plots; InitPlotGeneralDic registers the global plot series once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Synevan.Data;
using Synevan.Mesh;
using Telmeza.Mesh;
using Telmeza.Fem;
using Synevan.Numeric;
using Telmeza.Mesh.D2;
using Synevan.Localize;
using Synevan.Shapes;

namespace Synevan.Analysis.G2
{
    /// <summary>
    /// output class of analysis
    /// </summary>
    public partial class G2Output
    {
        /// <summary>
        /// results in user-defined section
        /// </summary>
        /// <param name="result">actual stage's calculation results</param>
        /// <param name="resSet">result set of visualized variables</param>
        /// <param name="femTyp">type of structural finite element</param>
        /// <param name="section">edge of the domain specifiing formed section</param>
        /// <param name="pnt">point of section</param>
        /// <returns>values of results in given section and point</returns>
        public double[] FormSectionNodeResult(StageResults result, ResultSet resSet, EFEType femTyp, Edge section, double[] pnt)
        {
            // resType is the suffix appended to every VarIdx key built below, so each lookup only
            // finds entries registered with that suffix.
            string resType = EResType.RV.ToString();
            string resSetName = resSet.Name;
            // The vector has one slot per variable of resSet and every slot starts at zero, so
            // slots of disabled categories, and every slot for any other result set, come back as
            // zero.
            double[] varRes = Vec.Init(new double[resSet.Variables.Count], 0);
            List<string> varNames = new List<string>();
            G2FEM femmodel = Analysis.Fem;
            EDimensionality dim = femmodel.Info.Dimensionality;
            // nva is the mesh dimension and sizes the points, the transformed stress vectors and
            // the component loops below, e.g. 2 for a plane mesh.
            int nva = femmodel.Mesh.Dim;
            // factor of unit conversion to [m]
            double unitFactor = 1 / Telmeza.Extensions.Tables.SclFct["Length"];
            // Only the Cst entry of this dictionary is used below, for every transformation
            // matrix.
            Dictionary<EFEType, int[,]> D = femmodel.Dfm;

            // point of section in [m]
            double[] pnts = new double[nva];
            // The point is scaled by unitFactor; pnts is passed to GetVarVector for sampling at
            // the point, and pntm is used for geometry such as the local coordinate system and
            // distances.
            pnts = Vec.Multiply(pnt, unitFactor);
            Point pntm = pnts.ToPoint();

            #region results in section
            // Only the sectional results set is filled; for any other set the zero vector is
            // returned unchanged.
            if (resSetName == Localize.Resources.Anl.Out_SectionalResults)
            {
                EResType rTyp = EResType.SR;
                // Every category below reads its result sets from this SR block.
                ResultBlock block = result[rTyp];

                #region sectional forces
                // CatFlg is keyed by category name plus result set name, and each enabled category
                // fills an independent block of varRes.
                if (CatFlg[Localize.Resources.Anl.Out_SectionalForces + resSetName])
                {
                    // NHidx starts the force block: slots NHidx to NHidx+nva-1 take the integrated
                    // stress components, NHidx+nva the distance-weighted term, and in axisymmetry
                    // NHidx+nva+1 the circumferential term.
                    int NHidx = VarIdx[Localize.Resources.Anl.Out_NormalForce + Localize.Resources.Anl.Out_SectionalForces + resSetName + resType];
                    ResultSet finalresSet = block.ResultSets[Localize.Resources.Anl.Out_FinalStresses];

                    // variables from tension dofs used for integration
                    Dictionary<EFEDof, int> idxdof = FENode.Dof[femTyp][EFEDofType.Tension];
                    int jmaxdof = idxdof.Count;
                    // The dof order here is the key order of the same dictionary as idxdof, and it
                    // fixes the order of the names in varNames.
                    EFEDof[] dof = FENode.Dof[femTyp][EFEDofType.Tension].Keys.ToArray();
                    int di = 1;
                    // dSvl is overwritten by each MatMul call below and read right after it.
                    double[] dSvl = new double[nva];
                    // The section's local coordinate system at the point is rotated before the
                    // transformation matrix is built; the point-stress blocks further down pass
                    // the unrotated system instead.
                    double[][] lcs = section.FormLCS(nva, pntm).Rotate();
                    for (int j = 0; j < jmaxdof; j++)
                    {
                        // In axisymmetric models any "zz" in a dof name becomes "θθ"; GetVarVector
                        // returns values in the order of these names.
                        varNames.Add("σ[" + dof[j].ToString().Replace("zz", dim == EDimensionality.AxiSymmetry ? "θθ" : "zz") + "]");
                    }
                    // transformation matrix
                    var M = Stress.FormTransformMatrix(lcs, ECoordinateSystem.Global, nva
                        , EFEDofType.Tension, FENode.Dof[EFEType.Cst][EFEDofType.Tension]
                        , D[EFEType.Cst]);
                    // dictionary of probe lines linked with the faces faced by normal of the probe line
                    var probLines = result.Data.GetProbLines(pntm, section, result.Data.Edges.Where(e => e.ContainsFeature(typeof(ResultSection))).ToList()
                        , section.ContainsFeature(typeof(ResultSection)) && section.FeatureOfType<ResultSection>().SetThickness == EAutoUser.User ? 0.5 * section.FeatureOfType<ResultSection>().Thickness : double.NaN);
                    // first valid edge in result data
                    Edge valEdg = probLines.Keys.FirstOrDefault(p => probLines[p] != null);
                    // start point of first valid probe line or point of section
                    Point valPnt = valEdg != null ? valEdg.NodBgn.Position : pntm;

                    // iterating through all probe lines
                    foreach (Edge prob in probLines.Keys)
                    {
                        Face prob1 = probLines[prob];
                        // Probe lines mapped to a null face contribute nothing to any sum.
                        if (prob1 != null)
                        {
                            // size of the background size field function
                            double sz1 = femmodel.Mesh.Bck.FindBackSize(prob.NodBgn.Position.ToArray()) * unitFactor;
                            double sz2 = femmodel.Mesh.Bck.FindBackSize(prob.NodEnd.Position.ToArray()) * unitFactor;
                            // The number of steps comes from the finer of the two background sizes
                            // at the line's ends and is always odd; e.g. length 3 m with sizes 1 m
                            // and 0.8 m gives ceil(3.75) = 4, so jm = 7 and dx = 3/8 = 0.375 m.
                            int jm = 2 * (int)Math.Ceiling(prob.Length / Math.Min(sz1, sz2)) - 1;
                            // distance between two probe line nodes
                            double dx = prob.Length / (jm + 1);
                            // vector of probe line
                            Vector P0 = prob.MidPoint - pntm;
                            // vector of probe line from oposite end
                            Vector P1 = prob.MidPoint - valPnt;
                            // The dot product sign is +1 when the vectors from the section point
                            // and from valPnt to this line's midpoint point the same way and −1
                            // when opposite; when they are perpendicular it is 0, and the line
                            // then adds nothing to the distance-weighted term.
                            int sgn = System.Math.Sign(P0 * P1);
                            // node points of probe lines
                            double[][] mPnt = prob.GetIntermediatePoints(jm, true).ToJagged();
                            // values at nodes of probe line
                            double[][] dSvli = new double[mPnt.Length][];
                            // Each node is sampled inside the probe line's face with the stress
                            // names built above, so each row follows the order of varNames.
                            for (int i = 0; i < dSvli.Length; i++)
                            {
                                dSvli[i] = G2Extensions.GetVarVector(block, finalresSet, mPnt[i], prob1, varNames);
                            }
                            // Each pass handles the segment that starts at node i; the inner loops
                            // read nodes i to i+nva-1, which for a plane mesh is the segment from
                            // node i to node i+1.
                            for (int i = 0; i < mPnt.Length - 1; i++)
                            {
                                for (int j = 0; j < nva; j++)
                                {
                                    // j picks the node whose stress is transformed; that value is
                                    // then weighted against every node k through IntTriAnlNxN.
                                    double[] dSvli1 = dSvli[i + j];
                                    // transformation from LCS to GCS
                                    dSvl = Dense.MatMul(M, dSvli1, ref dSvl, 0, -1, false);
                                    for (int k = 0; k < nva; k++)
                                    {
                                        Point qpnt = mPnt[i + k].ToPoint();
                                        // proper nodal coordinate
                                        double nnx = dim == EDimensionality.AxiSymmetry ? Math.Max(1e-8, Math.Abs(qpnt.X)) : 1;
                                        // distance between probe point and surface point used as one of the factors to calculate m
                                        double d = (qpnt - pntm).Length;
                                        // n x n spatial integration
                                        double scl = Lagrange.IntTriAnlNxN(nva - 1, j, 1, k, di, dx);
                                        // ∑ σ * dS
                                        for (int l = 0; l < nva; l++)
                                        {
                                            // Component l is accumulated into slot (l+1) mod nva
                                            // with sign (−1)^(l+1); for nva 2, dSvl[0] is
                                            // subtracted into slot NHidx+1 and dSvl[1] is added
                                            // into slot NHidx.
                                            varRes[NHidx + (l + 1) % nva] += 
                                                // m
                                                Math.Pow(-1, l + 1) * dSvl[l] *
                                                // m z or m r
                                                nnx * 
                                                // m
                                                scl;
                                        }
                                        // ∑ τ * dS
                                        varRes[NHidx + nva] += 
                                            // - m
                                            -dSvl[1] *
                                            // m
                                            d * 
                                            // m z or m r
                                            nnx * 
                                            // m
                                            scl * sgn;

                                        // The circumferential term reads the untransformed sample
                                        // dSvli1 at the sr dof position, not the transformed dSvl.
                                        if (dim == EDimensionality.AxiSymmetry)
                                        {
                                            // circumferential load magnitude
                                            varRes[NHidx + nva + 1] += dSvli1[idxdof[EFEDof.sr]] * nnx * scl;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // In axisymmetry the force slots and the distance-weighted slot are divided by
                    // the section point's radius, clamped to at least 1e-8 so that a point on the
                    // axis cannot divide by zero; e.g. a radius of 2 m halves each sum, and in
                    // plane cases the divisor is 1.
                    for (int i = 0; i <= nva; i++)
                    {
                        varRes[NHidx + i] /= dim == EDimensionality.AxiSymmetry ? Math.Max(1e-8, Math.Abs(pntm.X)) : 1;
                    }
                    if (dim == EDimensionality.AxiSymmetry)
                    {
                        // circumferential load per 2D width
                        varRes[NHidx + nva + 1] /= Math.Max(1e-8, Math.Abs(pntm.X));
                    }
                }
                #endregion sectional forces
                #region stage displacements
                if (CatFlg[Localize.Resources.Anl.Out_StageDisplacements + resSetName])
                {
                    // K0 is "K0" only when VarIdx holds the K0-prefixed x key; it then switches
                    // both the index lookup and the sampled variable names to the K0 variant.
                    string K0 = VarIdx.ContainsKey("∆u[K0x]" + Localize.Resources.Anl.Out_StageDisplacements + resSetName + resType) 
                        ? "K0" : "";
                    int distIdx = VarIdx["∆u[" + K0 + "x]" + Localize.Resources.Anl.Out_StageDisplacements + resSetName + resType];
                    // The probe face is the first face of the section with type Probe;
                    // FirstOrDefault yields null when there is none, and that value is passed
                    // straight to GetVarVector.
                    Face prob1 = section.GetFaces().FirstOrDefault(f => f.Type == FaceType.Probe);
                    ResultSet dispSet = block.ResultSets[Localize.Resources.Anl.Out_Displacements];
                    // sorted variables from displacement dofs
                    EFEDof[] displd = FENode.Dof[femTyp][EFEDofType.Displacement].Keys.ToArray();
                    int displdLength = displd.Length;

                    // variables in order of displacement dofs
                    varNames.Clear();
                    for (int i = 0; i < displdLength; i++)
                    {
                        varNames.Add("∆u[" + K0 + displd[i].ToString() + "]");
                    }
                    // One sample at the scaled point gives every displacement component, copied in
                    // dof order to the slots that start at distIdx.
                    double[] distR = G2Extensions.GetVarVector(block, dispSet, pnts, prob1, varNames);

                    for (int i = 0; i < displdLength; i++)
                    {
                        varRes[distIdx + i] = distR[i];
                    }
                }
                #endregion stage displacements
                #region total displacements
                if (CatFlg[Localize.Resources.Anl.Out_TotalDisplacements + resSetName])
                {
                    // This follows the same steps as stage displacements, but without the K0
                    // option and with names built on "u[".
                    int distIdx = VarIdx["u[x]" + Localize.Resources.Anl.Out_TotalDisplacements + resSetName + resType]; 
                    Face prob1 = section.GetFaces().FirstOrDefault(f => f.Type == FaceType.Probe);
                    ResultSet dispSet = block.ResultSets[Localize.Resources.Anl.Out_Displacements];
                    EFEDof[] displd = FENode.Dof[femTyp][EFEDofType.Displacement].Keys.ToArray();
                    int displdLength = displd.Length;

                    varNames.Clear();
                    for (int i = 0; i < displdLength; i++)
                    {
                        varNames.Add("u[" + displd[i].ToString() + "]");
                    }
                    double[] distR = G2Extensions.GetVarVector(block, dispSet, pnts, prob1, varNames);

                    for (int i = 0; i < displdLength; i++)
                    {
                        varRes[distIdx + i] = distR[i];
                    }
                }
                #endregion total displacements
                #region total stresses in section 
                if (CatFlg[Localize.Resources.Anl.Out_TotalStresses + resSetName])
                {
                    // The block starts at the slot of the normal component "σ[n]".
                    int sigIdx = VarIdx["σ[n]" + Localize.Resources.Anl.Out_TotalStresses + resSetName + resType]; 
                    Face prob1 = section.GetFaces().FirstOrDefault(f => f.Type == FaceType.Probe);
                    ResultSet finalresSet = block.ResultSets[Localize.Resources.Anl.Out_FinalStresses];
                    int jmaxdof = FENode.Dof[femTyp][EFEDofType.Tension].Count;
                    EFEDof[] dof = FENode.Dof[femTyp][EFEDofType.Tension].Keys.ToArray();
                    double[] sigg = new double[nva];
                    varNames.Clear();
                    for (int i = 0; i < jmaxdof; i++)
                    {
                        varNames.Add("σ[" + dof[i].ToString().Replace("zz", dim == EDimensionality.AxiSymmetry ? "θθ" : "zz") + "]");
                    }
                    // Unlike the force integration, this uses the section's unrotated local
                    // system.
                    var M = Stress.FormTransformMatrix(section.FormLCS(nva, pntm), ECoordinateSystem.Global, nva
                        , EFEDofType.Tension, FENode.Dof[EFEType.Cst][EFEDofType.Tension]
                        , D[EFEType.Cst]);

                    // Stresses are sampled once, at the section point, from the final stresses
                    // set.
                    double[] sig = G2Extensions.GetVarVector(block, finalresSet, pnts, prob1, varNames);

                    // transformation from stress from LCS to GCS
                    sigg = Dense.MatMul(M, sig, ref sigg, 0, -1, false);

                    for (int i = 0; i < nva; i++)
                    {
                        // The components are shifted by one slot: for nva 2, sigg[0] goes to
                        // sigIdx+1 and sigg[1] to sigIdx, which is the same slot order the
                        // integrated forces use.
                        varRes[sigIdx + (i + 1) % nva] = sigg[i];
                    }
                }
                #endregion total stresses

                #region total effective stresses in section 
                if (CatFlg[Localize.Resources.Anl.Out_EffectiveStresses + resSetName])
                {
                    // The steps match the total stress block, but with primed "σ′[" names sampled
                    // from the same final stresses set.
                    int sigprimIdx = VarIdx["σ′[n]" + Localize.Resources.Anl.Out_EffectiveStresses + resSetName + resType]; 
                    Face prob1 = section.GetFaces().FirstOrDefault(f => f.Type == FaceType.Probe);
                    ResultSet finalresSet = block.ResultSets[Localize.Resources.Anl.Out_FinalStresses];
                    int jmaxdof = FENode.Dof[femTyp][EFEDofType.Tension].Count;
                    EFEDof[] dof = FENode.Dof[femTyp][EFEDofType.Tension].Keys.ToArray();
                    double[] sigg = new double[nva];
                    varNames.Clear();
                    for (int i = 0; i < jmaxdof; i++)
                    {
                        varNames.Add("σ′[" + dof[i].ToString().Replace("zz", dim == EDimensionality.AxiSymmetry ? "θθ" : "zz") + "]");
                    }
                    var M = Stress.FormTransformMatrix(section.FormLCS(nva, pntm), ECoordinateSystem.Global, nva
                        , EFEDofType.Tension, FENode.Dof[EFEType.Cst][EFEDofType.Tension]
                        , D[EFEType.Cst]);

                    double[] sig = G2Extensions.GetVarVector(block, finalresSet, pnts, prob1, varNames);

                    // transformation from stress from LCS to GCS
                    sigg = Dense.MatMul(M, sig, ref sigg, 0, -1, false);

                    for (int i = 0; i < nva; i++)
                    {
                        varRes[sigprimIdx + (i + 1) % nva] = sigg[i];
                    }
                }
                #endregion total effective stresses

                #region total pore pressures in section   
                if (CatFlg[Localize.Resources.Anl.Out_PorePressures + resSetName])
                {
                    int porIdx = VarIdx["p[s]" + Localize.Resources.Anl.Out_PorePressures + resSetName + resType]; 
                    Face prob1 = section.GetFaces().FirstOrDefault(f => f.Type == FaceType.Probe);
                    ResultSet porresSet = block.ResultSets[Localize.Resources.Anl.Out_PorePressures];
                    varNames.Clear();
                    // Only pore pressure variables present in this result set are requested, so
                    // varNames can hold zero, one or two names.
                    if (porresSet.Variables.Values.Any(v => v.Name == "p[s]")) varNames.Add("p[s]");
                    if (porresSet.Variables.Values.Any(v => v.Name == "p[e]")) varNames.Add("p[e]");

                    double[] por = G2Extensions.GetVarVector(block, porresSet, pnts, prob1, varNames);

                    // When p[s] is present it is always first in varNames, so its value is por[0];
                    // p[e] sits at index 0 or 1 depending on p[s], and a missing variable leaves
                    // its slot at zero.
                    if (varNames.Contains("p[s]")) varRes[porIdx] = por[0];
                    if (varNames.Contains("p[e]")) varRes[porIdx + 1] = por[varNames.IndexOf("p[e]")];                    
                }
                #endregion total pore pressures
            }
            #endregion results in sections

            return varRes;
        }

        #region PlotSetting
        /// <summary>
        /// initiate plot dictionary for all plots at certain point
        /// </summary>
        /// <param name="result">actual stage's calculation results</param>
        public void InitPlotDic(StageResults result)
        {
            // XYplots is created on demand; InitPlotGeneralDic does the same, so either method can
            // run first.
            if (XYplots == null)
            {
                XYplots = new Dictionary<string, Dictionary<string, List<double>>>();
            }
            // ResPnt has to be filled first, because the loop below creates plot entries for each
            // result point and each element type found for it.
            InitResPointDic();
            foreach (ResultPoint resPt in ResPnt.Keys)
            {
                foreach (EFEType key in ResPnt[resPt].Keys)
                {
                    InitPlotPointDic(resPt, key);
                }
            }
        }

        /// <summary>
        /// find relevant elements corresponding to resultpoint
        /// </summary>
        public void InitResPointDic()
        {
            // Only domains of the first Brp entry whose shape carries a ResultPoint feature are
            // visited.
            foreach (D2Domain dom in Analysis.Mesh.Brp[0].Dom.Where(d => d.Shp.ContainsFeature(typeof(ResultPoint))))
            {
                ResultPoint resPt = (ResultPoint)dom.Shp.Features[typeof(ResultPoint)];
                // The entry is replaced on every call, so each result point starts again from an
                // empty map of element types.
                ResPnt[resPt] = new Dictionary<EFEType, List<FElement>>();
                // The result point is located by the first node of the domain's first simplex,
                // whose ID indexes the background mesh's node-to-simplex lists.
                int ids = dom.Smp[0].Nod[0].ID;
                // Every dimension from 0 up to the mesh dimension is scanned, so elements that
                // touch the node through simplices of any dimension are found.
                for (int i = 0; i <= Analysis.Mesh.Dim; i++)
                {
                    foreach (int clnIdx in Analysis.Mesh.Bck.NodSmp[i][ids])
                    {
                        DSimplex clnSmp = Analysis.Mesh.Bck.Smp[i][clnIdx];
                        // Background simplices that have no finite elements are skipped.
                        if (Analysis.Fem.SmpDic.ContainsKey(clnSmp))
                        {
                            foreach (FElement fElement in Analysis.Fem.SmpDic[clnSmp])
                            {
                                EFEType femTyp = (fElement.Dom as D2Domain).FEType;
                                // check for right simplex
                                if (femTyp == fElement.Typ && femTyp.GetType().GetField(femTyp.ToString()).FirstAttribute<AssociatedResType>().ResType != EResType.SS)
                                {
                                    if (!ResPnt[resPt].ContainsKey(femTyp))
                                    {
                                        ResPnt[resPt][femTyp] = new List<FElement>();
                                    }
                                    ResPnt[resPt][femTyp].Add(fElement);
                                }
                            }
                        }
                    }
                }
            }
            // Trimming runs only after elements have been collected for all result points.
            FilterResPoints();
        }
        /// <summary>
        /// remove elements unless solid exits
        /// </summary>
        public void FilterResPoints()
        {
            // removing rigid elements unless solid exits
            foreach (ResultPoint resPt in ResPnt.Keys)
            {
                // The keys are copied to a list because the loop body replaces values in the same
                // inner dictionary.
                foreach (EFEType key in ResPnt[resPt].Keys.ToList())
                {
                    // Both Any checks always run because of the non-short-circuit &. The rule
                    // fires only when rigid and non-rigid materials are mixed, and it then keeps
                    // elements that are neither rigid nor interface; elements with a null Mat are
                    // also dropped.
                    if (ResPnt[resPt][key].Any(e => (e as G2FElement).Mat != null && (e as G2FElement).Mat.MaterialTypeName.Name == "Rigid") 
                        & ResPnt[resPt][key].Any(e => (e as G2FElement).Mat != null && (e as G2FElement).Mat.MaterialTypeName.Name != "Rigid"))
                    {
                        List<FElement> fes = new List<FElement>();
                        foreach (FElement fel in ResPnt[resPt][key].Where(e => (e as G2FElement).Mat != null && (e as G2FElement).Mat.MaterialTypeName.Name != "Rigid"
                            && (e as G2FElement).Mat.Category != EMaterialCategory.Interface)) fes.Add(fel);
                        ResPnt[resPt][key] = fes;
                    }
                    // removing interface elements unless solid exits
                    if (ResPnt[resPt][key].Any(e => (e as G2FElement).Mat != null && (e as G2FElement).Mat.Category == EMaterialCategory.Interface) 
                        & ResPnt[resPt][key].Any(e => (e as G2FElement).Mat != null && (e as G2FElement).Mat.Category != EMaterialCategory.Interface))
                    {
                        List<FElement> fes = new List<FElement>();
                        foreach (FElement fel in ResPnt[resPt][key].Where(e => (e as G2FElement).Mat != null && (e as G2FElement).Mat.Category != EMaterialCategory.Interface && (e as G2FElement).Mat.MaterialTypeName.Name != "Rigid")) fes.Add(fel);
                        ResPnt[resPt][key] = fes;
                    }
                }
            }
        }

        /// <summary>
        /// initiate plot dictionary for all plots
        /// </summary>
        public void InitPlotGeneralDic()
        {
            if (XYplots == null)
            {
                XYplots = new Dictionary<string, Dictionary<string, List<double>>>();
            }
            // All global series live under the "Global" key of XYplots.
            string node = "Global";
            // The early return means later calls keep the existing series and VarIdx entries.
            if (XYplots.ContainsKey(node))
            { 
                return; 
            }
            // Each key has the form "name;name" with the same text on both sides of the semicolon;
            // the two halves are split apart when indices are assigned.
            var dic = new Dictionary<string, List<double>>();

            #region special cases
            // Stochastic runs get series chosen by analysis type plus common extremes;
            // deterministic runs get a different set.
            if (Analysis.Stochastic)
            {
                switch (anlTyp)
                {
                    case EAnalysisType.K0Procedure:
                        // loadInd plotted
                        dic[Localize.Resources.Anl.Out_K0Energy + ";" + Localize.Resources.Anl.Out_K0Energy] = new List<double>();
                        break;
                    case EAnalysisType.Consolidation:
                        // loadInd plotted
                        dic[Localize.Resources.Anl.Out_LoadMultiplier + ";" + Localize.Resources.Anl.Out_LoadMultiplier] = new List<double>();
                        break;
                    case EAnalysisType.SRM:
                        // strengthFac plotted
                        dic[Localize.Resources.Anl.Out_ReductionFactor + ";" + Localize.Resources.Anl.Out_ReductionFactor] = new List<double>();
                        break;
                    case EAnalysisType.LimitEquilibrium:
                        // maxDis plotted
                        dic[Localize.Resources.Anl.Out_MaxDisplacement + ";" + Localize.Resources.Anl.Out_MaxDisplacement] = new List<double>();
                        break;
                    case EAnalysisType.LimitAnalysis:
                        // maxDis plotted
                        dic[Localize.Resources.Anl.Out_MaxDisplacement + ";" + Localize.Resources.Anl.Out_MaxDisplacement] = new List<double>();
                        break;
                    case EAnalysisType.Deformation:
                        // A missing StepScheme value in Info defaults to Regular.
                        var mep = Info.GetValue("StepScheme");
                        EStepScheme stepScheme = mep != null ? (EStepScheme)mep : EStepScheme.Regular;
                        switch (stepScheme)
                        {
                            case EStepScheme.Regular:
                                // loadInd plotted
                                dic[Localize.Resources.Anl.Out_LoadMultiplier + ";" + Localize.Resources.Anl.Out_LoadMultiplier] = new List<double>();
                                dic[Localize.Resources.Anl.Out_MaxDisplacement + ";" + Localize.Resources.Anl.Out_MaxDisplacement] = new List<double>();
                                break;
                            // For MEP a missing MEPtarget defaults to Load; Load and Both plot the
                            // load multiplier, and Approach plots the maximum displacement.
                            case EStepScheme.MEP:
                                mep = Info.GetValue("MEPtarget");
                                switch (mep != null ? (EMEPtarget)mep : EMEPtarget.Load)
                                {
                                    case EMEPtarget.Load:
                                    case EMEPtarget.Both:
                                        // loadInd plotted
                                        dic[Localize.Resources.Anl.Out_LoadMultiplier + ";" + Localize.Resources.Anl.Out_LoadMultiplier] = new List<double>();
                                        break;
                                    case EMEPtarget.Approach:
                                        // maxDis plotted
                                        dic[Localize.Resources.Anl.Out_MaxDisplacement + ";" + Localize.Resources.Anl.Out_MaxDisplacement] = new List<double>();
                                        break;
                                }
                                break;
                        }
                        break;
                    // Dynamics always plots maximum displacement, then adds time and/or
                    // consolidation according to the step scheme and ConsolidationTarget, which
                    // defaults to Approach when missing.
                    case EAnalysisType.Dynamics:
                        // maxDis plotted
                        dic[Localize.Resources.Anl.Out_MaxDisplacement + ";" + Localize.Resources.Anl.Out_MaxDisplacement] = new List<double>();
                        var msc = Info.GetValue("StepScheme");
                        EStepScheme stepMode = msc != null ? (EStepScheme)msc : EStepScheme.Regular;
                        switch (stepMode)
                        {
                            case EStepScheme.Regular:
                                // time plotted
                                dic[Localize.Resources.Anl.Out_Time + ";" + Localize.Resources.Anl.Out_Time] = new List<double>();
                                // consolidation plotted
                                dic["U (%);U (%)"] = new List<double>();
                                break;
                            case EStepScheme.MEP:
                                var miconst = Info.GetValue("ConsolidationTarget");
                                EConsolidationTarget constate = miconst != null && stepMode == EStepScheme.MEP ? (EConsolidationTarget)miconst : EConsolidationTarget.Approach;
                                switch (constate)
                                {
                                    case EConsolidationTarget.Load:
                                        // consolidation plotted
                                        dic["U (%);U (%)"] = new List<double>();
                                        break;
                                    case EConsolidationTarget.Approach:
                                        // time plotted
                                        dic[Localize.Resources.Anl.Out_Time + ";" + Localize.Resources.Anl.Out_Time] = new List<double>();
                                        break;
                                }
                                break;
                        }
                        break;
                    // ChiToC adds no type-specific series.
                    case EAnalysisType.ChiToC:
                        break;
                }

                #region add special cases
                // Every stochastic type except ChiToC and K0Procedure also gets mobilized mass,
                // and every stochastic type gets maximum moment and normal force; stochastic
                // Deformation with the Regular scheme thus ends with five series and ChiToC with
                // two.
                if (anlTyp != EAnalysisType.ChiToC && anlTyp != EAnalysisType.K0Procedure)
                {
                    dic[Localize.Resources.Anl.Out_MobilizedMass + ";" + Localize.Resources.Anl.Out_MobilizedMass] = new List<double>();
                }
                dic[Localize.Resources.Anl.Out_MaxMoment + ";" + Localize.Resources.Anl.Out_MaxMoment] = new List<double>();
                dic[Localize.Resources.Anl.Out_MaxNormalForce + ";" + Localize.Resources.Anl.Out_MaxNormalForce] = new List<double>();
                #endregion add special cases
            }
            else
            {
                // Types not listed here get an empty dictionary, which is still stored under
                // "Global" and so also stops later calls.
                switch (anlTyp)
                {
                    case EAnalysisType.LimitAnalysis:
                    case EAnalysisType.Deformation:
                        // loadInd plotted
                        dic[Localize.Resources.Anl.Out_LoadMultiplier + ";" + Localize.Resources.Anl.Out_LoadMultiplier] = new List<double>();
                        dic[Localize.Resources.Anl.Out_ExternalWork + ";" + Localize.Resources.Anl.Out_ExternalWork] = new List<double>();
                        // loadIndInc plotted
                        dic[Localize.Resources.Anl.Out_LoadIncrements + ";" + Localize.Resources.Anl.Out_LoadIncrements] = new List<double>();
                        break;
                    case EAnalysisType.Dynamics:
                        dic[Localize.Resources.Anl.Out_Time + ";" + Localize.Resources.Anl.Out_Time] = new List<double>();
                        // consolidation plotted
                        dic["U (%);U (%)"] = new List<double>();
                        dic["U[W] (%);U[W] (%)"] = new List<double>();
                        dic["U[P] (%);U[P] (%)"] = new List<double>();
                        dic[Localize.Resources.Anl.Out_ExternalWork + ";" + Localize.Resources.Anl.Out_ExternalWork] = new List<double>();
                        dic[Localize.Resources.Anl.Out_TimeIncrements + ";" + Localize.Resources.Anl.Out_TimeIncrements] = new List<double>();
                        break;
                }
            }
            #endregion special cases

            var corList = dic.Keys.ToList();

            // Each series gets its position in the dictionary's key enumeration as its index,
            // stored under first half + second half + "Global" + "XYplots"; e.g. "U (%);U (%)"
            // becomes the key "U (%)U (%)GlobalXYplots".
            for (int i = 0; i < corList.Count; i++)
            {
                string[] keys = corList[i].Split(';');
                string resSet = keys[0];
                string varNam = keys[1];
                VarIdx[resSet + varNam + node + "XYplots"] = i;
            }
            XYplots[node] = dic;
        }
        #endregion PlotSetting    
    }
}
