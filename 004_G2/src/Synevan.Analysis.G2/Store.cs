using System.Collections.Generic;
using System.Linq;


using Telmeza.Fem;
using Synevan.Data;
using Synevan.Shapes;
using Synevan.Numeric;
using Telmeza.Extensions;
using Telmeza.Mesh;
using Synevan.Mesh;
using System.Reflection;
using System.Data;
using System.Windows;

namespace Synevan.Analysis.G2
{
    /// <summary>
    /// Class used to store averageed values at nodes.
    /// ShapeVar stores an averaged result at all nodes which lie on a domain 
    /// </summary>
    public class Store
    {
        /** Mesh storage ***/
        public Dictionary<SynevanShape, ShapeResults> ShpVar; // all averaged values are stored in this object
        /// <summary>
        /// Keyed by shape, so a later domain with the same shape replaces the entries an earlier
        /// domain left here.
        /// </summary>
        public Dictionary<SynevanShape, Dictionary<EFEType, Dictionary<EFEDofType, Dictionary<string, double[]>>>> VarSet; // For single edge,each of the results will be stored
        /****
         * SynevanShape. This is used to group domains with the same defining points.  
         * A Dictionary of results for every EFEType on shape
         * A dictionary of results for every dof for every type of element
         * A dictionary of results, with nodes as the key, for every variable which is converted to nodes
        ****/
        public Dictionary<EFEDofType, Dictionary<string, int>> VarLst; // List of varriables setting the order for f.x. stresses, also giving it the size

        /// <summary>
        /// Set by StoreVarAveraged; node coordinates are divided by it before the search tree is
        /// built.
        /// </summary>
        public double SclFct; // Scaling factor that has been used on the entire mesh
        /// <summary>
        /// VarLst stays null until StoreVarAveraged runs, and FormAveragedVars reads it.
        /// </summary>
        public Store()
        {
            ShpVar = new Dictionary<SynevanShape, ShapeResults>();
            VarSet = new Dictionary<SynevanShape, Dictionary<EFEType, Dictionary<EFEDofType, Dictionary<string, double[]>>>>();
        }

        /// <summary>
        /// Method which stores averaged values for all given variables on all dofs on all elements of varying type
        /// </summary>
        /// 
        /// <param name="Var"> Values which is to be averaged. All variables listed in varList is to be averaged. 
        /// If a variable does not exists in Var, there will not be stored values for the particular variables which have
        /// been stored to it. This means the REsults class need to give back 0 is not found</param>
        /// <param name="sclFct"> A possible scaling factor which is used. This factor is found when the model is generated
        /// Meaning all values should be scaled again to find the correct location of a specific value</param>
        public Store StoreVarAveraged(G2FEM fem, Dictionary<string, double[]> Var, Dictionary<EFEDofType,Dictionary<string,int>> varLst, double sclFct = 1.0)
        {
            //Storing x,y-coordinates
            int dim = fem.Mesh.Dim;
            EFECode eltCode = fem.Info.ElementCode;
            Dictionary<int, double[]> NodeCrd = fem.Mesh.Bck.NodCrd;

            this.SclFct = sclFct;

            // The copy is shallow: the outer dictionary is new, but the per-dof name-to-count
            // dictionaries are shared with the caller's varLst.
            VarLst = new Dictionary<EFEDofType, Dictionary<string, int>>(varLst);
            // Both are reused for every domain and cleared at the start of each one, so nothing
            // carries over between domains.
            Dictionary<int, int> lclNodNum = new Dictionary<int, int>();
            Dictionary<EFEType, Dictionary<EFEDofType, double[]>> avrWgh = new Dictionary<EFEType, Dictionary<EFEDofType, double[]>>();

            // Saving running mesh structure
            for (int lvl = dim; lvl >= 0; lvl--)
            {
                // Corner count of a simplex at this level: 3 for a triangle (lvl 2), 2 for an
                // edge, 1 for a point.
                int totNumOfSbs = lvl + 1; // Total number of points at edge/face/volume
                // Relies on the EResType values matching the level numbers.
                EResType resTyp = (EResType)lvl; // Lvl 2 = Volume = EResType.Vol etc.

                foreach (var dom in fem.Mesh.Brp[lvl].Dom.Where(dom => dom.TakeToResults(resTyp)))
                {
                    //Forming new shape
                    SynevanShape shape = dom.Shp;
                    // Assignment replaces any results stored for an earlier domain with the same
                    // shape.
                    ShpVar[shape] = new ShapeResults();
                    VarSet[shape] = new Dictionary<EFEType, Dictionary<EFEDofType, Dictionary<string, double[]>>>();

                    // Local indices are given in first-seen order, so a node shared by several
                    // simplexes gets one index and one slot in every result array.
                    int counter = 0; // All nodes on vol/edg/surf must be numbered from 0 to n to form fem mesh
                    int subCounter = 0;  // All subsimplexes
                    lclNodNum.Clear(); // All nodes are local to domain

                    avrWgh.Clear();
                    // Counting the number of subsimplexes belonging to a specfic mesh
                    foreach (var simplex in ((DDomain)dom).Smp.Where(s => s.ID < fem.Mesh.Brp[lvl].TotSmp)) // includes all vol/edg/surf simplexes
                    {
                        // If element is not split
                        foreach (var subSimplex in simplex.GetSubSimplexes(fem.SmpSmp)) // Extracting all sub simplexes
                        {
                            // This pass only counts and numbers. The second pass below walks the
                            // simplexes in the same order, so its subCounter rows line up with
                            // this count.
                            subCounter++;
                            // Loop for numbering all nodes in this mesh
                            for (int k = 0; k < subSimplex.Nod.Length; k++)
                            {
                                int ID = subSimplex.Nod[k].ID;
                                if (!lclNodNum.ContainsKey(ID))
                                    lclNodNum[ID] = counter++;
                            }
                        }
                    }
                    // Initializing arrays used in Synevan.Numeric
                    ShpVar[shape].Simplexes = new int[subCounter, totNumOfSbs]; //Bluwprint of the mesh (debug info)

                    // If there are any results on this domain
                    if (counter > 0)
                    {
                        //point vector is used to form the tree of points
                        Point[] point = new Point[counter];
                        // Forming average values
                        foreach (var femTyp in fem.Elt[dom].Keys.Where(femTyp => fem.Elt[dom][femTyp].Count > 0 && ((AssociatedResType)femTyp.GetType().GetField(femTyp.ToString()).FirstAttribute<AssociatedResType>()).ResType == resTyp))
                        {
                            // The first element's material sets the per-node dof count for the
                            // whole type on this domain, so all its elements are taken to share
                            // that count.
                            Material mat = fem.Elt[dom][femTyp].First().Mat;

                            avrWgh[femTyp] = new Dictionary<EFEDofType, double[]>();
                            VarSet[shape][femTyp] = new Dictionary<EFEDofType, Dictionary<string, double[]>>();
                            // Forming resultTypes
                            foreach (EFEDofType dofTyp in FElement.DofTyp[femTyp].Where(dof => VarLst.ContainsKey(dof)))
                            {
                                VarSet[shape][femTyp][dofTyp] = new Dictionary<string, double[]>();
                                // Length is nodes times dofs per node. With 10 nodes and 2 dofs,
                                // node 4 owns slots 8 and 9.
                                avrWgh[femTyp][dofTyp] = new double[counter * FENode.MatDof[mat][dofTyp].Count];
                                foreach (var varName in VarLst[dofTyp].Keys)
                                {
                                    VarSet[shape][femTyp][dofTyp][varName] = new double[counter * FENode.MatDof[mat][dofTyp].Count];
                                }
                            }
                        }
                        
                        // Making the result collection if there are any
                        if (VarSet[shape].Count > 0)
                        {
                            // Starting at -1 makes the first increment give row 0. From here
                            // counter holds the local index looked up for each node.
                            subCounter = -1;
                            counter = -1;
                            foreach (var simplex in ((DDomain)dom).Smp.Where(s => s.ID < fem.Mesh.Brp[lvl].TotSmp)) // includes all vol/edg/surf simplexes
                            {
                                foreach (var subSimplex in simplex.GetSubSimplexes(fem.SmpSmp)) // Extracting all sub simplexes
                                {
                                    subCounter++;
                                    for (int k = 0; k < totNumOfSbs; k++)
                                    {
                                        int nod = subSimplex.Nod[k].ID;
                                        counter = lclNodNum[nod];
                                        // Dividing by SclFct gives coordinates in the units before
                                        // the mesh was scaled. With the default 1.0 they are
                                        // unchanged.
                                        point[counter] = new Point(NodeCrd[nod][0] / SclFct, NodeCrd[nod][1] / SclFct);
                                        ShpVar[shape].Simplexes[subCounter, k] = counter;
                                        // Each element touching this node adds once, so a node
                                        // shared by three elements receives three weighted
                                        // contributions.
                                        foreach (var elt in simplex.GetSubElements(fem, subSimplex, subSimplex.Nod[k]).AsEnumerable<FElement>().Cast<G2FElement>().Where(e => e.TakeToResults(resTyp) && VarSet[shape].ContainsKey(e.Typ)))
                                        {
                                            EFEType femTyp = elt.Typ;
                                            foreach (EFEDofType dofTyp in VarSet[shape][femTyp].Keys) // Q and C displacement dofs, T pw
                                            {
                                                // Element size is the weight. A size of zero or less
                                                // counts as 1, so the element still adds to the
                                                // average.
                                                FormAveragedVars(fem, dofTyp, femTyp, Var, VarSet[shape][femTyp][dofTyp], elt, NodeCrd[nod], counter, avrWgh[femTyp][dofTyp], elt.Smp.Sze > 0 ? elt.Smp.Sze : 1);
                                            }
                                        }
                                    }
                                }
                            }
                            // Scaling all results symmetrically based on the sum of weights
                            foreach (EFEType femTyp in fem.Elt[dom].Keys.Where(femTyp => fem.Elt[dom][femTyp].Count > 0 && ((AssociatedResType)femTyp.GetType().GetField(femTyp.ToString()).FirstAttribute<AssociatedResType>()).ResType == resTyp))
                            {
                                // Uses the same filter as the allocation above, so every type
                                // visited here has entries in VarSet and avrWgh.
                                foreach (EFEDofType dofTyp in VarSet[shape][femTyp].Keys)
                                {
                                    foreach (string varName in VarSet[shape][femTyp][dofTyp].Keys)
                                    {
                                        double[] values = VarSet[shape][femTyp][dofTyp][varName];
                                        for (int i = 0; i < values.Length; i++)
                                        {
                                            // Turns the weighted sums into weighted means. A slot
                                            // that no element reached has weight 0, and 0/0 gives
                                            // NaN.
                                            values[i] /= avrWgh[femTyp][dofTyp][i];
                                        }
                                    }
                                }
                            }
                            // Buiding the tree structure used for search in the 
                            ShpVar[shape].BuildTree(shape, point);
                        }
                    }
                }
            }
            // Returns this so the call can be chained.
            return this;
        }

        /// <summary>
        /// numNod is the node's local index, not a count. Each call adds value*wgh to the sums and
        /// wgh to avrWgh at that node's slots. The caller divides afterwards.
        /// </summary>
        public void FormAveragedVars(G2FEM fem, EFEDofType dofTyp, EFEType eltTyp, Dictionary<string, double[]> Var, Dictionary<string, double[]> VarSet, G2FElement elt, double[] point, int numNod, double[] avrWgh, double wgh)
        {
            int dim = fem.Mesh.Dim;
            // Area coordinates of the node inside the element, used to interpolate the element's
            // values there.
            double[] L = elt.Smp.GetAreaCrd(point);
            //
            // Soilfon // Nabofon // Skalet/Interface // Støttekonstruktion // Lodret Bjælke
            //
            if (eltTyp == EFEType.Soiltri) // Continious displacement gradients
            {
                // Only pore pressure dofs use the model's element family. All other dofs are read
                // as Standard.
                EElementFamily eltFam = dofTyp == EFEDofType.Wat ? fem.Info.ElementFamily : EElementFamily.Standard; //For pore pressure arrays
                int numEltDof = FENode.MatDof[elt.Mat][dofTyp].Count;
                // Start of this node's slots. Node 3 with 2 dofs per node starts at slot 6.
                int dofOffset = numNod * numEltDof;
                // Names missing from Var add nothing, but the weights below still grow, so their
                // average comes out 0.
                foreach (var varName in VarSet.Keys.Where(Var.ContainsKey))
                {
                    // A positive count in VarLst overrides the dof count. -1 is passed when the
                    // two agree, otherwise the count.
                    int numVars = VarLst[dofTyp].ContainsKey(varName) && VarLst[dofTyp][varName] > 0 ? VarLst[dofTyp][varName] : numEltDof;
                    double[] value = G2FElementStatic.GetVarValue(elt, Var[varName], dim, fem, eltTyp, dofTyp, dofTyp, -1, null, L, null, null, eltFam, numEltDof == numVars ? -1 : numVars);
                    for (int i = 0; i < numVars; i++)
                    {
                        VarSet[varName][dofOffset + i] += value[i] * wgh;
                    }
                }
                // Weights go on every dof slot once per element, whatever number of variables was
                // added.
                for (int i = 0; i < numEltDof; i++)
                {
                    avrWgh[dofOffset + i] += wgh;
                }
            }
            //
            // Betonplade
            //
            else if (eltTyp == EFEType.SoilBeamq || eltTyp == EFEType.SoilBeamc)
            {
                EElementFamily eltFam = EElementFamily.Standard;
                int numEltDof = FENode.MatDof[elt.Mat][dofTyp].Count;
                int dofOffset = numNod * numEltDof;
                foreach (var varName in VarSet.Keys.Where(Var.ContainsKey))
                {
                    int numVars = VarLst[dofTyp].ContainsKey(varName) && VarLst[dofTyp][varName] > 0 ? VarLst[dofTyp][varName] : numEltDof;
                    // Beam elements are read with one dimension less than the mesh.
                    double[] value = G2FElementStatic.GetVarValue(elt, Var[varName], dim-1, fem, eltTyp, dofTyp, dofTyp, -1, null, L, null, null, eltFam, numEltDof == numVars ? -1 : numVars);
                    for (int i = 0; i < numVars; i++)
                    {
                        VarSet[varName][dofOffset + i] += value[i] * wgh;
                    }
                }
                for (int i = 0; i < numEltDof; i++)
                {
                    avrWgh[dofOffset + i] += wgh;
                }
            }
            //
            // Betonvæg  // Sivevæg //Damvæg // Pælevæg // Skaltransfer
            //
            else if (eltTyp == EFEType.SoilTruss || eltTyp == EFEType.SoilEmbeded || eltTyp == EFEType.SoilEmbededTransfer  )
            {
                EElementFamily eltFam = EElementFamily.Standard;
                int numEltDof = FENode.MatDof[elt.Mat][dofTyp].Count;
                int dofOffset = numNod * numEltDof;
                double matSpacing = (double)elt.Mat.GetParameterValue("Spacing");
                // Only the values are multiplied by the spacing, not the weights, so the result is
                // spacing times the weighted mean.
                double scl = matSpacing;
                foreach (var varName in VarSet.Keys.Where(Var.ContainsKey))
                {
                    int numVars = VarLst[dofTyp].ContainsKey(varName) && VarLst[dofTyp][varName] > 0 ? VarLst[dofTyp][varName] : numEltDof;
                    double[] value = G2FElementStatic.GetVarValue(elt, Var[varName], dim - 1, fem, eltTyp, dofTyp, dofTyp, -1, null, L, null, null, eltFam, numEltDof == numVars ? -1 : numVars);
                    for (int i = 0; i < numVars; i++)
                    {
                        VarSet[varName][dofOffset + i] += scl * value[i] * wgh;
                    }
                }
                for (int i = 0; i < numEltDof; i++)
                {
                    avrWgh[dofOffset + i] += wgh;
                }
            }
            //
            // Ramme
            //
            else if (eltTyp == EFEType.SoilFrameSpring)
            {
                // These elements add only when the node is the element's centre point. Their
                // values are read straight from Var rather than interpolated.
                if (Vec.Equal(elt.Smp.Cnt, point, 1e-12))
                {
                    int numEltDof = FENode.MatDof[elt.Mat][dofTyp].Count;
                    int dofOffset = numNod * numEltDof;
                    double matSpacing = (double)elt.Mat.GetParameterValue("Spacing");
                    // Example: a length factor of 1, spacing 2 and a referenced element size of 4
                    // give scl = 1 * 2 * 2 / 4 = 1.
                    double scl = Tables.SclFct["Length"] * 2.0 * matSpacing / ((G2FEJoint)elt).Ref.Smp.Sze; // Multiplying by scaling factor
                    // Global index of the element's first dof of this type. Its variables follow
                    // that index in Var.
                    int glbStr = elt.Nod[dofTyp][0].Str;
                    foreach (var varName in VarSet.Keys.Where(Var.ContainsKey))
                    {
                        int numVars = VarLst[dofTyp].ContainsKey(varName) && VarLst[dofTyp][varName] > 0 ? VarLst[dofTyp][varName] : numEltDof;
                        for (int i = 0; i < numVars; i++)
                        {
                            VarSet[varName][dofOffset + i] += scl * Var[varName][glbStr + i] * wgh;
                        }
                    }
                    for (int i = 0; i < numEltDof; i++)
                    {
                        avrWgh[dofOffset + i] += wgh;
                    }
                }
            }
            //
            // Ringforing
            //
            else if (eltTyp == EFEType.SoilFrameRing)
            {
                // Same centre-only rule as the frame springs, scaled by the spacing alone.
                if (Vec.Equal(elt.Smp.Cnt, point, 1e-12))
                {
                    int numEltDof = FENode.MatDof[elt.Mat][dofTyp].Count;
                    int dofOffset = numNod * numEltDof;
                    double matSpacing = (double)elt.Mat.GetParameterValue("Spacing");
                    double scl = matSpacing;
                    int glbStr = elt.Nod[dofTyp][0].Str;
                    foreach (var varName in VarSet.Keys.Where(Var.ContainsKey))
                    {
                        int numVars = VarLst[dofTyp].ContainsKey(varName) && VarLst[dofTyp][varName] > 0 ? VarLst[dofTyp][varName] : numEltDof;
                        for (int i = 0; i < numVars; i++)
                        {
                            VarSet[varName][dofOffset + i] += scl * Var[varName][glbStr + i] * wgh;
                        }
                    }
                    for (int i = 0; i < numEltDof; i++)
                    {
                        avrWgh[dofOffset + i] += wgh;
                    }
                }
            }
            //
            // Dybdeanker
            //
            else if (eltTyp == EFEType.SoilAnchor)
            {
                // Centre-only as well, with no scaling.
                if (Vec.Equal(elt.Smp.Cnt, point, 1e-12))
                {
                    int numEltDof = FENode.MatDof[elt.Mat][dofTyp].Count;
                    int dofOffset = numNod * numEltDof;
                    int glbStr = elt.Nod[dofTyp][0].Str;
                    foreach (var varName in VarSet.Keys.Where(Var.ContainsKey))
                    {
                        int numVars = VarLst[dofTyp].ContainsKey(varName) && VarLst[dofTyp][varName] > 0 ? VarLst[dofTyp][varName] : numEltDof;
                        for (int i = 0; i < numVars; i++)
                        {
                            VarSet[varName][dofOffset + i] += Var[varName][glbStr + i] * wgh;
                        }
                    }
                    for (int i = 0; i < numEltDof; i++)
                    {
                        avrWgh[dofOffset + i] += wgh;
                    }
                }
            }
        }
    }
}
