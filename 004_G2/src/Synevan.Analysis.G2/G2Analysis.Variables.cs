/*
 * Maps named result variables onto per-node degree-of-freedom slots in flat value arrays.
 * GetVarPos builds the name-to-offset table that GetVarValue and CopyVar both use, placing each
 * value at a node's start index plus its offset. Each varSet row holds, in order, the result set
 * key, category, variable name, target array key and dof name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Data;
using Synevan.Shapes;
using Telmeza.Fem;

namespace Synevan.Analysis.G2 {
    /// <summary>
    /// Class for the finite element formulation of Synevan G2 analysis.
    /// </summary>
    public partial class G2Analysis {
        
        private static void GetVarValue(ResultBlock block, int strVar, int strNod, double[] smpShp, int[] nodes, List<string[]> varSet, Dictionary<string, double[]> Var, Dictionary<string, int> varPos) {
            // Shape weights are used only when none is negative (within 1e-8); otherwise values
            // are plainly averaged over the nodes.
            bool nodVar = smpShp.Min() > -1e-08;
            for (int j = 0; (j < varSet.Count); j++) {
                double[] e = Var[varSet[j][3]];
                foreach (KeyValuePair<string, ResultSet> rPair in block.ResultSets.Where((Func<KeyValuePair<string, ResultSet>, bool>)(r => (r.Key == varSet[j][0])))) {
                    ResultSet rSet = rPair.Value;
                    ResultVariable var = rSet.Variables.Values.FirstOrDefault((Func<ResultVariable, bool>)(v => ((v.Category == varSet[j][1]) && (v.Name == varSet[j][2]))));
                    if (((var != null) && varPos.ContainsKey(varSet[j][4]))) {
                        int pos = (varPos.ContainsKey(varSet[j][4]) ? (strVar + varPos[varSet[j][4]]) : strNod);
                        for (int k = 0; (k < nodes.Length); k++) {
                            // Averaged result sets are read through block.Indexes; the others are
                            // read directly by node id.
                            int nodId = (rSet.Averaged ? block.Indexes[nodes[k]] : nodes[k]);
                            double val = var.Values[nodId];
                            if (!Double.IsNaN(val)) {
                                // Adds onto the existing entry, so repeated calls accumulate. For
                                // example, weights {0.2,0.3,0.5} on values {10,20,30} add 23. With
                                // a negative weight, the same values add 20 (60/3). NaN values add
                                // nothing.
                                e[pos] = (e[pos] + (nodVar ? (val * smpShp[k]) : (val / nodes.Length)));
                            }
                        }
                    }
                }
            }
        }
        
        private Dictionary<string, int> GetVarPos(EFEType femTyp, EFEDofType dofTyp, Material mat) {
            Dictionary<string, int> varPos = new Dictionary<string, int>();
            // A material-specific dof layout takes precedence over the element type's default
            // layout.
            Dictionary<EFEDof, int> dofPos = (FENode.MatDof[mat].ContainsKey(dofTyp) ? FENode.MatDof[mat][dofTyp] : FENode.Dof[femTyp][dofTyp]);
            foreach (EFEDof dof in dofPos.Keys) {
                varPos[dof.ToString()] = dofPos[dof];
            }
            return varPos;
        }
        
        private void CopyVar(G2FENode nodTo, G2FENode nodFrom, List<string[]> varSet, Dictionary<string, double[]> Var, Dictionary<string, int> varPos) {
            for (int j = 0; (j < varSet.Count); j++) {
                double[] e = Var[varSet[j][3]];
                // Variables whose dof has no slot in this layout are left unchanged.
                if (varPos.ContainsKey(varSet[j][4])) {
                    int pos = varPos[varSet[j][4]];
                    e[(nodTo.Str + pos)] = e[(nodFrom.Str + pos)];
                }
            }
        }
    }
}
