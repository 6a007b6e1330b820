using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

using Synevan.Data;
using Synevan.Numeric;

namespace Telmeza.Fem
{
    /// <summary>
    /// Node structure containing degrees of freedom as well as other general information 
    /// </summary>
    public class FENode
    {
        /// <summary>
        /// last assigned node ID for each node type
        /// </summary>
        public static Dictionary<EFEDofType, int> IDs = new Dictionary<EFEDofType, int>();
        /// <summary>
        /// list of all predefined node dof types accepted in this library
        /// </summary>
        public static SortedDictionary<EFEType, Dictionary<EFEDofType, Dictionary<EFEDof, int>>> Dof;
        /// <summary>
        /// List of all predefined node family types accepted in this library
        /// </summary>
        public static Dictionary<EFEType, Dictionary<EFEDofType, EElementFamily>> Family;
        /// <summary>
        /// Dictionary that translates material properties into node DoFs. Material points are not Lagrange finite elements, but are treated the same as FE points. Hence work with other methods.
        /// </summary>
        public static Dictionary<Material, Dictionary<EFEDofType, Dictionary<EFEDof, int>>> MatDof;
        /// <summary>
        /// str input for output srtrings
        /// </summary>
        public static Dictionary<EFEDof, string> MatVar;
        /// <summary>
        /// mass matrix fraction product for this node (used in Newmark implicit methods)
        /// </summary>
        public static double[] MM;
        /// <summary>
        /// gravity fraction of this DoF (used in Newmark implicit methods)
        /// </summary>
        public static double[] GE;
        /// <summary>
        /// 1-base Global ID of this node
        /// </summary>
        public int ID;
        /// <summary>
        /// 0-based local number within simplex
        /// </summary>
        public int Lcl;
        /// <summary>
        /// 0-based global index in the structure array
        /// </summary>
        public int Str;
        /// <summary>
        /// pointer to owning element
        /// </summary>
        public FElement Elt;
        /// <summary>
        /// finite element node type
        /// </summary>
        public EFEDofType Typ;
        /// <summary>
        /// Global coordinates of this node, computed from the owning element
        /// </summary>
        public double[] Crd {
            get {
                // The level is capped by the vertex count minus one: Lvl 3 on a 3-vertex element
                // uses level 2.
                int lvl = Math.Min(Elt.Lvl, Elt.Crd.GetLength(0) - 1);
                EElementFamily family = Family[Elt.Typ][Typ];
                // Coordinates are computed again on every read from the owning element, so Elt and
                // a Family entry for (Elt.Typ, Typ) must exist. Gauss nodes take integration point
                // Lcl and Lagrange nodes take interpolation point Lcl.
                if (family == EElementFamily.Gauss) {
                    int deg = Gauss.AreDeg[lvl][Elt.Nod[Typ].Length];
                    return Lagrange.GetGlobalCrd(Elt.Crd, Lagrange.TriAre(lvl, (int)Lagrange.AreDeg[lvl][Elt.Crd.Length], Gauss.Are[lvl][Gauss.IntegrationOrderFromPolynomial(lvl, deg)][Lcl], null, null));
                } else if (family == EElementFamily.Lagrange) {
                    double deg = Lagrange.AreDeg[lvl][Elt.Nod[Typ].Length];
                    return Lagrange.GetGlobalCrd(Elt.Crd, Lagrange.TriAre(lvl, (int)Lagrange.AreDeg[lvl][Elt.Crd.Length], Lagrange.Are[lvl][deg][Lcl], null, null));
                }
                // Families other than Gauss and Lagrange have no position.
                return null;
            }
        }
        /// <summary>
        /// constructor with ID
        /// </summary>
        /// <param name="nodTyp"> finite element node type</param>
        /// <param name="ID"> 1 based global ID for this node</param>
        public FENode(EFEDofType nodTyp, int ID = -1) {
            Typ = nodTyp;
            // int.MinValue leaves ID at 0 and leaves the counter unchanged, so the ID can be given
            // later through SetID.
            if (ID == int.MinValue) return;
            if (ID != -1) {
                this.ID = ID;
                IDs[nodTyp] = IDs.ContainsKey(nodTyp) ? Math.Max(IDs[nodTyp], ID) : ID;
            } else {
                // The first auto ID of a node type is 0. An explicit ID raises the counter the
                // same way elements do.
                this.ID = (IDs.ContainsKey(nodTyp) ? ++IDs[nodTyp] : IDs[nodTyp] = 0);
            }
        }
        /// <summary>
        /// Does all types
        /// </summary>
        public static void ResetID() {
            IDs.Clear();
        }
        /// <summary>
        /// reset specific type
        /// </summary>
        /// <param name="nodTyp"></param>
        public static void ResetID(EFEDofType nodTyp) {
            // Setting -1 makes the next auto ID 0, the same as a type that has not been used yet.
            if (IDs.ContainsKey(nodTyp)){ IDs[nodTyp] = -1; }
        }

        /// <summary>
        /// Sets a unique ID for this node
        /// </summary>
        public void SetID() {
            ID = (IDs.ContainsKey(Typ) ? ++IDs[Typ] : IDs[Typ] = 0);
        }
        /// <summary>
        /// Outputs the node to an output stream
        /// </summary>
        /// <param name="stream"> output stream </param>
        /// <param name="finish"> true if this if the last in a multi node column, false otherwise </param>
        /// <returns> input string plus current action</returns>
        public string Write(StreamWriter stream, Boolean finish = true) {
            string line = string.Format("Nod:{0,6:G}, Elt:{1,6:G}, Str:{2,6:G}, ", ID, Elt != null ? Elt.ID : -1, Str);
            double[] crd = Elt != null ? Crd : null;
            for (int i = 0; crd != null && i < crd.Length; i++) {
                line += string.Format("   Crd{0,1:G}: {1,24:0.0000000000000000E+00}", i, crd[i]);
            }
            if (finish) stream.WriteLine(line);
            return line;
        }
        /// <summary>
        /// Finds twin node. Must be the same type as this
        /// </summary>
        /// <param name="dofTyp"> DoF type to copmare to</param>
        /// <param name="eltLst"> List of elements to search</param>
        /// <returns> twin node if found. null othervise</returns>
        public FENode GetTwin(EFEDofType dofTyp, List<FElement> eltLst) {
            foreach (var elt in eltLst.Where(e => e.Nod.ContainsKey(dofTyp))) {
                for (int i = 0; i < elt.Nod[dofTyp].Length; i++) {
                    var nod = elt.Nod[dofTyp][i];
                    // Both coordinates are computed for every comparison, and the reference check
                    // keeps this node from matching itself.
                    if (this != nod && Vec.Equal(this.Crd, nod.Crd)) {
                        return nod;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Gets node global coordinate. Do not confuse with element coordinates for vertices that build the simplex
        /// </summary>
        /// <param name="n"> dimension</param>
        /// <param name="order"> desired order of simplex element</param>
        /// <returns> global coordinates for that node</returns>
        public double [] GetCrd (int n, int order, double [] are = null, double [][] smpCrd = null) {
            if (Elt.Crd == null) return null;
            double[] crd = new double[n];
            if (are == null) {
                // The default area coordinates use the caller's n and order, not the element's
                // Lvl, so the result can differ from Crd.
                are = Lagrange.GetAreaCrdSingle (n, order, Lcl);
            }
            if (smpCrd == null) { smpCrd = this.Elt.Crd; }
            return crd = Dense.MatMul(smpCrd, are, ref crd);
        }
        /// <summary>
        /// fills variables for output. Only moves the variables avaialble in Var variable. ddj, both keys in Var and Str should be the same
        /// </summary>
        /// <param name="Var"> storage of the output variables</param>
        /// <param name="varLst"> variable using a key which is the name and a value that correspond to the what is given </param>
        /// <param name="nmeLst"> list of output variable names and what to use either structure index (set to 0), or global count (set to 1)</param>
        public void FillVars(Dictionary<string, double[]> Var, Dictionary<string, double[]> varLst, Dictionary<string, int> nmeLst) {
            foreach (string name in nmeLst.Keys) {
                if (Var.ContainsKey(name)) {
                    var locVar = Var[name];
                    // Every name found in Var must also be a key in varLst.
                    var remVar = varLst[name];
                    int len = remVar.Length;
                    // Str or ID is used as given and is not multiplied by len, so it must already
                    // be the start of this node's block. With Str 4 and 3 values, entries 4 to 6
                    // are written. Any value other than 0 selects ID.
                    var offSet = nmeLst[name] == 0 ? Str : ID;
                    for (int i = 0; i < len; i++) {
                        locVar[offSet + i] = remVar[i];
                    }
                }
            }
        }
        /// <summary>
        /// MM is 1 for every DoF and 0 at the XR, YR and ZR entries. GE is 1 for every DoF and 0.5
        /// at those entries. The dofSts values are used as indexes, so they must lie in 0 to
        /// Count-1.
        /// </summary>
        public static void InitMM(int dim, Dictionary<EFEDof, int> dofSts) {
            MM = Vec.Init(new double[dofSts.Count], 1);
            if (dofSts.ContainsKey(EFEDof.YR)) { MM[dofSts[EFEDof.YR]] = 0; };
            if (dofSts.ContainsKey(EFEDof.ZR)) { MM[dofSts[EFEDof.ZR]] = 0; };
            if (dofSts.ContainsKey(EFEDof.XR)) { MM[dofSts[EFEDof.XR]] = 0; };

            GE = Vec.Init(new double[dofSts.Count], 1);
            if (dofSts.ContainsKey(EFEDof.YR)) { GE[dofSts[EFEDof.YR]] = 0.5; };
            if (dofSts.ContainsKey(EFEDof.ZR)) { GE[dofSts[EFEDof.ZR]] = 0.5; };
            if (dofSts.ContainsKey(EFEDof.XR)) { GE[dofSts[EFEDof.XR]] = 0.5; };

        }
        /// <summary>
        /// Releases all static memory in this class.
        /// </summary>
        public static void Dispose () {
            // After clearing, node numbering starts again at 0 for every type.
            if (IDs != null)  IDs.Clear ();
            if (Dof != null) Dof.Clear();
            if (Family != null)  Family.Clear ();
            if (MatDof != null)  MatDof.Clear ();
            if (MatVar != null)  MatVar.Clear ();
            MM = null;
            GE = null;
        }
    }
}
