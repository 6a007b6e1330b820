using System;
using System.Collections.Generic;
using System.Linq;
using Telmeza.Fem;
using Telmeza.Mesh;
using Telmeza.Extensions;
using Synevan.Data;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Parameters;
using Synevan.Shapes;
using Telmeza.Mesh.D2;

namespace Synevan.Analysis.G2
{
    /// <summary>
    /// Turns boundary features into constraint rows of CoordList arrays, entries of the
    /// right-hand-side dictionaries and head constraints for the hydraulic analysis.
    /// </summary>
    public static class G2FEBoundaryStatic
    {
        /// <summary>
        /// Shift of local coordinate system for a plate element on inclined slip line
        /// </summary>
        internal static double[,] FormLocalCS(this G2FEBoundary bnd, D2Domain dom, G2FEM fem)
        {
            // Builds a 2x2 rotation whose rows are the edge tangent and the outward normal of the
            // element at this boundary edge.
            double[,] LCS = null;
            double[] mCrd = new double[fem.Mesh.Dim];
            
            //compute the midpoint of edge
            double[] mp = Vec.Init(new double[fem.Mesh.Dim], 0);
            double[] cp = Vec.Init(new double[fem.Mesh.Dim], 0);
            for (int i = 0; i < bnd.Smp.Nod.Length; i++)
            {
                mp = Vec.Plus(mp, bnd.Smp.Nod[i].Crd);
            }
            mp = Vec.Divide(mp, bnd.Smp.Nod.Length);

            //compute the centroid of triangle
            for (int i = 0; i < bnd.Elt.Smp.Nod.Length; i++)
            {
                cp = Vec.Plus(cp, bnd.Elt.Smp.Nod[i].Crd);
            }
            cp = Vec.Divide(cp, bnd.Elt.Smp.Nod.Length);

            //compute the normal vector at the surface
            mCrd = Vec.Divide(Vec.CopyTo(mp, mCrd), fem.Mesh.SclFct);
            // The midpoint is divided by the mesh scale factor before the shape is asked for its
            // normal, so the shape is queried in its own coordinates.
            var ruArr = dom.Shp.Normal(mCrd.ToPoint(), true, false).ToArray();

            //orient the normal away from the centroid of triangle
            mCrd = Vec.Minus(cp, mp,mCrd);
          
            // mCrd now holds cp - mp, which points from the edge midpoint into the element. A
            // positive dot product means the normal points inward, so it is flipped to point
            // outward.
            if (Calc.DotProduct(ruArr, mCrd) > 0)
                Vec.Negate(ruArr);

            //compute the local coordinate system
            LCS = new double[fem.Mesh.Dim, fem.Mesh.Dim];
            // Row 0 is the tangent (n_y, -n_x) and row 1 the outward normal. Only a 2x2 block is
            // filled, so fem.Mesh.Dim must be 2. Example: normal (1, 0) gives rows (0, -1) and (1,
            // 0).
            LCS[0, 0] = ruArr[1];
            LCS[0, 1] = -ruArr[0];
            LCS[1, 0] = ruArr[0];
            LCS[1, 1] = ruArr[1];
            return LCS;
        }

        /// <summary>
        /// Formulate load scaling vector
        /// </summary>
        internal static double[] FormLoadScaling(Load load, Dictionary<EFEDof, int> dofSet, Dictionary<string, double> SclFct)
        {
            // Dofs other than U, V and ROT keep a scale of 0. Indices come from the dofSet values,
            // so they must lie in 0 .. dofSet.Count-1.
            double[] ret = new double[dofSet.Count];
            foreach (KeyValuePair<EFEDof, int> kvp in dofSet)
            {
                switch (kvp.Key)
                { 
                    case EFEDof.U:
                    case EFEDof.V:
                        // A missing key in SclFct throws KeyNotFoundException.
                        ret[kvp.Value] = load is ConcentratedLoad ?  SclFct["C_Load"] : SclFct["D_Load"];
                        break;
                    case EFEDof.ROT:
                        ret[kvp.Value] = SclFct["Moment"];
                        break;
                }
            }
            return ret;
        }


        /// <summary>
        /// Forms nodal force vectors or displacement conditions resulting from boundary conditions
        /// </summary>
        /// <param name="asm">The assmbly object</param>
        /// <param name="MC">The Coordlist containing the global force vector</param>
        /// <param name="RBE">The force vector dictionary for load boundaries</param>
        /// <param name="RB">The prescribed vlaue vector</param>
        /// <param name="dom">The current domain</param>
        /// <param name="bndTyp">The current boundary feature</param>
        /// <param name="femTyp">The current fem typpe</param>
        /// <param name="dof">The dof dictionary</param>
        /// <param name="dfm">The dof map</param>
        /// <param name="info">The parameters</param>
        public static void FormBoundary(G2Assemble asm, Dictionary<string, CoordList> MC, Dictionary<ELoadType, Dictionary<ELoadOption, Dictionary<int, double>>> RBE, Dictionary<object, Dictionary<int, double>> RB, D2Domain dom, SynevanFeature bndTyp, EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, int[,] dfm, SynevanParameters info)
        {
            G2FEM fem = asm.Fem;
            EAnalysisType anlTyp = asm.anlTyp;
            Dictionary<FENode, Dictionary<DSimplex, int[]>> BBsta = asm.BBsta;
            Dictionary<string, double[]> Var = asm.Analysis.Var;
            Type bndType = bndTyp.GetType();

            //define RE in MC 
            object lCat = info.GetValue("LoadCategory");
            // If the LoadCategory parameter is missing, default(ELoadCategory) is compared
            // instead. Only a concentrated category selects the Prescribed RE bucket.
            ELoadOption cLoad = (lCat != null ? (ELoadCategory)lCat : default(ELoadCategory)) == ELoadCategory.ConcentratedLoad ? ELoadOption.Prescribed : ELoadOption.Fixed;

            //define force vector locations
            Dictionary<int, double> RE = null;
           
            //define displacement matrix and vector locations
            switch (anlTyp)
            {
                //structural problems
                case EAnalysisType.EquilibriumSolid:
                case EAnalysisType.BurnOutSolid:
                case EAnalysisType.LimitEquilibrium:
                case EAnalysisType.StrengthReduction:
                case EAnalysisType.ConsolidationSolid:
                case EAnalysisType.UndrainedStrengthSolid:
                case EAnalysisType.PoreWaterSolid:
                    // Dispatch is on the class name as a string and there is no default branch. A
                    // feature type that is renamed or unlisted is silently skipped.
                    switch (bndTyp.GetType().Name)
                    {
                        //plate boundary conditions            
                        case "PlateBC":
                            // RB entries are created on first use and reused afterwards, so calls
                            // for several boundaries accumulate into the same dictionary.
                            if (!RB.ContainsKey("uᶜᵒᶫ"))
                                RB["uᶜᵒᶫ"] = new Dictionary<int, double>();
                            FormPlateBCAnl(MC["Bb,u"], MC["Bb,ur"], RB["uᶜᵒᶫ"], dom, bndTyp, dof, dfm, fem, info);
                            break;
                        //support boundary conditions
                        case "Support":
                            RE = RBE[ELoadType.Support][cLoad];
                            if (!RB.ContainsKey("rᶜᵒᶫ"))            
                                RB["rᶜᵒᶫ"] = new Dictionary<int, double>();
                          
                            // If Var has no "pᶠ", null is passed, and the shear joint methods then
                            // return without adding anything.
                            if (fem.Info.ElementCode == EFECode.FiniteElement)
                                FormSupportStatic(MC["Be,σ"], MC["Bb,u"], BBsta, RE, RB["rᶜᵒᶫ"], dom, bndTyp, femTyp, dof, dfm, fem, info, Var.ContainsKey("pᶠ") ? Var["pᶠ"] : null);
                            else
                                FormSupportKinematic(MC["Bb,u"], RE, RB["rᶜᵒᶫ"], dom, bndTyp, femTyp, dof, dfm, fem, info, Var.ContainsKey("pᶠ") ? Var["pᶠ"] : null);
                            break;
                        //fixed excess pressure
                        case "FixedExcessPressure":
                            if (!asm.NodBC.ContainsKey(bndType))
                                asm.NodBC[bndType] = new Dictionary<int, int>();
                         
                            // Without a "Bb,h" array the excess pressure boundary is ignored, not
                            // reported.
                            if (MC.ContainsKey("Bb,h"))
                                FormConsolidationBC(MC["Bb,h"], RBE[ELoadType.FixedExcessPressure][ELoadOption.Fixed], dom, bndTyp, femTyp, dof, fem, info, asm.NodBC[bndType]);
                            break;
                        //shear joint
                        case "ShearJoint":

                            // Shear joints write into the Support bucket of RBE, the same one
                            // supports use.
                            RE = RBE[ELoadType.Support][cLoad];
                            if (fem.Info.ElementCode == EFECode.FiniteElement)
                                FormShearJointStatic(RE, dom, bndTyp, femTyp, dof, dfm, fem, info, Var.ContainsKey("pᶠ") ? Var["pᶠ"] : null);
                            else
                                FormShearJointKinematic(RE, dom, bndTyp, femTyp, dof, dfm, fem, info, Var.ContainsKey("pᶠ") ? Var["pᶠ"] : null);
                            break;
                        //all load boundary conditions
                        case "FixedDistributedLoad":
                        case "MultiplierDistributedLoad":
                        case "FixedConcentratedLoad":
                        case "MultiplierConcentratedLoad":
                       
                            Load fLoad = bndTyp as Load;
                            // For these analysis types only Fixed loads are applied. BurnOut,
                            // limit equilibrium and strength reduction analyses also apply
                            // Prescribed loads.
                            if (fLoad.Option == ELoadOption.Prescribed && (anlTyp == EAnalysisType.EquilibriumSolid || anlTyp == EAnalysisType.ConsolidationSolid  || anlTyp == EAnalysisType.UndrainedStrengthSolid || anlTyp == EAnalysisType.PoreWaterSolid))
                                break;
                            switch (femTyp)
                            {
                                //continuum and node array
                                case EFEType.Continuum:
                                    RE = bndTyp is FixedDistributedLoad ? RBE[ELoadType.DistributedLoad][ELoadOption.Fixed] : RBE[ELoadType.DistributedLoad][ELoadOption.Prescribed];
                                    switch (fem.Info.ElementCode)
                                    {
                                        //finite element
                                        case EFECode.FiniteElement:
                                            FormLoadStaticAnl(MC["Be,σ"], BBsta, RE, dom, bndTyp, dof, dfm, fem, info);
                                            break;
                                        //finite element displacement
                                        case EFECode.FiniteElementDisplacement:
                                            FormLoadKinematicNum(RE, dom, bndTyp, femTyp, dof, dfm, fem, info);
                                            break;
                                        //any other kinematic approach
                                        default:
                                            FormLoadKinematicAnl(RE, dom, bndTyp, femTyp, dof, dfm, fem, info);
                                            break;
                                    }
                                    break;
                                //plate elements
                                case EFEType.Joint:
                                    RE = bndTyp is FixedDistributedLoad ? RBE[ELoadType.DistributedLoad][ELoadOption.Fixed] : RBE[ELoadType.DistributedLoad][ELoadOption.Prescribed];
                                    FormLoadJointAnl(MC["Be,σ"], RE, dom, bndTyp, dof, dfm, fem, info);
                                    break;
                                //concentrated forces into continuum problems
                                case EFEType.Rod:
                                case EFEType.Truss:
                                case EFEType.Shaft:
                                case EFEType.Beam:
                                case EFEType.Plate:
                                    RE = bndTyp is FixedConcentratedLoad ? RBE[ELoadType.ConcentratedLoad][ELoadOption.Fixed] : RBE[ELoadType.ConcentratedLoad][ELoadOption.Prescribed];
                                    FormLoadKinematicAnl(RE, dom, bndTyp, femTyp, dof, dfm, fem, info);
                                    break;
                            }
                            break;
                    }
                    break;
                //hydraulic problems
                case EAnalysisType.FiniteDifference:
                    switch (femTyp)
                    {
                        //all continuum flow elements
                        case EFEType.Continuum:
                            // The NodBC dictionary is created per boundary type before dispatch.
                            // The Form methods for flow boundaries both read and write it.
                            if (!asm.NodBC.ContainsKey(bndType))
                                asm.NodBC[bndType] = new Dictionary<int, int>();

                            switch (bndTyp.GetType().Name)
                            {                                
                                //no flow boundary
                                case "Support":
                                    // The Var indexer throws KeyNotFoundException if "Sˢ" or "hˢ"
                                    // has not been created.
                                    FormNoFlowBC(Var["Sˢ"], Var["hˢ"], dom, bndTyp, femTyp, dof, fem, info, asm.NodBC[bndType]);
                                    break;
                                //prescribed flow consition
                                case "FlowBC":
                                    FormFlowBC(MC["Ae,h"], Var["Sˢ"], Var["hˢ"], dom, bndTyp, femTyp, dof, fem, info, asm.NodBC[bndType]);
                                    break;
                                //water table
                                case "WaterTable":
                                    FormWaterTable(MC["Ae,h"], Var["hˢ"], dom, bndTyp, femTyp, dof, fem, info, asm.NodBC[bndType]);
                                    break;
                            }
                            break;
                        //joint element
                        case EFEType.Joint:
                            //define node check as rank exclusion
                            if (!asm.NodBC.ContainsKey(bndType))
                                asm.NodBC[bndType] = new Dictionary<int, int>();

                            switch (bndTyp.GetType().Name)
                            {
                                //piezometer
                                case "WaterTable":
                                    FormWaterTable(MC["Ae,h"], Var["hˢ"], dom, bndTyp, femTyp, dof, fem, info, asm.NodBC[bndType]);
                                    break;
                            }
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Check check boundary conditions resulting from nodal force vectors or displacement conditions resulting from boundary conditions
        /// </summary>
        /// <param name="asm">The assmbly object</param>
        /// <param name="dom">The current domain</param>
        /// <param name="bndTyp">The current boundary feature</param>
        /// <param name="femTyp">The current fem typpe</param>
        /// <param name="info">The parameters</param>
        public static void CheckBoundary(G2Assemble asm, D2Domain dom, SynevanFeature bndTyp, EFEType femTyp, SynevanParameters info)
        {
            G2FEM fem = asm.Fem;
            EAnalysisType anlTyp = asm.anlTyp;
            Dictionary<string, double[]> Var = asm.Analysis.Var;

            //define displacement matrix and vector locations
            switch (anlTyp)
            {
                // structural problems
                case EAnalysisType.EquilibriumSolid:
                case EAnalysisType.BurnOutSolid:
                case EAnalysisType.LimitEquilibrium:
                case EAnalysisType.StrengthReduction:
                case EAnalysisType.ConsolidationSolid:
                case EAnalysisType.UndrainedStrengthSolid:
                case EAnalysisType.PoreWaterSolid:

                    switch (bndTyp.GetType().Name)
                    {
                        //support boundary conditions
                        case "Support":
                            // Only stress-based continuum elements are corrected. Both u and ∆u
                            // are projected when present.
                            if (fem.Info.ElementCode == EFECode.FiniteElement && femTyp == EFEType.Continuum)
                            {
                                List<double[]> vect = new List<double[]>();

                                if (Var.ContainsKey("u"))
                                {
                                    vect.Add(Var["u"]);
                                }
                                if (Var.ContainsKey("∆u"))
                                {
                                    vect.Add(Var["∆u"]);
                                }
                                CheckSupportStatic(vect, dom, bndTyp, femTyp, fem);
                            }
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds all nodal load components to the right hand side of the equation and performs consitency check
        /// Discretization of load components is peformed using finite element shape functions
        /// </summary>
        public static void FormLoadJointAnl(CoordList BE, Dictionary<int, double> RE, D2Domain dom, SynevanFeature bndTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, int[,] dfm, G2FEM fem, SynevanParameters info)   
        {
            //variable declaration and inialization
            int dim = fem.Mesh.Dim;
            EDimensionality fCat = fem.Info.Dimensionality;
            DistributedLoad load = bndTyp as DistributedLoad;
            double sfa = Tables.SafFct[EDAType.Load][load.LoadType][load.LoadCategory];
            double scl = Tables.SclFct["D_Load"];
            // Coordinates are stored at model scale, and multiplying by rsl converts them to the
            // length unit the load functions expect.
            double rsl = 1 / Tables.SclFct["Length"];
            List<double[]> rrr = FElement.Are[EFEType.Joint][EFEDofType.Ro];
            // The interpolation degree is looked up from the number of area coordinates of a joint
            // element.
            int deg = (int)Lagrange.AreDeg[dim][rrr.Count];
            
            //get number of components at joints
            int cnt = dof[EFEDofType.Ro].Count;
            double[] globLdCmp = new double[cnt];
            double[] locLdCmp = new double[cnt];
            double[] crd = new double[dim];
            
            //for all distributed features perform load vector calculation
            double[] tmpCrd = null;
            double[][] coordAre = null;
            double[][] lcs = null;
            double[][] trn = null;
            List<int> nod = null;

            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt=bnd.Elt as G2FElement;
                //relocalize array coordinates and nodes
                coordAre = bnd.Smp.ToJagged(null, true);
                tmpCrd = Vec.Multiply(coordAre.Average(ref tmpCrd, 0, coordAre.Length, 0, 0),rsl);

                //form the lcs for the middle of the simplex to get the direction of the stress transformation (here 2d, of the surface)
                lcs = load.FormLCS(dim, tmpCrd.ToPoint());
                // An Edge shape supplies its own LCS for the stress transformation. Other shapes
                // use the LCS of the load.
                trn = Stress.FormTransformMatrix(dom.Shp is Edge ? (dom.Shp as Edge).FormLCS(dim, tmpCrd.ToPoint(), true, true) : lcs, ECoordinateSystem.Global, dim, EFEDofType.Ve, dof[EFEDofType.Ve], dfm, true);
                if (fem.Info.ElementCode == EFECode.FiniteElement)
                {
                    // The load's own side is used only when the boundary simplex has dim support
                    // entries; otherwise the left side is taken.
                    nod = bnd.GetNodes(fem.GetAreaCrd(elt.Typ, EFEDofType.Ve),EFEDofType.Ve,null,(bnd.Smp.Sup.Count == dim) ? load.Side : EEdgeSide.Left);

                    // In this case the whole load goes to a single vector on the joint's first
                    // rotation node. It is evaluated at the twin point and carries half the
                    // segment size with a negative sign; Sze = 2 gives a factor of -sfa*scl.
                    if (bnd.Smp.Sup.Count == dim)
                    {
                        int cIdx = elt.Nod[EFEDofType.Ro][0].Str;
                        crd = Vec.Multiply(elt.GetTwinPoint(), rsl);
                        locLdCmp = Vec.Multiply(load.GetValue(crd), -sfa * scl * bnd.Smp.Sze / 2.0);
                       
                        //transform local loads into global coordinates
                        globLdCmp = (load.CoordinateSystem == ECoordinateSystem.Global) ? locLdCmp : Vec.VecMul(locLdCmp, lcs, ref globLdCmp, 0, -1, false);

                        //add one full vector to RHS
                        Vec.Add(RE, globLdCmp, cIdx, 1e-16, false, 1.0);
                    }
                    else
                    {
                        // Each velocity node adds one new BE row of trn and the matching RE entry,
                        // so nodes are not merged here as they are through BBsta.
                        for (int c = 0; c < nod.Count; c++)
                        {
                            int cIdx = elt.Nod[EFEDofType.Ve][nod[c]].Str;
                            crd =Vec.Multiply(Vec.CopyTo(elt.Crd[nod[c]],crd),rsl);
                            locLdCmp = Vec.Multiply(load.GetValue(crd), sfa * scl);
                            globLdCmp = (load.CoordinateSystem == ECoordinateSystem.Global) ? locLdCmp : Vec.VecMul(locLdCmp, lcs, ref globLdCmp, 0, -1, false);
                            //add one full vector and one contributing to RHS
                            Vec.Add(RE, globLdCmp, BE.NumRow, 1e-16, false, 1.0);
                            // This uses the same BE.NumRow that keyed the RE entry just above, so
                            // the RE line must stay before this call.
                            BE.Add(trn, BE.NumRow, cIdx, 1e-16, 1, false,true);
                        }
                    }
                }
                else
                {
                    nod = bnd.GetNodes(fem.GetAreaCrd(elt.Typ, EFEDofType.Ro),EFEDofType.Ro,null,(bnd.Smp.Sup.Count == dim) ? load.Side : EEdgeSide.Left);

                    for (int c = 0; c < nod.Count; c++)
                    {
                        int cIdx = elt.Nod[EFEDofType.Ro][nod[c]].Str;
                        // Both accumulators are reset per node, because the integration over the
                        // segment nodes sums into them.
                        locLdCmp.Init(0.0);
                        globLdCmp.Init(0.0);
                        for (int i = 0; i < bnd.Smp.Nod.Length; i++)
                        {
                            //get scaling term
                            double scaler = Lagrange.IntTriAnlNxN(bnd.Smp.Nod.Length - 1, c, deg, i, 1, bnd.Smp.Sze)
                                                    * sfa * scl;
                            // The shape function of node c is weighted against the linear function
                            // of segment node i over length Sze. In the axisymmetric case the
                            // result is multiplied by |r| taken from crd[0].
                            crd = Vec.CopyTo(elt.Crd[nod[i]], crd);
                            //area of rotation
                            scaler = (fCat == EDimensionality.Axisymmetric) ? scaler * Math.Abs(crd[0]) : scaler;
                            //scaling back as crd is in (local) model scale
                            locLdCmp = Vec.CopyTo(Vec.Multiply((load.CoordinateSystem == ECoordinateSystem.Global) ? load.GetValue(Vec.Multiply(crd, rsl)) : Vec.VecMul(load.GetValue(Vec.Multiply(crd, rsl)), lcs, ref locLdCmp, 0, -1, false), scaler), locLdCmp);
                            globLdCmp = Vec.Plus(globLdCmp, locLdCmp);
                        }
                        //add one full vector to RHS
                        Vec.Add(RE, globLdCmp, cIdx, 1e-16, false, 1.0);
                    }
                }
            }
        }


        /// <summary>
        /// Adds all nodal load components to the right hand side of the equation and performs consitency check
        /// Discretization of load components is peformed using finite element shape functions
        /// </summary>
        public static void FormLoadStaticAnl(CoordList BE, Dictionary<FENode, Dictionary<DSimplex, int[]>> BBsta, Dictionary<int, double> RE, D2Domain dom, SynevanFeature bndTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, int[,] dfm, G2FEM fem, SynevanParameters info)
        {
            // variable declaration and inialization
            int dim = fem.Mesh.Dim;

            Load load = bndTyp as Load;
            double rsl = 1 / Tables.SclFct["Length"];
            double loadInfluence = Tables.SafFct[EDAType.Load][load.LoadType][load.LoadCategory];
            // The factor is the partial factor of the load times the unit scale of each rotation
            // dof, as formed by FormLoadScaling.
            double[] scaleFactor = Vec.Multiply(FormLoadScaling(load, dof[EFEDofType.Ro], Tables.SclFct), loadInfluence);

            //Get number of components
            int cnt = dof[EFEDofType.Ro].Count;
            double[] globLdCmp = new double[cnt];

            double[] tmpCrd = null;
            double[][] lcs = null;
            double[][] ldPts = null;
            double[][] trn = null;
            double[] locLdCmp = new double[dim];

            //for all distributed features perform load vector calculation
            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {

                G2FElement elt = bnd.Elt as G2FElement;
                List<double[]> coordAre = fem.GetAreaCrd(elt.Typ, EFEDofType.Ve);
                // tmpSup restricts node and coordinate extraction to the area coordinates that are
                // fixed on this boundary simplex.
                List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);
                List<int> nod = bnd.GetNodes(coordAre, EFEDofType.Ve, tmpSup, EEdgeSide.Left);

                //relocalize array coordinates and nodes
                ldPts = bnd.ToMatrix(dim, coordAre, EFEDofType.Ve, null, tmpSup).CopyTo(ref ldPts, 0, -1, 0, -1, false);
                // The centroid of the boundary nodes, converted to physical length, is where the
                // load LCS is evaluated.
                tmpCrd = Vec.Multiply(ldPts.Average(ref tmpCrd, 0, ldPts.Length, 0, 0), rsl);

                //compute LCS of simplex
                lcs = load.FormLCS(dim, tmpCrd.ToPoint());
                trn = Stress.FormTransformMatrix(dom.Shp is Edge ? (dom.Shp as Edge).FormLCS(dim, tmpCrd.ToPoint(), true, true) : lcs, ECoordinateSystem.Global, dim, EFEDofType.Ve, dof[EFEDofType.Ve], dfm, true);

                for (int c = 0; c < nod.Count; c++)
                {
                    G2FENode nd = (G2FENode)elt.Nod[EFEDofType.Ve][nod[c]];
                    // ldPts[c] is paired with nod[c], so both must come from the same node order
                    // of GetNodes and ToMatrix.
                    locLdCmp = Vec.Multiply(Vec.CopyTo(ldPts[c], locLdCmp), rsl);
                    int cIdx = nd.Str;
                    //read: calcualte nodal load in local cs and rotate it into GCS
                    globLdCmp = load.CoordinateSystem == ECoordinateSystem.Global ? load.GetValue(locLdCmp) : Vec.VecMul(load.GetValue(locLdCmp), lcs, ref globLdCmp, 0, -1, false);
                    globLdCmp = Vec.Multiply(globLdCmp, scaleFactor);


                    //now add to RHS
                    for (int nf = 0; nf < dim; nf++)
                    {
                        //add index of node array, check if already created
                        if (!BBsta.ContainsKey(nd))
                            BBsta[nd] = new Dictionary<DSimplex, int[]>();

                        if (!BBsta[nd].ContainsKey(bnd.Smp))
                            BBsta[nd][bnd.Smp] = Vec.Init(new int[dim], -1);


                        //accumulate nodal forces that do not contain rotations but translated lines along each farce arm
                        if (BBsta[nd][bnd.Smp][nf] == -1)
                        {
                            // The row index is recorded in BBsta before BE.Add, so that RE and any
                            // later support constraint on this node, simplex and direction refer
                            // to the same row.
                            BBsta[nd][bnd.Smp][nf] = BE.NumRow;
                            BE.Add(trn[nf], BBsta[nd][bnd.Smp][nf], cIdx, 1e-16, 1, true);
                        }
                        int cIdx_ = BBsta[nd][bnd.Smp][nf];
                        // Forces accumulate on the shared row, so a second load on the same node
                        // and simplex adds to the first.
                        Vec.Add(RE, globLdCmp[nf], cIdx_, 1e-16, false);
                    }
                }
            }
        }


        /// <summary>
        /// Adds all nodal load components to the right hand side of the equation and performs consitency check
        /// Discretization of load components is peformed using finite element shape functions
        /// </summary>
        public static void FormLoadKinematicAnl(Dictionary<int, double> RE, D2Domain dom, SynevanFeature bndTyp, EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, int[,] dfm, G2FEM fem, SynevanParameters info)
        {
            // variable declaration and inialization
            int dim = fem.Mesh.Dim;
            EDimensionality fCat = fem.Info.Dimensionality;
            // The degree is fixed at 2 for this analytical integration, independent of
            // KinematicInterpolation.
            int deg = 2;
            Load load = bndTyp as Load;
            double rsl = 1 / Tables.SclFct["Length"];
            double loadInfluence = Tables.SafFct[EDAType.Load][load.LoadType][load.LoadCategory];
            double[] scaleFactor = Vec.Multiply(FormLoadScaling(load, dof[EFEDofType.Ro], Tables.SclFct), loadInfluence);

            //Get number of components
            int cnt = dof[EFEDofType.Ro].Count;
            double[] ldTemp = new double[cnt];
            double[] dCmp = new double[cnt];
            double[] tmpCrd = null;
            double[][] lcs = null;
            double[][] crdMat = null;
            double[] crd = new double[dim];

            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt = bnd.Elt as G2FElement;
                List<double[]> coordAre = fem.GetAreaCrd(elt.Typ, EFEDofType.Ro);
                List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);
                List<int> nod = bnd.GetNodes(coordAre, EFEDofType.Ro, tmpSup, EEdgeSide.Left);
                crdMat = bnd.ToMatrix(dim, coordAre, EFEDofType.Ro, null, tmpSup).CopyTo(ref crdMat, 0, -1, 0, -1, false);
                
                //relocalize array coordinates and nodes
                tmpCrd = Vec.Multiply(crdMat.Average(ref tmpCrd, 0, crdMat.Length, 0, 0), rsl);

                lcs = load.FormLCS(dim, tmpCrd.ToPoint());

                for (int c = 0; c < nod.Count; c++)
                {
                    var nIdx = elt.Nod[EFEDofType.Ro][nod[c]].Str;

                    //calculate nodal load
                    ldTemp.Init(0.0);
                    // l runs up to dom.Lvl inclusive, so crdMat must hold at least dom.Lvl + 1
                    // rows. The load is taken as linear between these points.
                    for (int l = 0; l <= dom.Lvl; l++)
                    {
                        crd = Vec.CopyTo(crdMat[l], crd);

                        //get scaling term
                        double scaler = Lagrange.IntTriAnlNxN(dom.Lvl, c, deg, l, 1, bnd.Smp.Sze);
                        //area of rotation
                        scaler = (fCat == EDimensionality.Axisymmetric) ? scaler * Math.Abs(crd[0]) : scaler;
                        //needs scaling back as crd is in (local) model scale
                        dCmp = Vec.CopyTo(Vec.Multiply(Vec.Multiply((load.CoordinateSystem == ECoordinateSystem.Global) ? load.GetValue(Vec.Multiply(crd, rsl)) : Vec.VecMul(load.GetValue(Vec.Multiply(crd, rsl)), lcs, ref dCmp, 0, -1, false), scaleFactor), scaler), dCmp);
                        ldTemp = Vec.Plus(ldTemp, dCmp);
                    }
                    //add one full vector to RHS
                    Vec.Add(RE, ldTemp, nIdx, 1e-16, false, 1.0);
                }
            }
        }

        /// <summary>
        /// Adds all nodal load components to the right hand side of the equation and performs consitency check
        /// Discretization of load components is peformed using finite element shape functions
        /// </summary>
        public static void FormLoadKinematicNum(Dictionary<int, double> RE, D2Domain dom, SynevanFeature bndTyp, EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, int[,] dfm, G2FEM fem, SynevanParameters info)
        {
            // variable declaration and inialization
            int dim = fem.Mesh.Dim;
            int deg = fem.Info.KinematicInterpolation;
            EDimensionality fCat = fem.Info.Dimensionality;

            double[] dCmp = new double[dim];
            double[] tmpCrd = null;
            List<double[]> tmpCrd2 = null;

            Load load = bndTyp as Load;
            double rsl = 1 / Tables.SclFct["Length"];
            double loadInfluence = Tables.SafFct[EDAType.Load][load.LoadType][load.LoadCategory];
            double[] scaleFactor = Vec.Multiply(FormLoadScaling(load, dof[EFEDofType.Ro], Tables.SclFct), loadInfluence);

            //Get number of components
            int cnt = dof[EFEDofType.Ro].Count;
            double[] ldTemp = new double[cnt];
            double[] globLdCmp = new double[cnt];
            double[] cntCrd = null;
            double[][] lcs = null;
            double[,] coordMatt = null;

            //Integrate all nodal values with numerical integration at the cost of accuracy
            List<double[]> ePts = Lagrange.GetAreaCrd(dom.Lvl, deg);
            // tmpCrd receives the weights and tmpCrd2 the natural coordinates of a rule of order
            // deg + 2 on the segment.
            Integration.GetPoints(0, dom.Lvl, deg + 2, ref tmpCrd, ref tmpCrd2);

            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt = bnd.Elt as G2FElement;
                List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);

                List<int> nod = bnd.GetNodes(fem.GetAreaCrd(elt.Typ, EFEDofType.Ro), EFEDofType.Ro, tmpSup, EEdgeSide.Left);

                //relocalize array coordinates and nodes
                coordMatt = bnd.ToMatrix(dim, fem.GetAreaCrd(elt.Typ, EFEDofType.Le), EFEDofType.Le, null, tmpSup);
                // Geometry is taken from the Le nodes, while loads are distributed to the Ro
                // nodes.
                cntCrd = Vec.Multiply(coordMatt.Average(ref cntCrd, 0, coordMatt.GetLength(0), 0, 0), rsl);

                //compute LCS of simplex
                lcs = load.FormLCS(dim, cntCrd.ToPoint());


                for (int c = 0; c < nod.Count; c++)
                {
                    var nIdx = elt.Nod[EFEDofType.Ro][nod[c]].Str;

                    //calculate nodal load
                    ldTemp.Init(0.0);

                    // The bound keeps l inside ePts when dom.Lvl + 1 exceeds the number of
                    // interpolation points.
                    for (int l = 0; l < Math.Min(dom.Lvl + 1, ePts.Count); l++)
                    {
                        // Each Gauss point contributes weight × Sze × shape of node c × linear
                        // shape of point l.
                        for (int i = 0; i < tmpCrd.Length; i++)
                        {
                            //transformation of natural coordinates into physical global x,y-coordinates,
                            dCmp = coordMatt.MatMul(tmpCrd2[i], ref dCmp, 0, -1, true);

                            //get scaling term
                            double scaler = tmpCrd[i] * bnd.Smp.Sze
                                                * Lagrange.TriAreSingle(dom.Lvl, deg, tmpCrd2[i], ePts[c])
                                                * Lagrange.TriAreSingle(dom.Lvl, 1, tmpCrd2[i], ePts[l]);

                            //area of rotation
                            scaler = (fCat == EDimensionality.Axisymmetric) ? scaler * Math.Abs(dCmp[0]) : scaler;
                            //needs scaling back as crd is in (local) model scale
                            globLdCmp = Vec.Multiply(Vec.Multiply((load.CoordinateSystem == ECoordinateSystem.Global) ? load.GetValue(Vec.Multiply(dCmp, rsl)):Vec.VecMul(load.GetValue(Vec.Multiply(dCmp, rsl)), lcs, ref globLdCmp, 0, -1, false), scaleFactor), scaler);
                            ldTemp = Vec.Plus(ldTemp, globLdCmp);
                        }
                    }

                    //add one full vector to RHS
                    Vec.Add(RE, ldTemp, nIdx, 1e-16, false, 1.0);

                }
            }
        }

        /// <summary>
        /// Adds the prescribed displacements and rotations of a plate boundary condition
        /// on simplicial nodes to the constraint arrays
        /// </summary>
        /// <param name="BB">The constraint array for prescribed values</param>
        /// <param name="BR">The constraint array for released values</param>
        /// <param name="RB">The prescribed value vector</param>
        /// <param name="dom">The current domain</param>
        /// <param name="bndTyp">The current boundary feature</param>
        /// <param name="dof">The dof dictionary</param>
        /// <param name="dfm">The dof map</param>
        /// <param name="fem">The fem object</param>
        /// <param name="info">The parameters</param>
        public static void FormPlateBCAnl(CoordList BB, CoordList BR, Dictionary<int, double> RB, D2Domain dom, SynevanFeature bndTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, int[,] dfm, G2FEM fem, SynevanParameters info)
        {
            int dim = fem.Mesh.Dim;
            PlateBC plate = bndTyp as PlateBC;
            int cnt = dof[EFEDofType.Ro].Count;
            double[] diag = new double[cnt];
            double[][] lcsNod = Jag.NewDoubleJagged(dim, dim);
            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt = bnd.Elt as G2FElement;
                // Only the first PlateOutput element of the domain is linked, and its Po node c
                // receives the row index of boundary node c.
                G2FElement tElt = (fem.Elt.ContainsKey(dom) && fem.Elt[dom].ContainsKey(EFEType.PlateOutput))?fem.Elt[dom][EFEType.PlateOutput].First() as G2FElement:null;
                lcsNod = elt.Crd.FormLCS(true);
                List<double[]> coordAre = fem.GetAreaCrd(elt.Typ, EFEDofType.Ro);
                List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);
                List<int> nod = bnd.GetNodes(coordAre, EFEDofType.Ro, tmpSup, EEdgeSide.Left);

                for (int c = 0; c < nod.Count; c++)
                {
                    //get nodal line index
                    var nIdx = elt.Nod[EFEDofType.Ro][nod[c]].Str;
                    if(tElt!=null)
                       tElt.Nod[EFEDofType.Po][c].Str = nIdx;

                    //get prescribed value from plate type and location
                    diag = plate.GetValue(dim);
                    //either allways global directions unless there exit a L value for that direction
                    for (int d = 0; d < cnt; d++)
                    {
                        // double.MaxValue means the direction is free and gets no row.
                        // double.MinValue sends the row to BB with no RB entry. Any other value
                        // sends the row to BR with that value in RB.
                        if (diag[d] != double.MaxValue)
                        {
                            //set also the R
                            CoordList tMat = diag[d] != double.MinValue ? BR : BB;
                            // A value row scales translations by the length factor (d < dim) and
                            // leaves the rotation, the last component, unscaled. For example, 0.01
                            // with a length factor of 1000 is stored as 10.
                            if (diag[d]!=double.MinValue)
                               Vec.Add(RB, diag[d]*(d < dim ? Tables.SclFct["Length"] : 1), tMat.NumRow, 0.0,false);
                            //pass on direct values
                            if (plate.CoordinateSystem == ECoordinateSystem.Global|| d == cnt - 1)
                            {
                                // A global system, or the rotation component, constrains dof nIdx
                                // + d directly with a unit coefficient. Otherwise row d of the
                                // node LCS spans the translational dofs starting at nIdx.
                                tMat.Add(1, tMat.NumRow, nIdx+ d, 1e-12, true);
                            }
                            else
                            {
                                //non diagonal values off diagonal element
                                tMat.Add(lcsNod[d], tMat.NumRow, nIdx, 1e-12, 1, true);
                            }
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Adds all tangential joint forces to the right hand side
        /// </summary>
        public static void FormShearJointStatic(Dictionary<int, double> RE, D2Domain dom, SynevanFeature bndTyp, EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, int[,] dfm, G2FEM fem, SynevanParameters info, double[] spwp)
        {
            // Without a pore pressure vector there are no joint forces.
            if (spwp == null)
                return;
            EDimensionality cat = fem.Info.Dimensionality;
            int dim = fem.Mesh.Dim;
            
            //for all elements create local cs, get the variables and create the tangential inner forces
            double[][] lcs = null;
            double[][] coordMat = null;

            //define joint forces
            double[] ldTemp = new double[dim];
            double[] globLdCmp = new double[dim];

            //create call stack for each element
            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt = bnd.Elt as G2FElement;
                List<double[]> coordAre = fem.GetAreaCrd(elt.Typ, EFEDofType.Ve);
                List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);
                List<int> nod = bnd.GetNodes(coordAre, EFEDofType.Ve, tmpSup, EEdgeSide.Left);

                //equivalent to transposed computation
                coordMat = femTyp == EFEType.Continuum ? bnd.ToMatrix(dim, coordAre, EFEDofType.Ve, null, tmpSup).CopyTo(ref coordMat, 0, -1, 0, -1, false):bnd.Smp.ToJagged(null,true);
       
                //create normal vector for each boundary segment
                lcs = G2Extensions.CheckOrientation(bnd.Smp.ToJagged(null, true).FormLCS(false), elt, bnd.Smp.Cnt).Rotate(true);
             
                //transform fluid pressure to tension, scale with nodal segments, add nodes to globLdCmp and create RE
                for (int c = 0; c < nod.Count; c++)
                {
                    // The RHS index is the first rotation node of the joint found on this line at
                    // the node's coordinates, not the continuum node itself.
                    G2FENode nd = elt.Nod[EFEDofType.Ve][nod[c]] as G2FENode;
                    //get corresponding joint if any for the line
                    int cIdx = G2FElementStatic.FindJoint(elt, fem.SmpDic[bnd.Smp], nd.Crd).Nod[EFEDofType.Ro][0].Str;

                    //compute inner forces in normal direction
                    double[] pres = G2FElementStatic.GetVarValue(elt, spwp, fem.Mesh.Dim, fem, EFEType.Continuum, EFEDofType.Uw, EFEDofType.Ve, -1, null, null, coordMat[c], null, EElementFamily.TRI, -1);
                    ldTemp.Init(0.0);

                    // Only the tangential component is loaded. Half the segment size goes to each
                    // end node, so p = 10 and Sze = 2 give -10 before the axisymmetric |r| and the
                    // stress scale.
                    ldTemp[1] += pres == null ? 0 : -0.5 * pres[0] * bnd.Smp.Sze*((cat==EDimensionality.Axisymmetric) ? Math.Abs(bnd.Smp.Cnt[0]) : 1) * Tables.SclFct["Stress"];

                    //transform local coordinates into global ones and add one full vector to RHS
                    Vec.Add(RE, Vec.VecMul(ldTemp, lcs, ref globLdCmp, 0, -1, false), cIdx, 1e-16, false, 1.0);
                }
            }
        }

        /// <summary>
        /// Adds all tangential joint forces to the right hand side
        /// </summary>
        public static void FormShearJointKinematic(Dictionary<int, double> RE, D2Domain dom, SynevanFeature bndTyp, EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, int[,] dfm, G2FEM fem, SynevanParameters info, double[] spwp)
        {
            if (spwp == null)
                return;
            
            int dim = fem.Mesh.Dim;
            EDimensionality cat = fem.Info.Dimensionality;
            // Only FiniteElementDisplacement uses numerical integration with
            // KinematicInterpolation. All other codes use the analytical rule of degree 2 on the
            // Lvl + 1 boundary points.
            bool numFlag = !(fem.Info.ElementCode == EFECode.FiniteElementDisplacement);
            int deg = numFlag?2:fem.Info.KinematicInterpolation;
            
            double[] intCrd = new double[dim];
            double[] tmpCrd = null;
            double[] ldTemp = new double[dim];
            double[] ldCmp = new double[dim];
            double[] locLdCmp = new double[dim];

            double[][] lcs = null;
            double[][] coordMat = null;
            double[][] coordMatN = null;
            List<double[]> tmpCrd2=null;

            //Integrate all nodal values with numerical integration at the cost of accuracy
            List<double[]> rrr = Lagrange.GetAreaCrd(dom.Lvl, deg);
            Integration.GetPoints(0, dom.Lvl, deg + 2, ref tmpCrd, ref tmpCrd2);

            List<int> nd=null;

            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt = bnd.Elt as G2FElement;
                List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);

                nd = bnd.GetNodes(fem.GetAreaCrd(elt.Typ, EFEDofType.Ro), EFEDofType.Ro, tmpSup, EEdgeSide.Left);
                coordMat = femTyp == EFEType.Continuum ? bnd.ToMatrix(dim, fem.GetAreaCrd(elt.Typ, EFEDofType.Ro), EFEDofType.Ro, null, tmpSup).ToJagged(false) : bnd.Smp.ToJagged(null, true);
                coordMatN = femTyp == EFEType.Continuum ? bnd.ToMatrix(dim, fem.GetAreaCrd(elt.Typ, EFEDofType.Le), EFEDofType.Le, null, tmpSup).ToJagged(false) : bnd.Smp.ToJagged(null, true);
                
                //create normal vector for each boundary segment
                lcs = G2Extensions.CheckOrientation(bnd.Smp.ToJagged(null, true).FormLCS(false), elt, bnd.Smp.Cnt).Rotate(true);

                //find inner actions
                for (int c = 0; c < nd.Count; c++)
                {
                    var nIdx = ((G2FENode)elt.Nod[EFEDofType.Ro][nd[c]]).Str;

                    //initialize
                    ldTemp.Init(0.0);

                    for (int l = 0; l <= dom.Lvl; l++)
                    {
                        if (numFlag)
                        {
                            ldCmp.Init(0.0);
                            //get variable - we dont count on variable passing, so line length value zero
                            double[] val = G2FElementStatic.GetVarValue(elt, spwp, fem.Mesh.Dim, fem, EFEType.Continuum, EFEDofType.Uw, EFEDofType.Ro, -1, null, null, coordMat[l], null, EElementFamily.TRI, -1);
                            // A null value from GetVarValue counts as zero pressure.
                            ldCmp[1] += val == null ? 0 : val[0];

                            double scl = Lagrange.IntTriAnlNxN(dom.Lvl, c, deg, l, 1, bnd.Smp.Sze)
                                        * Tables.SclFct["Stress"];

                            //needs scaling back as crd is in (local) model scale
                            scl = (cat == EDimensionality.Axisymmetric) ? scl * Math.Abs(coordMat[l][0]) : scl;
                            locLdCmp = Vec.Multiply(Vec.VecMul(ldCmp, lcs, ref locLdCmp, 0, -1, false), scl);
                            ldTemp = Vec.Plus(ldTemp, locLdCmp);
                        }
                        else
                        {
                            for (int i = 0; i < tmpCrd.Length; i++)
                            {
                                ldCmp.Init(0.0);
                                intCrd = coordMatN.MatMul(tmpCrd2[i], ref intCrd, 0, -1, true);
                                //get variable - we dont count on variable passing, so line length value zero
                                double[] val = G2FElementStatic.GetVarValue(elt, spwp, fem.Mesh.Dim, fem, EFEType.Continuum, EFEDofType.Uw, EFEDofType.Ro, -1, null, null, intCrd, null, EElementFamily.TRI, -1);
                                ldCmp[1] += val == null ? 0 : val[0];

                                double scaler = tmpCrd[i] * bnd.Smp.Sze
                                                * Lagrange.TriAreSingle(dom.Lvl, deg, tmpCrd2[i], rrr[c])
                                                * Lagrange.TriAreSingle(dom.Lvl, 1, tmpCrd2[i], rrr[l])
                                                * Tables.SclFct["Stress"];

                                //needs scaling back as crd is in (local) model scale
                                scaler = (cat == EDimensionality.Axisymmetric) ? scaler * Math.Abs(intCrd[0]) : scaler;

                                locLdCmp = Vec.Multiply(Vec.VecMul(ldCmp, lcs, ref locLdCmp, 0, -1, false), scaler);
                                ldTemp = Vec.Plus(ldTemp, locLdCmp);
                            }
                        }
                    }

                    //add one full vector to RHS
                    Vec.Add(RE, ldTemp, nIdx, 1e-16, false, 1.0);
                }

            }
        }


        /// <summary>
        /// Adds the support constraints and the pore pressure contributions of supports
        /// for kinematic elements
        /// </summary>
        public static void FormSupportKinematic(CoordList BB, Dictionary<int, double> RE, Dictionary<int, double> RB, D2Domain dom, SynevanFeature bndTyp, EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, int[,] dfm, G2FEM fem, SynevanParameters info, double[] spwp)
        {
            int dim = fem.Mesh.Dim;
            EDimensionality cat = fem.Info.Dimensionality;
            bool numFlag = !(fem.Info.ElementCode == EFECode.FiniteElementDisplacement);
            int deg = numFlag?2:fem.Info.KinematicInterpolation;
            Support sup=bndTyp as Support;
            
            double[] intCrd = new double[dim];
            double[] tmpCrd = null;
            List<double[]> tmpCrd2=null;
            double[] sVal=new double[dim];
            double[] ldTemp = new double[dim];
            double[] ldCmp = new double[dim];
            double[] locLdCmp = new double[dim];
            double[] cntCrd = null;

            double[][] lcsNod = null;
            double[][] coordMat = null;
            double[][] coordMatN = null;
            double[][] trn = null;

            //Integrate all nodal values with numerical integration at the cost of accuracy
            List<double[]> rrr = Lagrange.GetAreaCrd(dom.Lvl, deg);
            Integration.GetPoints(0, dom.Lvl, deg + 2, ref tmpCrd, ref tmpCrd2);
                
            List<int> nd=null ;
            HashSet<G2FENode> tHs = new HashSet<G2FENode>();
            
            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt = bnd.Elt as G2FElement;

                // For a joint on a simplex with two support entries and refinement above 0, all of
                // the joint's rotation nodes are constrained, and no pore-pressure load is added.
                bool twnFlag = elt is G2FEJoint && bnd.Smp.Sup.Count == 2 && dom.Lvl > 0;

                //relocalize array coordinates and nodes
                if (twnFlag)
                {
                    nd = new List<int>();
                    for (int n = 0; n < elt.Nod[EFEDofType.Ro].Length; n++)
                        nd.Add(n);
                    coordMat = elt.Crd;
                }
                else
                {
                    List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);
                    nd = bnd.GetNodes(fem.GetAreaCrd(elt.Typ, EFEDofType.Ro), EFEDofType.Ro, tmpSup, EEdgeSide.Left);
                    coordMat = femTyp == EFEType.Continuum ? bnd.ToMatrix(dim, fem.GetAreaCrd(elt.Typ, EFEDofType.Ro), EFEDofType.Ro, null, tmpSup).ToJagged(false) : bnd.Smp.ToJagged(null, true);
                    coordMatN = femTyp == EFEType.Continuum ? bnd.ToMatrix(dim, fem.GetAreaCrd(elt.Typ, EFEDofType.Le), EFEDofType.Le, null, tmpSup).ToJagged(false) : bnd.Smp.ToJagged(null, true);
                }
                
                // The support LCS is evaluated at the segment centroid divided by the mesh scale
                // factor, not converted with the length scale.
                cntCrd=Vec.Divide(coordMat.Average(ref cntCrd, 0, coordMat.Length, 0, 0), fem.Mesh.SclFct);
                lcsNod = sup.FormLCS(dim, cntCrd.ToPoint(),true);

                //apply input onto all nodes
                trn = Stress.FormTransformMatrix(lcsNod, ECoordinateSystem.Local, dim, EFEDofType.Ro, null, null, true);

                //creat outer loop for each element and their input-input values
                for (int c = 0; c < nd.Count; c++)
                {
                    G2FENode nd_ = (G2FENode)elt.Nod[EFEDofType.Ro][nd[c]];

                    var nIdx = nd_.Str;
                    //add all non empty lines values to the vector B and make a loop
                    if (!tHs.Contains(nd_))
                    {
                        sVal = sup.GetValue(coordMat[c]);
                        //now add into B and R arrays
                        for (int dir = 0; dir < dim; dir++)
                        {
                            // For supports, double.MaxValue marks a fixed direction that needs a
                            // constraint row. FormPlateBCAnl reads the same marker the other way
                            // round: there it means the direction is free.
                            if (sVal[dir] == double.MaxValue)
                            {
                                // With relaxation the RB value is 1 - RelaxationFactor; otherwise
                                // double.MinValue is stored as the marker.
                                Vec.Add(RB, sup.UseRelaxation == EYesNo.Yes ? 1 - sup.RelaxationFactor : double.MinValue, BB.NumRow, double.NegativeInfinity, true);
                                BB.Add(trn[dir], BB.NumRow, nIdx, 1e-12, 1, true);
                            }
                        }

                        // tHs makes sure a node shared by two boundary segments gets its
                        // constraint rows only once. The pore-pressure part below is added once
                        // per segment, because each segment integrates its own length.
                        tHs.Add(nd_);
                    }
               
                    // Impermeable shapes get no pore-pressure load. coordMatN is used only on this
                    // path, where twnFlag is false and it has just been set.
                    if(!twnFlag && !(elt.Dom as D2Domain).Shp.Impermeable())
                    {
                        //initialize
                        ldTemp.Init(0.0);
                        for (int l = 0; l <= dom.Lvl; l++)
                        {
                            //in case of residual flows use q instead of v
                            bool resFlag = ((Dictionary<Type, object>)dom.Shp.Features).ContainsKey(typeof(FlowBC)) && (dom.Shp.FeatureOfType<FlowBC>().Type == EFlowBCType.ResidualFluidFlow || dom.Shp.FeatureOfType<FlowBC>().Type == EFlowBCType.ResidualStructureFlux);
                            if(numFlag)
                            {
                                ldCmp.Init(0.0);      
                                //get variable - we dont count on variable passing, so line length value zero
                                double[] val = resFlag?ldCmp:G2FElementStatic.GetVarValue(elt, spwp, fem.Mesh.Dim, fem, EFEType.Continuum, EFEDofType.Uw, EFEDofType.Ro, -1, null,null,coordMat[l], null, EElementFamily.TRI, -1);
                                // The sign is the opposite of FormShearJointKinematic: here the
                                // pressure enters the second component as -val[0].
                                ldCmp[1] += val == null ? 0 : -val[0];

                                double scl = Lagrange.IntTriAnlNxN(dom.Lvl, c, deg, l, 1, bnd.Smp.Sze)
                                            * Tables.SclFct["Stress"];

                                //needs scaling back as crd is in (local) model scale
                                scl = (cat == EDimensionality.Axisymmetric) ? scl * Math.Abs(coordMat[l][0]) : scl;
                                locLdCmp = Vec.Multiply(Vec.VecMul(ldCmp, lcsNod, ref locLdCmp, 0, -1, false), scl);
                                ldTemp = Vec.Plus(ldTemp, locLdCmp);
                            }
                            else
                                for (int i = 0; i < tmpCrd.Length; i++)
                                {
                                    ldCmp.Init(0.0);
                                    intCrd = coordMatN.MatMul(tmpCrd2[i], ref intCrd, 0, -1, true);
                                    //get variable - we dont count on variable passing, so line length value zero
                                    double[] val = resFlag?ldCmp:G2FElementStatic.GetVarValue(elt, spwp, fem.Mesh.Dim, fem, EFEType.Continuum, EFEDofType.Uw, EFEDofType.Ro, -1, null,null,intCrd, null, EElementFamily.TRI, -1);
                                    ldCmp[1] += val==null?0:-val[0];

                                    double scaler = tmpCrd[i] * bnd.Smp.Sze
                                                    * Lagrange.TriAreSingle(dom.Lvl, deg, tmpCrd2[i], rrr[c])
                                                    * Lagrange.TriAreSingle(dom.Lvl, 1, tmpCrd2[i], rrr[l])
                                                    * Tables.SclFct["Stress"];
                                    //needs scaling back as crd is in (local) model scale
                                    scaler = (cat == EDimensionality.Axisymmetric) ? scaler * Math.Abs(intCrd[0]) : scaler;

                                    locLdCmp = Vec.Multiply(Vec.VecMul(ldCmp, lcsNod, ref locLdCmp, 0, -1, false), scaler); 
                                    ldTemp = Vec.Plus(ldTemp, locLdCmp);
                                }
                        }

                        //add one full vector to RHS
                        Vec.Add(RE, ldTemp, nIdx, 1e-16, false, 1.0);
                    }
                }

            }
        }

        /// <summary>
        /// Adds the support constraints and the pore pressure contributions of supports
        /// for static (stress based) elements
        /// </summary>
        public static void FormSupportStatic(CoordList BE, CoordList BB, Dictionary<FENode, Dictionary<DSimplex, int[]>> BBsta, Dictionary<int, double> RE, Dictionary<int, double> RB, D2Domain dom, SynevanFeature bndTyp, EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, int[,] dfm, G2FEM fem, SynevanParameters info, double[] spwp)
        {
            int dim = fem.Mesh.Dim;
            Support sup = bndTyp as Support;
            double[] sVal=new double[dim];
            double[] ldTemp = new double[dim];
            double[] cntCrd = null;

            double[][] lcsNod = null;
            double[][] coordMat = null;
            double[][] trn = null;
            double[][] rnTrn=null;

            //create call stack for each element
            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                
                G2FElement elt=bnd.Elt as G2FElement;

                bool twnFlag = elt is G2FEJoint && bnd.Smp.Sup.Count == 2 && dom.Lvl>0;

                List<double[]> coordAre = fem.GetAreaCrd(elt.Typ, EFEDofType.Ve);
                    
                List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);
                List<int> nod = bnd.GetNodes(coordAre, EFEDofType.Ve, tmpSup, EEdgeSide.Left);

                //equivalent to transposed computation
                coordMat = femTyp == EFEType.Continuum ? bnd.ToMatrix(dim, coordAre ,EFEDofType.Ve, null, tmpSup).CopyTo(ref coordMat,0,-1,0,-1, false) :bnd.Smp.ToJagged(null,true);
                cntCrd = Vec.Divide(coordMat.Average(ref cntCrd, 0, coordMat.Length, 0, 0), fem.Mesh.SclFct);
                lcsNod = sup.FormLCS(dim, cntCrd.ToPoint(), false);

                //apply input onto all nodes
                rnTrn = Stress.FormTransformMatrix(lcsNod, ECoordinateSystem.Local, dim, EFEDofType.Ro, null,null, true);
                trn = Stress.FormTransformMatrix(lcsNod, ECoordinateSystem.Local, dim, EFEDofType.Ve, dof[EFEDofType.Ve], dfm, true);

                if (twnFlag)
                {
                    int cIdx = elt.Nod[EFEDofType.Ro][0].Str;
                    // In 2D this swaps entries 0 and 1 of both sVal and rnTrn, so that sVal[j]
                    // stays paired with rnTrn[j].
                    sVal = Vec.SwapValues(sup.GetValue(cntCrd), dim - 1, 0);
                    rnTrn = Dense.SwapRows(rnTrn, dim - 1, 0);
                    for (int j = 0; j < dim; j++)
                    {
                        if (sVal[j] == double.MaxValue)
                        {
                            Vec.Add(RB, sup.UseRelaxation == EYesNo.Yes ? 1 - sup.RelaxationFactor : double.MinValue, BB.NumRow, double.NegativeInfinity, true);
                            BB.Add(rnTrn[j], BB.NumRow, cIdx, 1e-12, 1, true);
                        }
                    }
                }
                else
                {
                    //transform input to local coordinates and add all nodal values
                    for (int c = 0; c < nod.Count; c++)
                    {
                        G2FENode nd = elt.Nod[EFEDofType.Ve][nod[c]] as G2FENode; 

                        //add index of node array, check if already created
                        if (!BBsta.ContainsKey(nd))
                            BBsta[nd] = new Dictionary<DSimplex, int[]>();

                        if (!BBsta[nd].ContainsKey(bnd.Smp))
                            BBsta[nd][bnd.Smp] = Vec.Init(new int[dim], -1);

                        int cIdx = nd.Str;
                        sVal = sup.GetValue(coordMat[c]);

                        //compute inner forces in normal direction - initially no mobilized shear strenght is considered
                        ldTemp.Init(0.0);
                        // Pressure is read from spwp at the node's own coordinates. If the shape
                        // carries a residual-flow FlowBC, ldTemp, which was just zeroed, is used
                        // in its place, so no pressure reaches RE.
                        double[] pres = (((Dictionary<Type, object>)dom.Shp.Features).ContainsKey(typeof(FlowBC)) && (dom.Shp.FeatureOfType<FlowBC>().Type == EFlowBCType.ResidualFluidFlow || dom.Shp.FeatureOfType<FlowBC>().Type == EFlowBCType.ResidualStructureFlux))?ldTemp:G2FElementStatic.GetVarValue(elt, spwp, fem.Mesh.Dim, fem, EFEType.Continuum, EFEDofType.Uw, EFEDofType.Ve, -1, null, null, coordMat[c], null, EElementFamily.TRI, -1);
                        ldTemp[1] += pres==null?0:-pres[0];

                        for (int j = 0; j < dim; j++)
                        {
                            // BBsta is shared with FormLoadStaticAnl, and -1 marks a direction
                            // that has no BE row yet. A load and a support on the same node and
                            // simplex therefore write into one equilibrium row rather than two.
                            if (BBsta[nd][bnd.Smp][j] == -1)
                            {
                                BBsta[nd][bnd.Smp][j] = BE.NumRow;

                                BE.Add(trn[j], BBsta[nd][bnd.Smp][j], cIdx, 1e-16, 1, true);
                            }

                            // The pressure load uses the same BBsta row as the equilibrium rows,
                            // scaled to stress units, and is skipped on impermeable shapes.
                            if(!(elt.Dom as D2Domain).Shp.Impermeable())
                              Vec.Add(RE, ldTemp[j]  * Tables.SclFct["Stress"], BBsta[nd][bnd.Smp][j], 1e-16, false);
                                
                            if (sVal[j] == double.MaxValue)
                            {
                                // A vector of dim equal values is added at the new BB row, either
                                // 1 - RelaxationFactor or the double.MinValue marker.
                                Vec.Add(RB, Vec.Init(new double[dim], sup.UseRelaxation == EYesNo.Yes ? 1-sup.RelaxationFactor:double.MinValue), BB.NumRow, double.NegativeInfinity, true, 1.0);
                                // The BB column is the BE row index from BBsta, not a nodal dof,
                                // and its coefficient is -1. The support constraint acts on that
                                // equilibrium row.
                                BB.Add(rnTrn[j], BB.NumRow, BBsta[nd][bnd.Smp][j], 1e-12, -1, true);
                            }
                        }
                    }
                }
            }
        }
        
       /// <summary>
        /// Checks the matching of input per node - done hor help once iterations are runing to check if there are full outliers
        /// </summary>
        public static void CheckSupportStatic(List<double[]> Var, D2Domain dom, SynevanFeature bndTyp, EFEType femTyp, G2FEM fem)
        {
            int dim = fem.Mesh.Dim;
            Support sup = bndTyp as Support;
            double[] tmp = new double[dim];
            double[] locDisp = new double[dim];
            double[] sVal = new double[dim];
            double[] cntCrd = null;
            double[][] lcsNod = null;
            double[][] coordMat = null;
            double[] crd = new double[dim];

            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt = bnd.Elt as G2FElement;
                List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);
                //equivalent to transposed computation
                coordMat = femTyp == EFEType.Continuum ? bnd.ToMatrix(dim,fem.GetAreaCrd(elt.Typ, EFEDofType.Ve), EFEDofType.Ve, null, tmpSup).CopyTo(ref coordMat, 0, -1, 0, -1, false) : bnd.Smp.ToJagged(null, true);

                cntCrd = Vec.Divide(coordMat.Average(ref cntCrd, 0, coordMat.Length, 0, 0), fem.Mesh.SclFct);
                lcsNod = sup.FormLCS(dim, cntCrd.ToPoint(), false);

                //apply input onto all nodes
                foreach (FENode nd in elt.Nod[EFEDofType.Ro])
                {
                    // This loops over all rotation nodes of the element, not only those on the
                    // boundary segment.
                    int idx = nd.Str;
                    crd = Vec.Divide(nd.Crd, fem.Mesh.SclFct);
                    sVal = sup.GetValue(crd);
                    // Each vector in Var is changed in place. Components outside idx .. idx+dim-1
                    // are left untouched.
                    foreach (double[] Dis in Var)
                    {
                        //read: cValue = value read from vector u (cDisNod) is provided in global coordinates and
                        //needs to be transposed into the local coordinate system lcsNod
                        tmp = Vec.CopyTo(Dis, tmp, idx, idx + dim, -idx, 0.0, 1.0);
                        // The node's global displacement is rotated into the support LCS, the
                        // fixed components are zeroed, and the result is rotated back with the
                        // transpose. The free components survive unchanged only when lcsNod is
                        // orthonormal.
                        locDisp = Vec.VecMul(tmp, lcsNod, ref locDisp, 0, -1, false);
                        for (var i = 0; i < dim; i++)
                        {
                            // Example with an identity LCS and sVal = (MaxValue, 5): u = (0.3,
                            // 0.2) becomes (0, 0.2).
                            if (sVal[i] == double.MaxValue)
                            {
                                locDisp[i] = 0;
                            }
                        }
                        tmp = Vec.VecMul(locDisp, lcsNod, ref tmp, 0, -1, true);
                        //now transfer back (i.e. update v)
                        Vec.CopyTo(tmp, Dis, 0, dim, idx, 0.0, 1.0);
                    }
                }
            }
        }
        /// <summary>
        /// Marks the head dofs on the boundary of permeable supports as taken, without adding any
        /// row to B.
        /// </summary>
        public static void FormNoFlowBC(double[] S, double[] h, D2Domain dom, SynevanFeature bndTyp,
                                EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, 
                                G2FEM fem, SynevanParameters info,
                                Dictionary<int, int> NodBC)
        {
            Support sup = bndTyp as Support;

            int cnt = dof[EFEDofType.Uw].Count;
            
            //create call stack for each element
            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt = bnd.Elt as G2FElement;

                // The boundary is skipped only when both the material and the shape are
                // impermeable.
                if(elt.Mat.Drainage()!= EDrainage.Impermeable || !dom.Shp.Impermeable())
                {
                    List<double[]> coordAre = fem.GetAreaCrd(elt.Typ, EFEDofType.Uw);
                    List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);

                    List<int> nod = bnd.GetNodes(coordAre, EFEDofType.Uw, tmpSup, EEdgeSide.Left);

                    for (int c = 0; c < nod.Count; c++)
                    {
                        int cIdx = elt.Nod[EFEDofType.Uw][nod[c]].Str;
                        for (int l = 0; l < cnt; l++)
                        {
                            var nIdx = cIdx + l;

                            switch (sup.Type)
                            {
                                case ESupportType.Mixim:
                                    break;
                                case ESupportType.Expulsion:
                                    break;
                                case ESupportType.Boundary:
                                    break;

                                default:
                                    continue; 
                            }
                            // -1 only marks the head dof as taken. FormFlowBC and FormWaterTable
                            // skip marked indices, so a Mixim, Expulsion or Boundary support
                            // processed first blocks later head conditions on the same node.
                            NodBC[nIdx] = -1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes all nodal conditions according to flow values lying on flow elements
        /// </summary>
        public static void FormFlowBC(CoordList B, double[] S, double[] h, D2Domain dom, SynevanFeature bndTyp,
                                EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof,
                                G2FEM fem, SynevanParameters info, Dictionary<int, int> NodBC)
        {
            FlowBC flow = bndTyp as FlowBC;

            int cnt = dof[EFEDofType.Uw].Count;
            int dim = fem.Mesh.Dim;
            double[] bVal=new double[cnt];
            // Unboxing to double throws when the Gravity parameter is missing.
            double gravity = (double)(object)info.GetValue("Gravity");
            

            double[][] crd = null;

            //create call stack for each element
            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt = bnd.Elt as G2FElement;
                var mat = elt.Mat;
                if(mat.Drainage()!= EDrainage.Impermeable || !dom.Shp.Impermeable())
                {
                    List<double[]> coordAre = fem.GetAreaCrd(elt.Typ, EFEDofType.Uw);
                    List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);
                    List<int> nod = bnd.GetNodes(coordAre, EFEDofType.Uw, tmpSup, EEdgeSide.Left);


                    crd = bnd.ToMatrix(dim,coordAre,EFEDofType.Uw,null,tmpSup).CopyTo(ref crd,0,-1,0,-1,false);
                    //apply input onto all nodes
                    for (int c = 0; c < nod.Count; c++)
                    {
                        var nd = elt.Nod[EFEDofType.Uw][nod[c]];
                        var cIdx = nd.Str;

                        //compute unit weight of the fluid
                        double[] tst = Vec.Divide(nd.Crd, Tables.SclFct["Length"]);
                        // A hydraulic material supplies the fluid unit weight through "Gamma" at
                        // the node's physical coordinates; otherwise the gravity parameter is
                        // used.
                        double[] ppr = new[] {(object) mat != null && mat.Category == EMaterialCategory.Hydraulic
                            ? (double) mat.GetParameterValue("Gamma", tst, false)
                            : gravity};
                        // bVal[l] equal to double.MaxValue means no condition for that component.
                        bVal = flow.GetValue(crd[c], Tables.SclFct, ppr[0], null);

                        for (int l = 0; l < cnt; l++)
                        {
                            var nIdx = cIdx + l;
                            // Indices already in NodBC are skipped, so a boundary processed
                            // earlier for the same node wins. The result therefore depends on the
                            // order in which FormBoundary is called for the boundary features.
                            if (bVal[l] != double.MaxValue && !NodBC.ContainsKey(nIdx))
                            {
                                switch (flow.Type)
                                {
                                    // Piezometric only sets S and leaves NodBC untouched, so a
                                    // later boundary can still constrain the same dof.
                                    case EFlowBCType.Piezometric:
                                        S[nIdx] = 1.0;
                                        break;
                                    // Residual flow fixes the head with a unit row in B, stores
                                    // the value in h and marks the dof as taken.
                                    case EFlowBCType.ResidualFluidFlow:
                                    case EFlowBCType.ResidualStructureFlux:
                                        //add entry to B array
                                        B.Add(1, B.NumRow++, nIdx, 1e-12 , false);
                                        h[nIdx] = bVal[l];
                                        NodBC[nIdx] = -1;
                                        break;
                                    // FluidFlow only marks the dof, so later water table or flow
                                    // boundaries cannot constrain it.
                                    case EFlowBCType.FluidFlow:
                                        NodBC[nIdx] = -1;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds all fixed excess pressure values to the B and R arrays
        /// </summary>
        public static void FormConsolidationBC(CoordList B, Dictionary<int, double> R, D2Domain dom, SynevanFeature bndTyp, 
                                EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, 
                                G2FEM fem, SynevanParameters info, Dictionary<int, int> NodBC)
        {
            FixedExcessPressure ph = bndTyp as FixedExcessPressure;

            int cnt = dof[EFEDofType.Uw].Count;
            int dim = fem.Mesh.Dim;
            double[] ph1=new double[cnt];
            double[][] coordMat = null;
            
            
            //create call stack for each element
            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt = bnd.Elt as G2FElement;
                var mat = elt.Mat;
                if(mat.Drainage()!= EDrainage.Impermeable || !dom.Shp.Impermeable())
                {

                List<double[]> coordAre = fem.GetAreaCrd(elt.Typ, EFEDofType.Uw);
                List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);
                List<int> nod = bnd.GetNodes(coordAre, EFEDofType.Uw, tmpSup, EEdgeSide.Left);


                coordMat = bnd.ToMatrix(dim,coordAre,EFEDofType.Uw,null,tmpSup).CopyTo(ref coordMat,0,-1,0,-1,false);
                //apply input onto all nodes
                for (int c = 0; c < nod.Count; c++)
                {
                    var cIdx = elt.Nod[EFEDofType.Uw][nod[c]].Str;

                    ph1 = ph.GetValue();

                    for (int l = 0; l < cnt; l++)
                    {
                        var nIdx = cIdx + l;
                        if (ph1[l] != double.MaxValue)
                        {
                            if (!NodBC.ContainsKey(nIdx))
                            {
                                // Here NodBC keeps the B row index rather than -1, because the
                                // branch below looks up the R entry of an earlier boundary through
                                // it. R and NodBC must read B.NumRow before the B.Add that
                                // increments it.
                                NodBC[nIdx] = B.NumRow;
                                //definition of prescribed value in original coordinate system
                                Vec.Add(R, ph1[l], B.NumRow, 0.0, true);
                                B.Add(1, B.NumRow++, nIdx, 1e-12 , false);
                            } else
                            {
                                // A node shared by two segments reaches this branch again. R is
                                // written only when nothing is stored yet or the new value is
                                // larger in magnitude. For example, stored 5 and new -8 is
                                // written; stored -8 and new 5 is not.
                                if (!R.ContainsKey(NodBC[nIdx]) ||
                                    System.Math.Abs(R[NodBC[nIdx]]) < System.Math.Abs(ph1[l]))
                                {
                                    Vec.Add(R, ph1[l], NodBC[nIdx], 0.0, true);
                                }
                            }
                        }
                    }
                    
                }
                }
            }

        }

        /// <summary>
        /// Adds the prescribed hydraulic head of a water table boundary to the B array
        /// and the head vector
        /// </summary>
        /// <param name="B">The constraint array</param>
        /// <param name="h">The hydraulic head vector</param>
        /// <param name="dom">The current domain</param>
        /// <param name="bndTyp">The current boundary feature</param>
        /// <param name="femTyp">The current fem type</param>
        /// <param name="dof">The dof set dictionary</param>
        /// <param name="fem">The fem object</param>
        /// <param name="info">The parameter list to search for</param>
        /// <param name="NodBC">The nodes already constrained</param>
        public static void FormWaterTable(CoordList B, double[] h, D2Domain dom, SynevanFeature bndTyp, 
                                EFEType femTyp, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof,
                                G2FEM fem, SynevanParameters info, Dictionary<int, int> NodBC)
        {
            int cnt = dof[EFEDofType.Uw].Count;
            double[] spp = Vec.Init(new double[cnt], 1);

            //create call stack for each element
            foreach (G2FEBoundary bnd in fem.Bnd[dom][bndTyp])
            {
                G2FElement elt = bnd.Elt as G2FElement;
                var mat = elt.Mat;
                if(mat.Drainage()!= EDrainage.Impermeable || !dom.Shp.Impermeable())
                {
                    List<double[]> coordAre = fem.GetAreaCrd(elt.Typ, EFEDofType.Uw);
                    List<int> tmpSup = bnd.Smp.GetFixedAreaCrd(bnd.Elt.Smp);
                    List<int> nod = bnd.GetNodes(coordAre, EFEDofType.Uw, tmpSup, EEdgeSide.Left);


                    for (int c = 0; c < nod.Count; c++)
                    {
                        int cIdx = elt.Nod[EFEDofType.Uw][nod[c]].Str;

                        for (int l = 0; l < cnt; l++)
                        {
                            int nIdx = cIdx + l;
                            // The head is the node's second coordinate as stored, and the dof is
                            // marked so that later boundaries skip it.
                            if (!NodBC.ContainsKey(nIdx))
                            {
                                B.Add(spp[l], B.NumRow++, cIdx, 1e-12 , false);
                                h[nIdx] = elt.Nod[EFEDofType.Uw][nod[c]].Crd[1];
                                NodBC[nIdx] =-1;
                            }
                        }
                    }
                }
            }
        }
    }
}
