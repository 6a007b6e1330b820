/*
 * Turns a finished analysis into output. Finalise optionally writes per-node values to the open
 * stream, closes it and then always restores the split mesh joints. FormDistributions fills a
 * StageResults object level by level. For each result level it numbers plot points and nodes and
 * sums element values into averaged or per-point arrays. It then turns those sums into means,
 * derives dependent values, ranges and integrals, and links displacement vectors. After all levels
 * it computes critical values, chooses an initial deformation scale for each block and drops
 * result sets that stay near zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Analysis;
using Synevan.Data;
using Synevan.Mesh;
using Synevan.Shapes;
using Synevan.Numeric;
using Synevan.Localize;
using Telmeza.Fem;
using Telmeza.Extensions;

namespace Synevan.Analysis.G2
{
    public partial class G2Output
    {
        /// <summary>
        /// Node values are written only when printResult is set, and the stream is closed in that
        /// branch. UnsplitJoints sits outside the branch, so it runs whether or not anything was
        /// printed.
        /// </summary>
        public void Finalise()
        {
            if (printResult)
            {
                string header = "--------------------------------------------------------------------------------";
                stream.WriteLine(header);
                Dictionary<string, double[]> Var = this.Analysis.Var;
                // Nodes are grouped first by element type and then by DOF type, so the printout
                // has one section per pair.
                Dictionary<EFEType, Dictionary<EFEDofType, List<G2FENode>>> lst = this.Analysis.Fem.Nod;
                foreach (EFEType ety in lst.Keys)
                {
                    // The stored element type is mapped through FElement.TypAsm. The mapped type
                    // gives both the printed label and the DOF table used when the element has no
                    // material.
                    EFEType ety2 = FElement.TypAsm[ety];
                    stream.WriteLine(ety2.ToString() + " type of elements nodes:");
                    foreach (EFEDofType dty in lst[ety].Keys)
                    {
                        stream.WriteLine(dty.ToString() + " nodes:");
                        foreach (G2FENode nd in lst[ety][dty])
                        {
                            // cn is the number of consecutive entries read from the global vectors
                            // starting at nd.Str. A material-specific DOF table is used when the
                            // element has a material, otherwise the table for the mapped type.
                            // Example: cn = 3 and Str = 12 read indices 12, 13 and 14.
                            int cn = ((nd.Elt as G2FElement).Mat != null ? FENode.MatDof[(nd.Elt as G2FElement).Mat][dty] : FENode.Dof[ety2][dty]).Count;
                            string line = nd.ID.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ";
                            switch (dty)
                            {
                                // Coupled nodes print all stress components and then all strain
                                // components, each 24 wide with 16 decimals. These are followed by
                                // the "f(σ′)" and "λ" values, which are indexed by node ID rather
                                // than by Str.
                                case EFEDofType.Coupled:
                                    for (int i = 0; i < cn; i++)
                                    {
                                        line += String.Format("{0,24:0.0000000000000000E+00}", Var["σ′"][nd.Str + i]);
                                    }
                                    for (int i = 0; i < cn; i++)
                                    {
                                        line += String.Format("{0,24:0.0000000000000000E+00}",  Var["ε"][nd.Str + i]);
                                    }
                                    line += String.Format("{0,14:0.000000E+00}",  Var["f(σ′)"][nd.ID]);
                                    line += String.Format("{0,14:0.000000E+00}",  Var["λ"][nd.ID]);
                                    break;
                                 case EFEDofType.UXY:
                                    for(int i = 0; i < cn; i++){
                                        line += String.Format("{0,14:0.000000E+00}",  Var["u"][nd.Str + i]);
                                    }
                                    break;
                                 case EFEDofType.P:
                                    for(int i = 0; i < cn; i++){
                                        line += String.Format("{0,14:0.000000E+00}",  Var["pˢ"][nd.Str + i]);
                                    }
                                break;
                            }
                            stream.WriteLine(line);
                        }
                    }
                }
                // Once closed, the stream cannot be written to by a later call.
                stream.Close();
            }
            this.Analysis.Mesh.UnsplitJoints();
        }

        public void FormDistributions(StageResults result)
        {
            G2FEM fem = this.Analysis.Fem;
            // Node coordinates are multiplied by the inverse of the "Length" scale factor before
            // they become plot points.
            double scf = 1.0 / Telmeza.Extensions.Tables.SclFct["Length"];
            Telmeza.Mesh.D2.Back bck = (Telmeza.Mesh.D2.Back)fem.Mesh.Bck;
            int dim = fem.Mesh.Dim;
            // ssp maps each sub-simplex to its position within the current domain. It is cleared
            // for every domain and handed to FormDicreteBoundary.
            Dictionary<DSimplex, int> ssp = new Dictionary<DSimplex,int>();
            // Levels run from the mesh dimension down to 0, and each level number is cast directly
            // to an EResType.
            for (int lvl = dim; lvl >= 0; lvl--)
            {
                EResType rty = (EResType)lvl;
                if (result.ContainsKey(rty))
                {
                    // The first pass only counts. p counts every node occurrence, one plot point
                    // per sub-simplex corner. q counts distinct node IDs, and bnd maps each node
                    // ID to a compact index. Example: two triangles sharing an edge give p = 6 and
                    // q = 4.
                    int p = 0, q = 0;
                    Dictionary<int,int> bnd = new Dictionary<int,int>();
                    foreach (Telmeza.Mesh.D2.D2Domain dom in fem.Mesh.Brp[lvl].Dom.Where(dom => dom.Shp.Clone != null && result.Data.Contains(dom.Shp.Clone) && dom.TakeToResults(rty)))
                    {
                        SynevanShape shp = dom.Shp.Clone;
                        int k1 = 0;
                        // Only simplexes whose ID is below the level's TotSmp are taken, and the
                        // second pass repeats this same filter.
                        foreach (DSimplex smp in dom.Smp.Where(s => s.ID < fem.Mesh.Brp[lvl].TotSmp))
                        {
                            foreach (DSimplex ssmp in smp.GetSubSimplexes(fem.SmpSmp))
                            {
                                k1++;
                                for(int ns = 0; ns < ssmp.Nod.Length; ns++){
                                    int inn = ssmp.Nod[ns].ID;
                                    if(!bnd.ContainsKey(inn)){
                                        bnd[inn] = q++;;
                                    }
                                    p++;
                                }
                            }
                        }
                        // A shape gets a ShapeResults entry only if it has at least one
                        // sub-simplex. Its Simplexes table has one row per sub-simplex and Lvl + 1
                        // columns for point indices.
                        if (k1 > 0)
                        {
                            result[rty].ShapeResults[shp] = new ShapeResults();
                            result[rty].ShapeResults[shp].Simplexes = new int[k1, dom.Lvl + 1];
                            result[rty].ShapeResults[shp].DeformableFeatures = shp.GetDeformableFeatures(rty, anlTyp, null);
                        }
                    }
                    result[rty].Points = new System.Windows.Point[p];
                    result[rty].Indexes = new int[p];
                    // Grey-zone flags come in two sizes: avg is indexed by node (q) for averaged
                    // sets and nav by point (p) for the rest.
                    Boolean[] avg = new Boolean[q];
                    Boolean[] nav = new Boolean[p];
                    foreach (ResultSet set in result[rty].ResultSets.Values)
                    {
                        foreach (ResultVariable variable in set.Variables.Values.Where(v => v.Refs == null))
                        {
                            // NaN marks a slot with no contribution yet. Averaged sets get one
                            // slot per distinct node and other sets one per point. Variables that
                            // carry Refs hold no values of their own.
                            variable.Values = Vec.Init(new double[set.Averaged ? q : p], double.NaN);
                        }
                    }
                    int sp = lvl + 1;
                    // The counters restart at -1 because they are pre-incremented, which makes the
                    // second pass produce the same 0-based numbering as the first.
                    p = -1; q = -1;
                    // avc holds the number of contributions for each set, variable and value slot,
                    // and later divides the summed values into means.
                    Dictionary<ResultSet, Dictionary<int, Dictionary<int, double>>> avc = new Dictionary<ResultSet, Dictionary<int, Dictionary<int, double>>>();
                    foreach (ResultSet set in result[rty].ResultSets.Values)
                    {
                        avc[set] = new Dictionary<int, Dictionary<int, double>>();
                        foreach (int ind in set.Variables.Keys)
                        {
                            avc[set][ind] = new Dictionary<int,double>();
                        }
                    }
                    // Only domains whose shape received ShapeResults in the first pass are
                    // revisited.
                    foreach (Telmeza.Mesh.D2.D2Domain dom in fem.Mesh.Brp[lvl].Dom.Where(dom => dom.Shp.Clone != null && result[rty].ShapeResults.ContainsKey(dom.Shp.Clone)))
                    {
                        SynevanShape shp = dom.Shp.Clone;
                        int k1 = -1;
                        ssp.Clear();
                        foreach (DSimplex smp in dom.Smp.Where(s => s.ID < fem.Mesh.Brp[lvl].TotSmp))
                        {
                            foreach (DSimplex ssmp in smp.GetSubSimplexes(fem.SmpSmp))
                            {
                                k1++;
                                ssp[ssmp] = k1;
                                for (int s = 0; s < sp; s++)
                                {
                                    int inn = ssmp.Nod[s].ID;
                                    p++;
                                    // The Simplexes row stores the point index for each corner.
                                    // Indexes maps that point to its compact node index, and
                                    // Points holds its scaled coordinates.
                                    result[rty].ShapeResults[shp].Simplexes[k1, s] = p;
                                    result[rty].Indexes[p] = bnd[inn];
                                    result[rty].Points[p] = new System.Windows.Point(bck.NodCrd[inn][0] * scf, bck.NodCrd[inn][1] * scf);
                                    // Every sub-element meeting this corner node and accepted by
                                    // TakeToResults adds its value at the node's coordinates.
                                    foreach (G2FElement elm in G2Extensions.GetSubElements(smp, fem, ssmp, ssmp.Nod[s]).Where(e => (e as G2FElement).TakeToResults(rty)))
                                    {
                                        foreach (ResultSet result_set in result[rty].ResultSets.Values)
                                        {
                                            // Averaged sets sum all contributions at a shared node
                                            // into one slot, while other sets keep a separate slot
                                            // for each point.
                                            int indx = result_set.Averaged?bnd[inn]:p;
                                            double[] val = FormIndependentNodeResult(result, rty, result_set, elm, bck.NodCrd[inn]);
                                            // An element whose values are all NaN adds nothing and
                                            // leaves the counts unchanged.
                                            if (val.Any(v => !double.IsNaN(v)))
                                            {
                                                for (int i = 0; i < val.Length; i++)
                                                {
                                                    if (!double.IsNaN(val[i]) && result_set.Variables[i].Refs == null)
                                                    {
                                                        if (!avc[result_set][i].ContainsKey(indx))
                                                            avc[result_set][i][indx] = 1.0;
                                                        else
                                                            avc[result_set][i][indx]++;
                                                        // The first contribution replaces the NaN and later
                                                        // ones are added to it. Example: elements giving 2.0
                                                        // and 4.0 at one node leave a sum of 6.0 and a count
                                                        // of 2, which becomes 3.0 after the division below.
                                                        result_set.Variables[i].Values[indx] = double.IsNaN(result_set.Variables[i].Values[indx]) ? val[i] : result_set.Variables[i].Values[indx] + val[i];
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (result[rty].ShapeResults.ContainsKey(shp))
                        {
                            result[rty].ShapeResults[shp].BuildTree(shp, result[rty].Points);
                        }
                        // The boundary step gets this domain's sub-simplex positions in ssp, which
                        // are rebuilt for each domain.
                        AnalysisExtensions.FormDicreteBoundary(result[rty], rty, result.Data, fem.Mesh, ssp, anlTyp, dom, lvl);
                        foreach (ResultSet set in result[rty].ResultSets.Values)
                        {
                            // TreePoints keys are point indices. For averaged sets they are mapped
                            // through Indexes to node indices so they match that set's value
                            // slots.
                            List<int> inds = new List<int>();
                            foreach (int ndx in result[rty].ShapeResults[dom.Shp.Clone].TreePoints.Keys)
                                inds.Add(set.Averaged ? result[rty].Indexes[ndx] : ndx);
                            FormGreyZones(rty, set, dom.Shp, inds, set.Averaged ? avg: nav);
                        }
                    }
                    foreach (ResultSet set in result[rty].ResultSets.Values.Where(s => s.Variables.Count > 0))
                    {
                        int[] inds = set.Variables.Keys.ToArray();
                        if (set.Averaged)
                        {
                            // Each non-NaN sum is divided by its count to give the mean. Slots
                            // with no contribution stay NaN.
                            for (int i = 0; i < inds.Length; i++)
                            {
                                if (set.Variables[i].Refs == null)
                                {
                                    for (int j = 0; j < set.Variables[i].Values.Length; j++)
                                    {
                                        if (!double.IsNaN(set.Variables[i].Values[j]))
                                        {
                                            set.Variables[i].Values[j] /= avc[set][i][j];
                                        }
                                    }
                                }
                            }
                        }
                        // The number of slots is taken from variable 0. Each slot is passed with
                        // its grey-zone flag, chosen from the node-sized or point-sized array to
                        // match the set.
                        for (int i = 0; i < set.Variables[0].Values.Length; i++)
                        {
                            FormDependentNodeResult(rty, set, i, set.Averaged ? avg[i] : nav[i]);
                        }
                        // The range is formed only after averaging and the dependent values are
                        // complete.
                        AnalysisExtensions.FormRange(set, result[rty], fem.Mesh, lvl);
                    }
                    foreach (SynevanShape shp in result[rty].ShapeResults.Keys)
                    {
                        FormIntegrals(result, rty, shp);
                    }
                    // Deformation vectors are set up only for the analysis types listed here, and
                    // only when a displacements set exists.
                    switch (anlTyp)
                    {
                        case EAnalysisType.ConsolidationVelocity:
                        case EAnalysisType.ConsolidationAcceleration:
                        case EAnalysisType.Seepage:
                        case EAnalysisType.WaveEquationDynamics:
                        case EAnalysisType.KrylovSubspaceIteration:
                        case EAnalysisType.WaveEquationLatticeBoltzman:
                        case EAnalysisType.GenStressWaveEquation:
                            if (result[rty].ResultSets.ContainsKey(Resources.Anl.Out_Displacements))
                            {
                                // The "K0" prefix is used when a stage-displacement label of that
                                // form is registered. Otherwise the label is built from plain
                                // "∆u[x]" plus the same resource texts and the result type name.
                                string pfx = VarIdx.ContainsKey("∆u[K0x]"+ Resources.Anl.Out_StageDisplacements + Resources.Anl.Out_Displacements + rty.ToString())?"K0":"";
                                string lbl = "∆u[" + pfx + "x]" + Resources.Anl.Out_StageDisplacements + Resources.Anl.Out_Displacements + rty.ToString();
                                if (VarIdx.ContainsKey(lbl))
                                {
                                    result[rty].StageDeformationVectors = new ResultVariable(@"StageDeformations", EResVarType.Vector);
                                    int ind = VarIdx[lbl];
                                    // A vector takes the x-component variable found through VarIdx
                                    // and the variable at the next index as its two components.
                                    result[rty].StageDeformationVectors.Refs = new List<ResultVariable>() { result[rty].ResultSets[Resources.Anl.Out_Displacements].Variables[ind], result[rty].ResultSets[Resources.Anl.Out_Displacements].Variables[ind+1] };
                                }
                                lbl = "u[x]"+ Resources.Anl.Out_TotalDisplacements + Resources.Anl.Out_Displacements + rty.ToString();
                                if (VarIdx.ContainsKey("u[x]"+ Resources.Anl.Out_TotalDisplacements + Resources.Anl.Out_Displacements + rty.ToString()))
                                {
                                    result[rty].TotalDeformationVectors = new ResultVariable(@"TotalDeformations", EResVarType.Vector);
                                    int ind = VarIdx[lbl];
                                    result[rty].TotalDeformationVectors.Refs = new List<ResultVariable>() { result[rty].ResultSets[Resources.Anl.Out_Displacements].Variables[ind], result[rty].ResultSets[Resources.Anl.Out_Displacements].Variables[ind+1] };
                                }else{
                                    // Without a total-displacement label, the total vectors reuse
                                    // the stage vectors, which are still null if no stage label
                                    // was found either.
                                    result[rty].TotalDeformationVectors = result[rty].StageDeformationVectors;
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            // Critical values are computed after all levels are filled, because the scale below
            // reads the maximum displacement from CrtVal.
            FormCriticalResults(result);
            foreach (EResType rty in result.Keys)
            {
                double scale = 1.0;
                if (CrtVal.ContainsKey(Resources.Anl.Out_MaxDisplacement) && (CrtVal[Resources.Anl.Out_MaxDisplacement].Value > 1E-8))
                {
                    // The maximum displacement is drawn as one tenth of the larger bounds
                    // dimension. Example: bounds 50 by 20 with a maximum of 0.01 give 50 / 0.01 /
                    // 10 = 500.
                    scale = Math.Max(result.Data.Bounds.Width, result.Data.Bounds.Height) / CrtVal[Resources.Anl.Out_MaxDisplacement].Value / 10.0;
                }else if (VarIdx.ContainsKey("|∆u[K0]|"+ Resources.Anl.Out_StageDisplacements + Resources.Anl.Out_Displacements + rty.ToString()))
                {
                    scale = Math.Max(result.Data.Bounds.Width, result.Data.Bounds.Height) / 10.0;
                }
                // The scale is rounded to one significant digit. Example: 437 gives exp = 2, and
                // 4.37 rounds to 4, giving 400. A scale left at 1.0 stays 1.0.
                double exp = Math.Floor(Math.Log10(Math.Abs(scale)));
                result[rty].InitialScale = Math.Round(scale / Math.Pow(10.0, exp)) * Math.Pow(10.0, exp);
            }           
            // The values and keys are copied with ToList so that sets can be removed from the
            // dictionary inside the loop without breaking the enumeration.
            foreach(ResultBlock block in result.Values.ToList()){
                foreach (string key in block.ResultSets.Keys.ToList()){
                    ResultSet resSet = block.ResultSets[key];
                    double max = 0.0;
                    // Flag variables and variables without a value array are left out of the
                    // largest-magnitude check.
                    foreach (ResultVariable rVar in resSet.Variables.Values.Where(v => v.Type != EResVarType.Flag && v.Values != null)){
                       max = Math.Max(max, Vec.MaxValAbs(rVar.Values));
                    }
                    // A set is removed only if its largest magnitude is below 1E-12 and it is not
                    // the material-parameters set. Both deformation vectors must also have Refs,
                    // and none of those refs may point at a variable of this set.
                    if(resSet.Name != Resources.Anl.Out_MaterialParameters && max < 1E-12 && block.TotalDeformationVectors != null && block.TotalDeformationVectors.Refs != null && !block.TotalDeformationVectors.Refs.Any(r => resSet.Variables.Any(v => r == v.Value)) && block.StageDeformationVectors != null && block.StageDeformationVectors.Refs != null && !block.StageDeformationVectors.Refs.Any(r => resSet.Variables.Any(v => r == v.Value)))
                        block.ResultSets.Remove(key);
                }
            }
        }
    }
}
