using System;
using System.Collections.Generic;
using System.Linq;
using Synevan;
using Synevan.Data;
using Synevan.Analysis.G2;
using Synevan.Shapes;
using Synevan.Numeric;
using Synevan.Parameters;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Telmeza.Extensions;
namespace Synevan.Analysis.G2
{
    /// <summary>Methods to form static equations, which are mostly equilibrium-based but include contact</summary>
    public static partial class G2FElementStatic
    {
        /// <summary>Form linear elastic stiffness and load vector contributions from spring elements</summary>
        /// <param name="asm">The assembly object to which the assembly refers</param>
        /// <param name="BE">Assembly gravitation coordinate list</param>
        /// <param name="BT">Assembly matrix coordinate list</param>
        /// <param name="BB">Assembly superlevel coordinate list</param>
        /// <param name="RBE">The Dictionary mapping from a load category to load type, option, and magnitude</param>
        /// <param name="dom">The finite element domain containing the spring element</param>
        /// <param name="femTyp">The spring element type</param>
        /// <param name="anlPhs">The analysis phase of the iteration</param>
        /// <param name="dfm">The deformation modes applied to the spring element</param>
        /// <param name="dfmFct">The deformation mode factors applied to the spring element</param>
        public static void FormEquilibriumSpring(G2Assemble asm, CoordList BE, CoordList BT, CoordList BB, Dictionary<ELoadType, Dictionary<ELoadOption, Dictionary<int, double>>> RBE, D2Domain dom, EFEType femTyp, EAnalysisPhase anlPhs, Dictionary<EFEType, int[,]> dfm, double[] dfmFct)
        {
            // Get the reusable objects
            G2FEM Fem = asm.Fem; int Dim = Fem.Mesh.Dim; EDimensionality Dmn = Fem.Info.Dimensionality; EFECode Cod = Fem.Info.ElementCode;
            // Cncl is a (Kill+1)×Kill array filled with 1, and FormBSpringAnl receives the same
            // Kill.
            int Kill = 1;
            double[] Cf = asm.Analysis.Var.ContainsKey("pᶠ") ? asm.Analysis.Var["pᶠ"] : null;

            // Compute the local equilibrium node distribution and its transpose
            int nr = Dim, nc = Dim; double[,] BLCS = new double[nr, nc]; double[] B = new double[Dim];
            // Draw out variables
            object loadCategory = asm.Info.GetValue("LoadCategory"); var loadx = ((loadCategory == null) ? ELoadCategory.Element : (ELoadCategory)loadCategory);
            Dictionary<ELoadOption, Dictionary<int, double>> gravityDictionary = RBE[ELoadType.Gravity];

            // Compute the equilibrium node distributions
            double[][] Cncl = Jag.Init(Jag.NewDoubleJagged(Kill + 1, Kill), 1);
            // L is the Dim×Dim identity and is passed to CoupleSpringToSolid as sprGCS.
            double[][] L = Dense.Diagonal(Jag.NewDoubleJagged(Dim, Dim), 1);
            double[][] S = Jag.NewDoubleJagged(Dim, Dim);
            double[][] SLCSP = null;

            // Get the coupling node type
            EFEDofType typCoup = Cod == EFECode.Axisymmetric ? EFEDofType.Line : EFEDofType.Point;

            // Loop over the elements
            foreach (G2FElement Elt in Fem.Elt[dom][femTyp])
            {
                // Rotate the global node distribution onto the local axis
                G2FElement fpar = Fem.CplDic[(FENode)Elt.Nod[typCoup][0] as G2FENode][0].CplElt as G2FElement;
                // The first coupling of the element's first coupling node gives the host element
                // fpar. Its coordinates set the local axes and its size scales the coupling. That
                // node must be a key of CplDic, otherwise the indexer throws.
                double[][] SLCS = G2Extensions.CheckOrientation(Telmeza.Mesh.D2.SimplexExtensions.FormLCS(fpar.Crd, true), Elt, null);
                // S is overwritten with the transpose for each element and passed as sprLGT.
                S = Dense.Transpose(SLCS, S, 0, 0, 0, 0);
                // The condition does not change between elements, so SLCSP is either formed for
                // every element or stays null throughout.
                if (dfm.ContainsKey(EFEType.Solid))
                    SLCSP = Telmeza.Fem.Stress.FormTransformMatrix(SLCS, ECoordinateSystem.Cartesian, Dim,
                        typCoup, Telmeza.Fem.FENode.Dof[EFEType.Solid][EFEDofType.Line],
                        dfm[EFEType.Solid], true);

                // Every pair of point node E and line node P forms one spring block in BE, on the
                // rows of E and the columns of P. Element sizes that are not positive are replaced
                // by 1 for the deformation modes.
                for (int E = 0; E < Elt.Nod[EFEDofType.Point].Length; E++)
                {
                    // Check if it is a coupling node
                    G2FENode Nod = Elt.Nod[EFEDofType.Point][E] as G2FENode; int NodStrE = Nod.Str;
                    // Point couplings are formed once per point node. A node coupled to any
                    // non-solid element gets no coupling at all.
                    if (typCoup == EFEDofType.Point && Fem.CplDic.ContainsKey(Nod))
                    {
                        // Only form the coupling force if all the coupled elements are solids
                        if (Fem.CplDic[Nod].All(c => Telmeza.Fem.FElement.TypAsm[c.CplElt.Typ] == EFEType.Solid))
                            CoupleSpringToSolid(Nod, Dim, typCoup, Fem.CplDic[Nod], SLCS, L, S, SLCSP, BE, BB, fpar.Smp.Sze);
                    }

                    // Loop over 'line'-type nodes in the element
                    for (int P = 0; P < Elt.Nod[EFEDofType.Line].Length; P++)
                    {
                        // Check if it is a coupling node
                        G2FENode Nodp = Elt.Nod[EFEDofType.Line][P] as G2FENode; int NodStrP = Nodp.Str;
                        // E == 0 makes line couplings run once per line node rather than once per
                        // point node.
                        if (typCoup == EFEDofType.Line && E == 0 && Fem.CplDic.ContainsKey(Nodp))
                        {
                            // Only handle the coupling if all the coupled elements are solids
                            if (Fem.CplDic[Nodp].All(c => Telmeza.Fem.FElement.TypAsm[c.CplElt.Typ] == EFEType.Solid))
                                CoupleSpringToSolid(Nodp, Dim, typCoup, Fem.CplDic[Nodp], SLCS, L, S, SLCSP, BE, BB, fpar.Smp.Sze);
                        }

                        // Local nodal geometric distribution
                        BLCS = FormBSpringAnl(Elt, Dmn, Cod == EFECode.Axisymmetric ? EFECode.Axisymmetric : EFECode.Cartesian, Kill, P, E, Cncl, BLCS, dfm[Elt.Typ], false, true);

                        // Add the local element spring
                        BE.Add(BLCS, NodStrE, NodStrP, 1e-16, 1.0, true, false);

                        // Effect of deformation mode to linear deformation, multiply the correpsonding deformation modes with stress vector in that index
                        FormDfmSclAnl(Elt, Cod, femTyp, dfmFct, Nodp.Str, Dim, Elt.Smp.Sze > 0 ? Elt.Smp.Sze : 1 );
                    }
                }

                // Form the motion dependent force vector
                if (Elt.Typ == EFEType.Bolt)
                {
                    // Bolts add a unit entry per line node at row BE.NumRow, in the column of the
                    // node's second dof (Str + 1).
                    for (int i = 0; i < Elt.Nod[EFEDofType.Line].Length; i++)
                    {
                        int nodstr = (Elt.Nod[EFEDofType.Line][i] as G2FENode).Str;
                        BE.Add(1.0, BE.NumRow, nodstr + 1, 1e-16, true);
                    }
                }
            }
        }
        /// <summary>Encapsulate all static (equilibrium vector formation) operations</summary>
        /// <param name="nodSpr">The spring node</param>
        /// <param name="dim">The finite element mesh dimensionality</param>
        /// <param name="cplDof">The hosting (line or point) coupling dof</param>
        /// <param name="CplDic">The list that couples a solid node to springs</param>
        /// <param name="sprLCS">The rotation matrix between spring and solid (if required)?</param>
        /// <param name="sprGCS">The spring global coordinate system</param>
        /// <param name="sprLGT">The spring local-global transpose</param>
        /// <param name="bndMtx">The bond transformation rotation (if required)</param>
        /// <param name="BE">The gravitational load vector coordinate list</param>
        /// <param name="BB">The superlevel load vector coordinate list</param>
        /// <param name="szeFct">The size of the hosting element factor</param>
        public static void CoupleSpringToSolid(this G2FENode nodSpr, int dim, EFEDofType cplDof, List<FECoupling> CplDic, double[][] sprLCS, double[][] sprGCS, double[][] sprLGT, double[][] bndMtx, CoordList BE, CoordList BB, double szeFct)
        {
            // Draw out variables
            EFEType typ = nodSpr.Elt.Typ;
            double[] THETA = new double[dim];
            double[][] c = null; double[][] W = null;
            int strSpr = nodSpr.Str;

            // Apply the couple to the superlevel
            if (cplDof == EFEDofType.Point)
            {
                // A solid node listed by several couplings is coupled only once.
                HashSet<G2FENode> SetNod = new HashSet<G2FENode>();
                foreach (FECoupling Cpl in CplDic) SetNod.Add(Cpl.CplNod as G2FENode);
                var cplNum = SetNod.Count();
                double cplMul = -(1.0);
                foreach (G2FENode NodCpl in SetNod)
                {
                    int nodstrCpl = NodCpl.Str;
                    // Each host node gets -sprLCS, and the spring node gets sprGCS, on row
                    // BB.NumRow.
                    BB.Add(Jag.Multiply(sprLCS, cplMul, ref W), BB.NumRow, nodstrCpl, 1e-16, 1.0, false, false);
                    BB.Add(sprGCS, BB.NumRow, strSpr, 1e-16, 1.0, false, true); 
                }
            }

            // Hosting element is solid
            if (cplDof == EFEDofType.Line)
            {
                // Couple for a single element couple
                int numCpl = CplDic.Count;
                // The coupling depends on how many host couplings meet at the node: one, two, or
                // more.
                switch (CplDic.Count)
                {
                    case 1:
                        FECoupling cpl = CplDic[0];
                        c = Jag.Multiply(bndMtx, cpl.Orn, ref c);
                        // Form the global matrix
                        int nodstrPar = (cpl.CplNod as G2FENode).Str;
                        // The spring term is scaled by 2/szeFct, so the host size must not be
                        // zero; a size of 0.5 gives a factor of 4.
                        BE.Add(Jag.Multiply(sprGCS, 2.0/szeFct, ref W), BE.NumRow, strSpr, 1e-16, 1.0, false, false);
                        BE.Add(c, BE.NumRow, nodstrPar, 1e-16, 1.0, false, true); // skew rotation matrix
                        break;
                    case 2:
                        // Two elements meeting at the coupling node, so only distribute a tractions to the adjacent meh node
                        cpl = CplDic[0];
                        // With two hosts only the first is used, and -sprLGT goes on the row of
                        // its first point node rather than a new row.
                        int nodstrPar2 = cpl.CplElt.Nod[EFEDofType.Point][0].Str;
                        BE.Add(Jag.Multiply(sprLGT, (-1.0), ref W), nodstrPar2, strSpr, 1e-16, 1.0, false, false);
                        break;
                    default:
                        // Multiple elements meeting at the coupling node, so distribute a rotation and a traction to the meh node, traction to the adjacents
                        HashSet<G2FElement> hostEelment = new HashSet<G2FElement>();
                        // Each distinct host element gets sprGCS at its first point node and
                        // -sprLGT at the spring. -sprGCS is then added to BE once, after the loop.
                        foreach (FECoupling hostCpl in CplDic) hostEelment.Add(hostCpl.CplElt as G2FElement);
                        foreach (G2FElement hostEle in hostEelment)
                        {
                            int nodstrPar3 = hostEle.Nod[EFEDofType.Point][0].Str;
                            BB.Add(sprGCS, BB.NumRow, nodstrPar3, 1e-16, 1.0, false, false);
                            BB.Add(Jag.Multiply(sprLGT, (-1.0), ref W), BB.NumRow, strSpr, 1e-16, 1.0, false, true);
                        }
                        BE.Add(Jag.Multiply(sprGCS, (-1.0), ref W), BE.NumRow, strSpr, 1e-16, 1.0, false, true);
                        break;
                }
            }
        }
        /// <summary>Form the stiffness and load vector contributions from volume and contact elements</summary>
        /// <param name="asm">The assembly object to which the assembly refers</param>
        /// <param name="C">Assembly matrix coordinate list</param>
        /// <param name="CT">Assembly transpose coordinate list</param>
        /// <param name="STC">Assembly stop criterion coordinate list</param>
        /// <param name="dom">The finite element domain containing the elements</param>
        /// <param name="femTyp">The element type</param>
        /// <param name="info">An object to hold parameters useful to the formations</param>
        /// <param name="anlPhs">The analysis phase of the iteration</param>
        /// <param name="Cnorm">The matrix norm</param>
        /// <param name="Hnorm">The vector norm</param>
        public static void FormElastic(G2Assemble asm, CoordList C, CoordList CT, CoordList STC, D2Domain dom, EFEType femTyp,
                SynevanParameters info, EAnalysisPhase anlPhs, ref double Cnorm, ref double Hnorm)
        {
            // Check if the element has a displacement degree of freedom
            var dofct = FENode.Dof[FElement.TypAsm[femTyp]];
            // Element types without line dofs add no stiffness.
            if (!dofct.ContainsKey(EFEDofType.Line)) return;

            // Get the reusable objects
            G2FEM Fem = asm.Fem; EAnalysisType anlTyp = asm.anlTyp; Dictionary<string, double[]> Var = asm.Analysis.Var;
            int Dim = Fem.Mesh.Dim; EFECode Cod = Fem.Info.ElementCode; EDimensionality Dmn = Fem.Info.Dimensionality;

            // Maintain clear accounting of DOF with local versus total
            var adfdic = Telmeza.Fem.FENode.Dof[Telmeza.Fem.FElement.TypAsm[femTyp]][EFEDofType.Line]; int totdof = adfdic.ContainsKey(EFEDof.P) ? adfdic[EFEDof.P] : adfdic.Count;

            // Draw out variables
            List<double[]> Crd = FElement.Are[femTyp][EFEDofType.Line];
            // Area coordinates have one more entry than the dimension, so 3 entries give Deg = 2.
            int Deg = Crd[0].Length - 1;
            switch (femTyp)
            {
                // Matrix elements
                case EFEType.Solid:
                case EFEType.Plate:
                case EFEType.Axisymmetric:
                case EFEType.Plane:
                case EFEType.PlaneStrain:
                case EFEType.PlaneStress:
                case EFEType.Harmonic:
                case EFEType.Bolt:
                case EFEType.Rigid:
                    // Use nodes on the first element to determine material type, and size of a block row
                    G2FElement elt = Fem.Elt[dom][femTyp][0];
                    // The first element sets the material and block size for the whole type in
                    // this domain. The list must not be empty, and all elements are taken to share
                    // the same material dofs.
                    string matnam = elt.Mat.MaterialTypeName.Name; 
                    var matdic = Telmeza.Fem.FENode.MatDof[elt.Mat][EFEDofType.Line];
                    int nc = matdic.Count, nm = nc * Fem.Elt[dom][femTyp][0].Nod[EFEDofType.Line].Length;

                    // Initialize some variables
                    double[,] E = new double[nc, nc], EE = new double[nm, nm], EERv = new double[nm, nm];
                    // s is a vector of ones, of length totdof in the InitializeField phase and nc
                    // otherwise. The P entry, when it lies inside, is zeroed so pore pressure is
                    // left out.
                    double[] s = Vec.Init(new double[anlPhs == EAnalysisPhase.InitializeField ? totdof : nc], 1.0);
                    if (adfdic.ContainsKey(EFEDof.P) && s.Length > adfdic[EFEDof.P]) s[adfdic[EFEDof.P]] = 0.0;
                    double[] X = new double[Dim]; double[] frc = null;
                    List<double[]> ZargNew = null;
                    double ELm;
                    double[,] ESml = new double[nc, nc], ELrg = new double[nc, nc];

                    // Get the integration parameters
                    int polyElt = Fem.Info.ElementFamily == EElementFamily.LagrangeClassic || femTyp != EFEType.Solid ?
                        (int)Lagrange.AreDeg[Deg][Crd.Count] : Gauss.AreDeg[Deg][(double)Crd.Count];
                    // Classic Lagrange elements and all non-solid types take their order from the
                    // Lagrange table, other solids from the Gauss table. Classic elements
                    // integrate twice the shape order to cover the product Ni·Nj.
                    int polyInt = (Fem.Info.ElementFamily == EElementFamily.LagrangeClassic) ?
                        2 * (int)polyElt : (int)Gauss.IntegrationOrderFromPolynomial(Deg, polyElt);
                    // In D2 one more order covers the |x| factor applied to solids below.
                    if (Dmn == EDimensionality.D2 ) ++polyInt;
                    ZargNew = Gauss.GetAreaCrd(Deg, polyInt, -1);
                    frc = Integration.GetGaussWeights(Deg, polyInt, -1);

                    // Get the shape function values
                    Dictionary<double[], Dictionary<int, double>> LclShp = null;
                    // Shape values are looked up below with the ZargNew arrays as keys. double[]
                    // keys compare by reference, so the same list must serve both the setup and
                    // the lookup.
                    if (Fem.Info.ElementFamily == EElementFamily.LagrangeClassic || femTyp != EFEType.Solid)
                    {
                        Lagrange.AddLclShp(Deg, polyElt, ZargNew, (List<double[]>)null);
                        LclShp = Lagrange.LclShp[Deg][(int)polyElt];
                    }
                    else
                    {
                        Gauss.AddLclShp(Deg, polyElt, ZargNew);
                        LclShp = Gauss.LclShp[Deg][polyElt];
                    }

                    // Loop over elements
                    foreach (G2FElement EltDim in Fem.Elt[dom][femTyp])
                    {
                        // The element block is added at the smallest storage index of its nodes,
                        // so the node rows are taken to follow on from there.
                        int EltMin = EltDim.Nod[EFEDofType.Line].Min(nd => nd.Str);
                        // An element size that is not positive is replaced by 1.
                        double sclOld = (EltDim.Smp.Sze > 0) ? EltDim.Smp.Sze : 1.0;

                        // Form prestress vector
                        if (CT != null)
                        {
                            // CT gets a block-diagonal matrix, with C evaluated at each node and
                            // no integration.
                            Dense.Init(EERv, 0.0);
                            for (int i = 0; i < EltDim.Nod[EFEDofType.Line].Length; i++)
                            {
                                G2FENode nodi = EltDim.Nod[EFEDofType.Line][i] as G2FENode; int strNod = nodi.Str;
                                EltMin = Math.Min(EltMin, EltDim.Nod[EFEDofType.Line][i].Str);
                                E = FormC(EltDim, Deg, asm, Fem, femTyp, matnam, Dmn, asm.Analysis.StressLevel, matdic,
                                    Crd[i], nodi.Crd, E, ref Cnorm, ref Hnorm, anlPhs, nodi, false, 1);
                        
                                Dense.Add(EERv, E, i * nc, i * nc, 1e-64, false);
                                STC.Add(s, strNod, strNod, 1e-16, 0, false);
                            }
                            CT.Add(EERv, EltMin, EltMin, 1e-64, 1.0, false, false);
                        }
                        
                        // Form element stiffness
                        if (C != null)
                        {
                            Dense.Init(EE, 0.0);
                            
                            // Loop over Gauss integration points
                            for (int w1 = 0; w1 < frc.Length; w1++)
                            {
                                // Compute the local Jacobian and difference between geometric and physical jacobians
                                X = Dense.MatMul(EltDim.Crd, ZargNew[w1], ref X, 0, -1, true);
                                // Each integration point adds w·size·Ni·Nj·C to block (i, j),
                                // times |x| for solids in D2.
                                E = Dense.Multiply(FormC(EltDim, Deg, asm, Fem, femTyp, matnam, Dmn, asm.Analysis.StressLevel, matdic,
                                        ZargNew[w1], X, E, ref Cnorm, ref Hnorm, anlPhs, null, true, 1), frc[w1] * sclOld);
                                if (Dmn == EDimensionality.D2 && femTyp == EFEType.Solid)
                                    Dense.Multiply(E, Math.Abs(X[0]));
                                
                                // Loop over (master) element nodes
                                for (int iNd = 0; iNd < EltDim.Nod[EFEDofType.Line].Length; ++iNd)
                                {
                                    ELm = LclShp[ZargNew[w1]][iNd];
                                  
                                    // Shape values below 1e-12 are skipped, so at a vertex point
                                    // only that vertex's row and column are touched.
                                    if (Math.Abs(ELm) > 1e-12)
                                    {
                                        // Assemble addition due to GP for the local node ndi
                                        ESml = Dense.Multiply(Dense.CopyTo(E, ref ESml, 0, -1, 0, -1, false), ELm);

                                        // Loop over (controlled) 'follower'  nodes in the element
                                        for (int jNd = 0; jNd < EltDim.Nod[EFEDofType.Line].Length; ++jNd)
                                        {
                                            ELm =  LclShp[ZargNew[w1]][jNd];
                                            
                                            if (Math.Abs(ELm) > 1e-12)
                                            {
                                                // Assemble addition due to GP for the local node ndj
                                                ELrg = Dense.Multiply(Dense.CopyTo(ESml, ref ELrg, 0, -1, 0, -1, false), ELm);

                                                // Add to stiffness matrix
                                                Dense.Add(EE, ELrg, iNd * nc, jNd * nc, 1e-64, false);
                                            }
                                        }
                                    }
                                }
                            }

                            // Factorize unless the analysis is third order
                            EE = (anlTyp == EAnalysisType.ThirdOrder) ? EE : Dense.Cholesky(EE, true, false, false);
                            // C receives the Cholesky factor, except in third order analysis,
                            // where the matrix itself is stored.
                            C.Add(EE, EltMin, EltMin, 1e-64, 1.0, false, false);
                        }
                    }
                    break;
                
                // Without a JointThickness setting the gap is 1E-06, scaled by the Length factor.
                case EFEType.Joint:
                    // All materials
                    double gap = (double)(asm.Info.GetValue("JointThickness") ?? 1E-06) * Tables.SclFct["Length"];
                    foreach (G2FElement eltOld in Fem.Elt[dom][femTyp])
                    {
                        // Get the joint information
                        G2FElement par = (eltOld as G2FEJoint).Ref;
                        // The joint's own data are used when the domain has a ShearJoint feature
                        // or sits at mesh level. Otherwise its referenced parent is used, if one
                        // is set.
                        elt = dom.Shp.ContainsFeature(typeof(ShearJoint)) || ((Synevan.Mesh.DDomain)dom).Lvl == Dim ? eltOld : ((par != null) ? par : eltOld);
                        double[] n = elt.Smp.Cnt;
                        string matname = elt.Mat.MaterialTypeName.Name;
                        var adfdicNd = Telmeza.Fem.FENode.MatDof[elt.Mat][EFEDofType.Line];
                        int mDim = adfdicNd.Count;

                        // Create storage arrays and vectors
                        int sz = mDim;
                        E = new double[mDim, mDim]; EE = new double[sz, sz];
                        double[] scl = Vec.Init(new double[totdof], 1.0);
                        
                        // Form the diagonal elements (normal followed by tangential components)
                        for (int jNd = 0; jNd < eltOld.Nod[EFEDofType.Line].Length; ++jNd)
                        {
                            G2FENode nod = eltOld.Nod[EFEDofType.Line][jNd] as G2FENode; int strNod = nod.Str;
                            // Only nodes whose element is a joint get a block.
                            if (nod.Elt is G2FEJoint)
                            {
                                E = FormC(elt, Dim, asm, Fem, femTyp, matname, Dmn, asm.Analysis.StressLevel, adfdicNd, Crd[jNd],
                                    n, E, ref Cnorm, ref Hnorm, anlPhs, nod, true, 1);
                                // CT takes E before the radius and gap scaling.
                                CT.Add(E, strNod, strNod, 1e-64, 1.0, false, false);
                                if (Dmn == EDimensionality.D2) Dense.Multiply(E, Math.Abs(n[0]));
                                // The matrix is scaled by f = 0.5·gap·size², and the Cholesky
                                // factor by √f, so the factor times its transpose is f·E. With gap
                                // 1E-06 and size 2, f = 2E-06.
                                EE = (anlTyp == EAnalysisType.ThirdOrder) ? Dense.Multiply(E, 0.5*gap*eltOld.Smp.Sze*eltOld.Smp.Sze) :
                                    Dense.Multiply(Dense.Cholesky(E, true, false, false), Math.Sqrt(0.5*gap*eltOld.Smp.Sze*eltOld.Smp.Sze));
                                
                                C.Add(EE, strNod, strNod, 1e-64, 1.0, false, false);
                                STC.Add(scl, strNod, strNod, 1e-16, 0, false);
                            }
                        }
                    }
      
                    break;
                // Bond and embedded elements add nothing here.
                case EFEType.Bond:
                    break;
                    // Mixed dimensionality Elements
                case EFEType.EmbeddedBeam:
                case EFEType.EmbeddedCable:
                    break;
            }
        }
        /// <summary>Integrate the strain energy in the elements</summary>
        /// <param name="SS">The stress vector</param>
        /// <param name="asm">The assembly object to which the assembly refers</param>
        /// <returns>The integrated strain energy vector</returns>
        public static double[] IntegrateStrain(G2Assemble asm, double[] SS)
        {
            G2FEM Fem = asm.Fem;
            int Dim = Fem.Mesh.Dim; EDimensionality Dmn = Fem.Info.Dimensionality; EFECode Cod = Fem.Info.ElementCode;
            var integratedEnergy = new Dictionary<int, double>();
            foreach (var dom in Fem.Elt.Keys)
            {
                // Only element types with line dofs contribute.
                foreach (var typ in Fem.Elt[dom].Keys.Where(f => FENode.Dof[FElement.TypAsm[f]].ContainsKey(EFEDofType.Line)))
                {
                    // Rigid solids and rigid plates are left out, selected by material name.
                    if (typ == EFEType.Solid && dom.Shp.FeatureOfType<Synevan.Data.Solid>().Material.MaterialTypeName.Name == "Rigid")
                        continue;
                    if (typ == EFEType.Plate && ((Synevan.Data.Structural)dom.Shp.FeatureOfType<Synevan.Data.Plate>()).Material.MaterialTypeName.Name == "Rigid Plate")
                        continue;
                    switch (typ)
                    {
                        // Matrix elements
                        case EFEType.Solid:
                        case EFEType.Plate:
                        case EFEType.Axisymmetric:
                        case EFEType.Plane:
                        case EFEType.PlaneStrain:
                        case EFEType.PlaneStress:
                        case EFEType.Harmonic:
                        case EFEType.Bolt:
                        case EFEType.Rigid:
                            // Use nodes on the first element to determine material type, and size of a block row
                            G2FElement elt = Fem.Elt[dom][typ][0];
                            // The block size comes from the first element's material, as in
                            // FormElastic.
                            int nBlockRow = Telmeza.Fem.FENode.MatDof[elt.Mat][EFEDofType.Line].Count;
                            double[] tmpMatrix = new double[nBlockRow];
                            double[] ss3tmp = new double[nBlockRow];

                            // Intergation parameters                                            
                            double[] weights = null;
                            List<double[]> crds = null;
                            double[] Zarg = new double[Dim];
                            List<double[]> Crd = FElement.Are[typ][EFEDofType.Line];
                            int Deg = Crd[0].Length - 1;
                            int polyElt = Fem.Info.ElementFamily == EElementFamily.LagrangeClassic || typ != EFEType.Solid ? (int)Lagrange.AreDeg[Deg][Crd.Count] :
                                Gauss.AreDeg[Deg][(double)Crd.Count];
                            int polyInt = (Fem.Info.ElementFamily == EElementFamily.LagrangeClassic) ?
                                2 * (int)polyElt : (int)Gauss.IntegrationOrderFromPolynomial(Deg, (int)polyElt);
                            // This is the same integration order rule as in FormElastic, so both
                            // use the same points.
                            if (Dmn == EDimensionality.D2) polyInt++;
                            crds = Gauss.GetAreaCrd(Deg, polyInt, -1);
                            weights = Integration.GetGaussWeights(Deg, polyInt, -1);

                            // Get the shape function values
                            Dictionary<double[], Dictionary<int, double>> shp = null;
                            if (Fem.Info.ElementFamily == EElementFamily.LagrangeClassic || typ != EFEType.Solid)
                            {
                                Lagrange.AddLclShp(Deg, polyElt, crds, (List<double[]>)null);
                                shp = Lagrange.LclShp[Deg][(int)polyElt];                            
                            }
                            else
                            {
                                Gauss.AddLclShp(Deg, polyElt, crds);
                                shp = Gauss.LclShp[Deg][polyElt];
                            }

                            // For linear elements
                            foreach (G2FElement elt1 in Fem.Elt[dom][typ])
                            {
                                for (int p = 0; p < weights.Length; p++) // Loop over gauss points
                                {
                                    // Local to global for integration word
                                    Zarg = Dense.MatMul(elt1.Crd, crds[p], ref Zarg, 0, -1, true);

                                    // Loop over nodes
                                    for (int i = 0; i < elt1.Nod[EFEDofType.Line].Length; i++)
                                    {
                                        // jac = Ni·w·size, times |x| in D2; a size that is not
                                        // positive counts as 1.
                                        int ii = elt1.Nod[EFEDofType.Line][i].Str;
                                        // find shape function for gauss point            
                                        double jac = shp[crds[p]][i] * (weights[p] * ((elt1.Smp.Sze > 0) ? elt1.Smp.Sze : 1.0)) *
                                                       ((Dmn == EDimensionality.D2) ? Math.Abs(Zarg[0]) : 1.0);
                                        if (Math.Abs(jac) > 1E-12) // Only if the xpolation is relevant
                                            for (int j = 0; j < elt1.Nod[EFEDofType.Line].Length; j++) // Loop over the nodes again for matrix multiply
                                            {
                                                int jj = elt1.Nod[EFEDofType.Line][j].Str;
                                                // ss3tmp holds the nBlockRow values of node j's
                                                // block of SS.
                                                ss3tmp = Vec.CopyTo(SS, ss3tmp, jj, jj + nBlockRow, -jj, 0.0, 1.0);

                                                // Node i's block accumulates Σ jac·Nj·SS_j over
                                                // points and nodes.
                                                double shpij = shp[crds[p]][j];
                                                if (Math.Abs(shpij) > 1E-12)
                                                    Vec.Add(integratedEnergy, Vec.Multiply(ss3tmp, jac * shpij, tmpMatrix), ii, 1E-16, false, 1.0);
                                            }
                                    }
                                }
                            }
                            break;

                        case EFEType.Joint:
                            double gap = (double)(asm.Info.GetValue("JointThickness") ?? 1E-06) * Tables.SclFct["Length"];

                            // For linear elements
                            foreach (G2FElement elt1 in Fem.Elt[dom][typ])
                            {
                                nBlockRow = Telmeza.Fem.FENode.MatDof[elt1.Mat][EFEDofType.Line].Count;
                                ss3tmp = new double[nBlockRow];

                                // Loop over nodes
                                for (int i = 0; i < elt1.Nod[EFEDofType.Line].Length; i++)
                                {
                                    Telmeza.Fem.FENode n = elt1.Nod[EFEDofType.Line][i];
                                    // Only nodes whose own element has at most Dim simplex nodes
                                    // contribute. In 2D a 2-node line does, while a 3-node
                                    // triangle does not.
                                    if ((n.Elt as G2FElement).Smp.Nod.Length <= Dim)
                                    {
                                        int ii = n.Str;
                                        ss3tmp = Vec.CopyTo(SS, ss3tmp, ii, ii + nBlockRow, -ii, 0.0, 1.0);
                                        // This uses the same factor, 0.5·gap·size², as the joint
                                        // stiffness.
                                        Vec.Add(integratedEnergy, Vec.Multiply(ss3tmp, 0.5 * gap * elt1.Smp.Sze * elt1.Smp.Sze), ii, 1E-16, false, 1.0);
                                    }
                                }
                            }
                            break;

                        case EFEType.Bond:
                            break;
                    }
                }
            }
            // The result has one entry per line dof of the mesh.
            return Vec.ToVector(integratedEnergy, Fem.TotDof[EFEDofType.Line]);
        }
        /// <summary>Form the element stiffness, load vector, and prestress contributions</summary>
        /// <param name="asm">The assembly object to which the assembly refers</param>
        /// <param name="K0">Assembly K0 coordinate list</param>
        /// <param name="KN">Assembly KN coordinate list</param>
        /// <param name="STK0">Assembly K0 stop criterion coordinate list</param>
        /// <param name="dom">The finite element domain containing the elements</param>
        /// <param name="femTyp">The element type</param>
        /// <param name="dofSts">The type and order of the element degrees of freedom</param>
        /// <param name="info">An object to hold parameters useful to the formations</param>
        /// <param name="anlPhs">The analysis phase of the iteration</param>
        public static void FormK0(G2Assemble asm, CoordList K0, CoordList KN, CoordList STK0, D2Domain dom, EFEType femTyp,
            Dictionary<EFEDof, int> dofSts,
            SynevanParameters info, EAnalysisPhase anlPhs)
        {
            // Get the reusable objects
            G2FEM Fem = asm.Fem; EAnalysisType anlTyp = asm.anlTyp; Dictionary<string, double[]> Var = asm.Analysis.Var;
            int Dim = Fem.Mesh.Dim; EDimensionality Dmn = Fem.Info.Dimensionality;
            // When a P dof exists, totdof is its position, so only the dofs before it are counted;
            // otherwise all dofs are.
            int totdof = dofSts.ContainsKey(EFEDof.P) ? dofSts[EFEDof.P] : dofSts.Count;
            // Stresses are divided by the stress scale factor.
            double divStrs = 1.0 / Tables.SclFct["Stress"];
            double[] ss0 = Var["σ′ₒ"];
            double gap = (double)(asm.Info.GetValue("JointThickness") ?? 1E-06) * Tables.SclFct["Length"];

            // Allocate space
            double[,] K0Bk = new double[totdof, totdof];
            double[,] K0BkRv = new double[totdof, totdof];
            double[] sclxum = Vec.Init(new double[totdof], 1.0);
            double[] KNBk = new double[totdof];

            // Gather the element vectors
            foreach (G2FElement elt in Fem.Elt[dom][femTyp])
            {
                // Weight thickness with the shearjoint element length (initial stresses apply on element average)
                double sz = elt.Smp.Sze * ((Dmn == EDimensionality.D2) ? Math.Abs(elt.Smp.Cnt[0]) : 1);
                // sz is the size, times |x| of the centre in D2. Joints add 0.5·gap·size, which
                // makes scp = 0.5·gap·size², the same factor as the joint stiffness; gap 1E-06 and
                // size 2 give 2E-06.
                double scp = ((elt is G2FEJoint) ? 0.5 * gap * elt.Smp.Sze : 1.0) * sz;
                // For joints only nodes owned by a joint element are formed, while other elements
                // form all their nodes.
                for (int jNd = 0; jNd < elt.Nod[EFEDofType.Line].Length; jNd++)
                {
                    // Loop over the member nodes in the element
                    int str = (elt.Nod[EFEDofType.Line][jNd] as G2FENode).Str;

                    // Form element contribution and scatter
                    if (elt.Nod[EFEDofType.Line][jNd].Elt is G2FEJoint || !(elt is G2FEJoint))
                    {
                        K0Bk = Dense.Multiply(FormK0(elt, totdof, Fem.Info.Dimensionality, (elt.Nod[EFEDofType.Line][jNd] as G2FENode).Crd, dofSts, divStrs, K0Bk), scp);
                        // K0 stores the Cholesky factor unless the analysis is third order, as C
                        // does.
                        K0BkRv = (anlTyp == EAnalysisType.ThirdOrder) ? K0Bk : Dense.Cholesky(K0Bk, true, false, false);
                        K0.Add(K0BkRv, str, str, 1e-16, 1.0, false, false);
                        // KN gets scp on each of the totdof entries of the node.
                        KN.Add(Vec.Multiply(sclxum, scp, KNBk), str, str, 1e-16, 0, false);
                        STK0.Add(sclxum, str, str, 1e-16, 0, false);
                        // The initial stress σ′ₒ is passed once for each node formed.
                        FormSig0K0(elt, Fem.Info.Dimensionality, str, (elt.Nod[EFEDofType.Line][jNd] as G2FENode).Crd, dofSts, ss0);
                    }
                }
            }
        }
    }
}
