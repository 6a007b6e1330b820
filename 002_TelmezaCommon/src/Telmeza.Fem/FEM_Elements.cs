using System;
using System.IO;
using System.Collections.Generic;

using Synevan.Data;
using Synevan.Numeric;
using Synevan.Mesh;
using System.Linq;
using System.Reflection;

namespace Telmeza.Fem
{
    /// <summary>
    /// FE Joints
    /// </summary>
    public class FEJoint : FElement
    {
        public FElement Ref;

        public FEJoint(int lvl, EFEType femTyp, FElement Ref, double[][] smpCrd = null, int nmb = -1)
            : base(lvl, femTyp, smpCrd, nmb)
        {
            this.Ref = Ref;
        }
    }


    /// <summary>
    /// Finite element base class
    /// </summary>
    public abstract class FElement {
        /// <summary>
        /// last assigned element ID for each element type
        /// </summary>
        public static Dictionary<EFEType, int> IDs = new Dictionary<EFEType, int>();
        /// <summary>
        /// Global ID for this element. starts and 0
        /// </summary>
        public int ID;
        /// <summary>
        /// Approximation level. The higher the better
        /// </summary>
        public int Lvl;
        /// <summary>
        /// Geometric coordinates for each vertex are stored as a jagged array input line
        /// </summary>
        public double[][] Crd;
        /// <summary>
        /// Oriented simplex for this element. Ut shouldd be orineted with the normals pointing away from the element. 
        /// </summary>
        public DSimplex Smp;
        /// <summary>
        /// Predefined element types
        /// </summary>
        public EFEType Typ;
        /// <summary>
        /// Dictionary of finite element type, for each DoF types, lists the accepted DoF for this element
        /// </summary>
        public static Dictionary<EFEType, List<EFEDofType>> DofTyp = new Dictionary<EFEType, List<EFEDofType>>();
        /// <summary>
        /// Dictionary of assembly options for this element
        /// </summary>
        public static Dictionary<EFEType, EFEType> TypAsm = new Dictionary<EFEType, EFEType>();
        /// <summary>
        /// Dictionary of mapping types for this element
        /// </summary>
        public static Dictionary<EFEType, EFEType> TypMap = new Dictionary<EFEType, EFEType>();
        /// <summary>
        /// domain for this element
        /// </summary>
        public DDomain Dom;

        /// <summary>
        /// list of area coordinates for each element. These are frame domain, order, indexes 
        /// </summary>
        public static Dictionary<EFEType, Dictionary<EFEDofType, List<double[]>>> Are = new Dictionary<EFEType, Dictionary<EFEDofType, List<double[]>>>();
        /// <summary>
        /// dictionary FE type of DoF type and list of nodes
        /// </summary>
        public Dictionary<EFEDofType, FENode[]> Nod;
        /// <summary>
        /// constructor with node array of coordinates, with preferred ID property
        /// </summary>
        /// <param name="lvl"> Approximation level </param>
        /// <param name="femTyp">Finite element type </param>
        /// <param name="smpCrd"> simplex coordinates </param>
        /// <param name="ID"> 1-based global ID</param>
        public FElement (int lvl, EFEType femTyp, double[][] smpCrd = null, int ID = -1) {
            Lvl = lvl;
            Crd = smpCrd;
            Nod = new Dictionary<EFEDofType, FENode[]>();
            if (ID != -1) {
                this.ID = ID;
                // An explicit ID lifts this type's counter to at least that ID and never lowers
                // it, so later auto IDs follow the highest one given: explicit 5 and then an auto
                // ID gives 6.
                IDs [femTyp] = IDs.ContainsKey (femTyp) ? Math.Max (IDs [femTyp], ID) : ID;
            }
            else {
                // Auto IDs for element types start at 1 on the first use of a type, while FENode
                // auto IDs start at 0.
                this.ID = (IDs.ContainsKey (femTyp) ? ++IDs [femTyp] : IDs [femTyp] = 1);
            }
            Typ = femTyp;
        }
        /// <summary>
        /// constructor for elements that are not part of a global mesh 
        /// </summary>
        /// <param name="lvl"> level</param>
        /// <param name="smpCrd"> simplex coordinates </param>
        public FElement (int lvl,  double[][] smpCrd = null) {
            Lvl = lvl;
            Crd = smpCrd;
            Nod = new Dictionary<EFEDofType, FENode[]> ();
        }

        /// <summary>
        /// A copy constructor that copies all properties and fields of an element to another.
        /// </summary>
        /// <param name="elt">This is the original element to copy. It can be of a derived type of FElement. In this case
        /// the copy will be only for the properties of the base class, FElement.</param>
        public FElement(FElement elt) {
            // Only fields declared on FElement are listed, public and private instance ones, so
            // fields of derived types are not copied. Reference fields end up shared, so the copy
            // and the source use the same Nod dictionary and Crd arrays. The ID is copied as is
            // and the IDs counter is not touched.
            FieldInfo[] myObjectFields = typeof(FElement).GetFields(
    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

            foreach (FieldInfo fi in myObjectFields) {
                fi.SetValue(this, fi.GetValue(elt));
            }
        }
        /// <summary>
        /// Resets the element ID
        /// </summary>
        public static void ResetID() {
            IDs.Clear();
        }
        /// <summary>
        /// output for the element in sequence
        /// </summary>
        /// <param name="stream"> output file</param>
        /// <param name="finish"> whether to write the line to the output file </param>
        /// <returns> the remainder string </returns>
        public string Write(StreamWriter stream, bool finish = true)
        {
            
            string line = string.Format("Elt:{0,6:G}, Type:{1,18:G}", ID, GetType().Name);
            if (Nod != null)
            {
                // The Any entry holds the geometry nodes and is printed last under its own label.
                // When that entry is missing, the simplex nodes are printed in its place.
                foreach (var nodDof in Nod.Where(n=> n.Key != EFEDofType.Any))
                {
                    line += string.Format(",  "+nodDof.Key.ToString()+" nodes:");
                    foreach (var node in nodDof.Value)
                    {
                        line += string.Format("{0,6:G}", node != null ? node.ID : -1);
                    }
                }
                line += $",  Geometry nodes:";
                if (Nod.ContainsKey(EFEDofType.Any))
                {
                    foreach (var node in Nod[EFEDofType.Any])
                    {
                        line += string.Format("{0,6:G}", node != null ? node.ID : -1);
                    }
                } else
                {
                    foreach (var node in Smp.Nod) {
                        line += string.Format("{0,6:G}", node != null ? node.ID : -1);
                    }
                }
            }
            // With finish false, nothing is written and the caller gets the line to extend.
            if (finish) stream.WriteLine(line);
            return line;
        }
        /// <summary>
        /// Exports das list of element nodes from jagged to matrix.
        /// </summary>
        /// <param name="parTyp"> parameter type to export</param>
        /// <param name="parSet"> pre allocated parameter matrix </param>
        /// <returns></returns>
        public double[,] ToMatrix(EFEDofType parTyp, double [,] parSet = null) {
            if (parSet == null) {
                // Rows are nodes and columns are the first node's coordinate length. Each Crd read
                // is computed again, and a preallocated matrix must be at least this size.
                parSet = new double[Nod[parTyp].Count(), Nod[parTyp][0].Crd.Length];
            }
            for (int i = 0; i < Nod[parTyp].Count(); i++) {
                Vec.CopyTo(Nod[parTyp][i].Crd, parSet, i);
            }
            return parSet;
        }
        /// <summary>
        ///  Exports das list of element nodes from jagged to jagged
        /// </summary>
        /// <param name="parTyp"> parameter type to export </param>
        /// <param name="parSet"> pre allocated parameter jagged </param>
        /// <returns></returns>
        public double[][] ToJagged(EFEDofType parTyp, double[][] parSet = null) {
            if (parSet == null) {
                parSet = Jag.NewDoubleJagged(Nod[parTyp].Count(), Nod[parTyp][0].Crd.Length);
            }
            for (int i = 0; i < Nod[parTyp].Count(); i++) {
                Vec.CopyTo(Nod[parTyp][i].Crd, ref parSet[i]);
            }
            return parSet;
        }

        /// <summary>
        /// Finds neighbor nodes
        /// </summary>
        /// <param name="n"> Dimension</param>
        /// <param name="are"> list of area coordinates </param>
        /// <param name="dom"> Current element domain</param>
        /// <param name="nodTyp"> DoF Type of neighbor</param>
        /// <param name="nbrElt"> List of neighbors</param>
        /// <param name="nod"> Node to find</param>
        /// <param name="nbrDom">matching domains</param>
        /// <param name="nbrCrs">different domains</param>
        /// <param name="vtxDsp"> applied displacements of the vertices</param>
        public void FindNeighborNodes(int n, List<double[]> are, DDomain dom, EFEDofType nodTyp, List<FElement> nbrElt, FENode[] nod, bool nbrDom, bool nbrCrs, double[][] vtxCrd, double[,] vtxDsp = null, List<double[,]> eltDsp = null) {
            List<int> ind = new List<int>();
            double[] fCrd = new double[n], eCrd = new double[n], wkrCrd = new double[n];
            for(int e=0; e<nbrElt.Count; e++) {
                var fem = nbrElt[e];
                    if (fem != null && fem.Nod.ContainsKey(nodTyp) && fem.Nod[nodTyp] != null) {

                    // Neighbours in the same domain are used only when nbrDom is set, and
                    // neighbours in another domain only when nbrCrs is set.
                    if  ((dom == fem.Dom && nbrDom) || (dom != fem.Dom && nbrCrs)) {

                        ind.Clear();
                        // The neighbour's level comes from its vertex count: 3 vertex rows give
                        // level 2. The degree is then looked up from that level and its node
                        // count, and ar2[i] must follow the same order as the neighbour's nodes.
                        var lvl = fem.Crd.GetLength(0) - 1;
                        // area coordinates for this loop
                        var deg = Lagrange.AreDeg[lvl][fem.Nod[nodTyp].Length];
                        var ar2 = Lagrange.Are[lvl][deg];

                        // Only empty slots of nod are filled, so a node matched through an earlier
                        // neighbour is kept and later neighbours cannot replace it.
                        for (int j = 0; j < nod.Length; j++) {
                            if (nod[j] == null) {
                                fCrd = Dense.MatMul(vtxCrd, are[j], ref fCrd, 0, -1, true);
                                //add dsplacement
                                if (vtxDsp != null && nodTyp != EFEDofType.Any) {
                                    fCrd = Vec.Plus(Dense.MatMul(vtxDsp, are[j], ref wkrCrd, 0, -1, true), fCrd, fCrd);
                                }
                                for (int i = 0; i < fem.Nod[nodTyp].Length; i++) {
                                    var nod2 = fem.Nod[nodTyp][i];
                                    if (nod2 != null) {
                                        eCrd = nod2.Crd;
                                        // add displacement
                                        if (eltDsp != null && nodTyp != EFEDofType.Any) {
                                            eCrd = Vec.Plus(Dense.MatMul(eltDsp[e], ar2[i], ref wkrCrd, 0, -1, true), eCrd, eCrd);
                                        }
                                        // Matching needs the two coordinates to be equal, and the
                                        // first neighbour node that matches fills the slot.
                                        if (Vec.Equal(fCrd, eCrd)) {
                                            nod[j] = nod2;
                                            break;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Gets the first twin node in the simplex. Twin meanig repeated point
        /// </summary>
        /// <returns> Global coordinate of node a the specified dimension</returns>
        public double[] GetTwinPoint () {
            int n = Crd[0].Length;
            double[] crdOne = new double[n];
            double[] crdTwo = new double[n];
            for (int i = 0; i < Crd.GetLength (0) - 1; i++) {
                crdOne = Jag.CopyTo (Crd,ref crdOne, i);
                for (int j = i + 1; j < Crd.GetLength(0); j++) {
                    crdTwo = Jag.CopyTo(Crd, ref crdTwo, j);
                    if (Vec.Equal (crdOne, crdTwo)) {
                        return  crdOne;
                    }
                }
            }
            // Reached when no two vertices coincide. It returns the last row loaded into crdOne,
            // which is the second-to-last vertex, or zeros if there is only one vertex.
            return crdOne;
        }
        /// <summary>
        /// Gets the 2 twin node indexes in the simplex. Only the first twin is returned
        /// </summary>
        /// <returns>list of node indexes of the first pair of twin nodes</returns>
        public int[] GetTwinNodes () {
            int n = Crd[0].Length;
            double[] crdOne = new double[n], crdTwo = new double[n];
            for (int i = 0; i < Crd.GetLength(0); i++) {
                // The modulo n+1 has no effect while there are n+1 vertex rows. The pair comes
                // back as {i,j} with i < j: vertices 0 and 2 at the same point give {0,2}.
                crdOne = Jag.CopyTo(Crd, ref crdOne, i % (n + 1));
                for (int j = i + 1; j < Crd.GetLength(0); j++) {
                    crdTwo = Jag.CopyTo(Crd, ref crdTwo, j % (n + 1));
                    if (Vec.Equal(crdOne, crdTwo)) {
                        return new int [] {(i % (n + 1)),( j % (n + 1)) };
                    }
                }
            }
            // No coincident vertices, so the element is not collapsed in this sense.
            return null;
        }
        /// <summary>
        /// find a node in the element
        /// </summary>
        /// <param name="dofTyp"> search DOF type</param>
        /// <param name="point"> point to find node from</param>
        /// <param name="node"> node type to find if null search in all nodes </param>
        /// <param name="number"> whether to return node pointer or number</param>
        /// <returns> either node pointer or number plus the list position </returns>
        public object GetNode(EFEDofType dofTyp, double [] point = null, FENode node = null, Boolean number = false) {
            if (!Nod.ContainsKey(dofTyp)) return null;
            // An entry with a single node is returned whatever point or node was passed.
            if (Nod[dofTyp].Count() == 1) {
                return number ? (object)0 : (object)Nod[dofTyp][0];
            }
            for (int i = 0; i < Nod[dofTyp].Count(); i++) {
                // A match on the point is tested before a match on the node reference. With number
                // set, the index is returned boxed as int.
                if (point != null && Vec.Equal(point, Nod[dofTyp][i].Crd)) return number ? (object)i : (object)Nod[dofTyp][i];
                if (node != null && node == Nod[dofTyp][i]) return number ? (object)i : (object)Nod[dofTyp][i];
            }
            return null;
        }

        /// <summary>
        /// Given an element, finds if there are nodes in common. If found, sets the couplign dictionary.
        /// </summary>
        /// <param name="n"> Dimension</param>
        /// <param name="CplDic"> Coupling dictionary to add coupling neighbors</param>
        /// <param name="nodTyp"> Node type to resolve</param>
        /// <param name="nbrElt"> neighboring element</param>
        public void CoupleNodes(int lvl, int n, Dictionary<FENode, List<FECoupling>> CplDic, FElement nbrElt, EFEDofType nodTyp, int orn, double[,] vtxDsp = null) {
            if (!Nod.ContainsKey(nodTyp) || Nod[nodTyp] == null) return;
            if (!nbrElt.Nod.ContainsKey(nodTyp) || nbrElt.Nod[nodTyp] == null) return;
            var deg = Lagrange.AreDeg[lvl][nbrElt.Nod[nodTyp].Length];
            var ar = Lagrange.GetAreaCrd(lvl, deg);
            // working variables within this routine
            double[] cCrd = new double[n], nCrd = new double[n], wkrCrd = new double[n];

            for (int i = 0; i < Nod[nodTyp].Length; i++) {
                var node = Nod[nodTyp][i];
                cCrd = node.Crd;
                //neighbor ares coordinates
                for (int j = 0; j < nbrElt.Nod[nodTyp].Length; j++) {
                    var nod = nbrElt.Nod[nodTyp][j];
                    nCrd = nod.Crd;
                    // add displacement
                    if (vtxDsp != null) {
                        // Only the neighbour's node is displaced, using ar[j] at the neighbour's
                        // degree. This element's own nodes are compared at their plain
                        // coordinates.
                        nCrd = Vec.Plus(Dense.MatMul(vtxDsp, ar[j], ref wkrCrd, 0, -1, true), nCrd, nCrd);
                    }
                    if (Vec.Equal(cCrd, nCrd)) {
                        if (!CplDic.ContainsKey(node)) {
                            CplDic[node] = new List<FECoupling>();
                        }
                        // The inner break stops after the first match, so each call adds at most
                        // one coupling per node. Calls with further neighbours append to the same
                        // list.
                        CplDic[node].Add(new FECoupling() { CplNod = nod, CplElt = nbrElt, CurElt = this, Orn = orn });
                        // break from
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Finds the middle of the element
        /// </summary>
        /// <param name="n"> Dimension</param>
        /// <param name="cnt"> Provided coordinates for element centre</param>
        /// <returns></returns>
        public double [] GetCentre(int n, double[] cnt = null) {
            // An element with no vertex rows has no centre.
            if (Crd.GetLength(0) < 1) return null;
            if (cnt == null) {
                cnt = new double[n];
            }
            Vec.Init (cnt, 0);
            return cnt = Jag.Average(Crd, ref cnt);
        }


        /// <summary>
        /// Fixes length of area coords given the simplex points length. Can handle any simplex points provided if area size is larger or smaller
        /// Relies on area coordinates being initialized with 0 beforehand to account for collapsing elements
        /// </summary>

        public double[] AdjustAre (double[] are) {
            int smpLen = Crd.GetLength (0);
            double[] tmpAre = Vec.Init(new double[smpLen], 0);
            if (smpLen > are.Length) {
                var idx = GetTwinNodes();
                if (idx != null) {
                    // Collapsed case, with more vertex rows than area coordinates: the values are
                    // spread in order and the second twin's slot is skipped, so it stays 0. With 4
                    // rows, twins {1,3} and are {a,b,c}, the result is {a,b,c,0}.
                    int j = idx[1], k = 0;
                    for (int i = 0; i < smpLen; i++) {
                        if (j != i && k < are.Length) {
                            tmpAre[i] = are[k++];
                        }
                    }
                }
            }
            if (smpLen < are.Length) {
                // Fewer rows than area coordinates: values at or near zero (1e-12 or less) are
                // dropped and the rest are packed in order. Any surplus lands in the last slot, so
                // {0.2,0,0.3,0.5} with 3 rows gives {0.2,0.3,0.5}.
                int k = 0;
                for (int i = 0; i < are.Length; i++) {
                    if (Math.Abs(are[i]) > 1e-12) {
                        tmpAre[Math.Min(k++, smpLen-1)] = are[i];
                    }
                }
            }
            return tmpAre;

        }


        /// <summary>
        /// finds whether the element is a collapsed type
        /// </summary>
        /// <returns> true if the element is collapsed</returns>
        public Boolean IsCollapsed () {
            // An element counts as collapsed when it has more vertex rows than its simplex has
            // nodes.
            return Smp.Nod.Length < Crd.GetLength (0);
        }
        /// <summary>
        /// Adds a point to the simplex by expanding the simplex by an amount in the normal direction at the centre of the element
        /// </summary>
        /// <param name="t"> Amount to expand the element at the comntre</param>
        /// <returns> jagged matrix with coordinates </returns>
        public double[][] GetExpandedCrd (double t) {
            // n is the coordinate dimension, so Crd is expected to hold n rows, a facet. A
            // triangle in 3D gives 4 rows, where row 3 is the third vertex moved by t along Smp's
            // normal.
            int n = Crd[0].Length;
            double[] normal = new double[n], com = new double[n];
            double[,] work = new double[n, n];                
            double[][] expCrd = (Jag.NewDoubleJagged (Crd.Length + 1, n));
            // The sign of t together with Smp's orientation decides which side the new point lies
            // on.
            normal = Vec.Multiply(Smp.Normal(ref normal, work), t);
            for (int i = 0; i < n; i++) {
                expCrd[i] = new double[n];
                expCrd[i] = Vec.CopyTo(Crd[i], expCrd[i]);
            }
            expCrd[n] = Vec.Plus(Crd[n - 1], normal, expCrd[n]);

            return expCrd;
        }
        /// <summary>
        /// Set to true for elements that hold computed results for later use
        /// </summary>
        /// <returns> true if has results. Overridden in elements that store results</returns>
        public virtual Boolean HasResults() {
            return false;
        }
        /// <summary>
        /// Releases all static memory in this class.
        /// </summary>
        public static void Dispose () {
            if (IDs!=null) IDs.Clear ();
            if (DofTyp!=null) DofTyp.Clear();
            if (Are!=null) Are.Clear();
        }
    }
}
