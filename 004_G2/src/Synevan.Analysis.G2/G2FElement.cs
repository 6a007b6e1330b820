/*
 * Builds and manages 2D finite elements on mesh simplices. The main G2FElement constructor reuses
 * nodes from neighbouring elements on the same level. It creates new nodes only for local slots
 * left empty, and then registers the element under its simplex in the shared SmpDic. GetEltDof
 * chooses the degree-of-freedom types from the analysis types and the element type. G2FEJoint adds
 * a reference element, Ref. AddReference swaps an MSJ element for such a joint in the FEM
 * collections, and Substitute then moves values between the joint's Q nodes and the reference's P
 * nodes through the shared Var arrays.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using System.IO;
using System.Resources;
using System.Collections.Generic;

using Synevan.Data;
using Synevan.Mesh;
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Shapes;

using Telmeza.Mesh;
using Telmeza.Mesh.D2;
using Telmeza.Fem;

namespace Synevan.Analysis.G2
{
    public class G2FElement : FElement
    {
        /// <summary>
        /// Used only for output here; Write prints "None" when it is null.
        /// </summary>
        public Material Mat;

        /// <summary>
        /// Nod is the shared per-DOF node list, and fresh nodes are appended to it. The count of
        /// entries in are[dofTyp] sets how many local node slots the element has for that DOF type.
        /// </summary>
        public G2FElement(EFEType femTyp, int dim, int lvl,
            Dictionary<EFEDofType, List<G2FENode>> Nod, Dictionary<int, List<int>> NodSmp,
            Dictionary<int, DSimplex> Smp, Dictionary<DSimplex, List<FElement>> SmpDic,
            D2Domain dom, DSimplex smp, Dictionary<EFEDofType, List<double[]>> are,
            Dictionary<EFEDofType, bool> NbrDom, Dictionary<EFEDofType, bool> NbrCrs,
            List<FElement> nbrElt = null, List<EFEType> nbrTyp = null, double[][] smpCrd = null,
            double[,] vtxDsp = null, List<double[,]> eltDsp = null) : base(lvl, femTyp, smpCrd, -1)
        {
            // Dom stays null if the duplicate-node check below ends construction early. A rejected
            // element is then left without a domain and is not added to SmpDic.
            Dom = null;
            this.Smp = smp;
            // FindNeighborElements reads this.Smp, so Smp must be assigned on the line above
            // before this call.
            if (nbrElt == null)
            { nbrElt = FindNeighborElements(lvl, NodSmp, Smp, SmpDic, nbrTyp); }
            var frsLvlNod = new Dictionary<EFEDofType, G2FENode[]>();
            foreach (var dofTyp in DofTyp[femTyp])
            {
                // A slot left null here gets a fresh node later; a filled slot holds a node shared
                // with a neighbour.
                frsLvlNod[dofTyp] = new G2FENode[are[dofTyp].Count];
                // With no neighbours, every slot stays null and all nodes are created fresh.
                if (nbrElt.Count > 0)
                {
                    FindNeighborNodes(
                        dim, are[dofTyp], dom, dofTyp, nbrElt, frsLvlNod[dofTyp],
                        NbrDom[dofTyp], NbrCrs[dofTyp], smpCrd, vtxDsp, eltDsp);
                }
                // Two local slots mapped to the same shared node would make a degenerate element.
                // For example, if slots 0 and 2 both resolve to node ID 17, the constructor
                // returns at once.
                for (int i = 0; i < frsLvlNod[dofTyp].Length; i++)
                {
                    if (frsLvlNod[dofTyp][i] != null)
                    {
                        for (int j = i + 1; j < frsLvlNod[dofTyp].Length; j++)
                        {
                            if (frsLvlNod[dofTyp][j] != null && frsLvlNod[dofTyp][i].ID == frsLvlNod[dofTyp][j].ID) { return; }
                        }
                    }
                }
            }
            // Reached only after every DOF type passes the duplicate check.
            Dom = dom;
            if (!SmpDic.ContainsKey(smp))
            { SmpDic[smp] = new List<FElement>(); }
            // This element is not yet in SmpDic while FindNeighborElements runs above, so it never
            // counts as its own neighbour.
            SmpDic[smp].Add(this);
            foreach (var dofTyp in DofTyp[femTyp])
            {
                for (int i = 0; i < frsLvlNod[dofTyp].Length; i++)
                {
                    if (frsLvlNod[dofTyp][i] == null)
                    {
                        // Lcl records the slot index and Elt the owning element. Nodes reused from
                        // neighbours are not appended again, so the shared Nod list gets no
                        // duplicates.
                        var node = new G2FENode(dofTyp) { Lcl = i, Elt = this };
                        frsLvlNod[dofTyp][i] = node;
                        Nod[dofTyp].Add(node);
                    }
                }
                // this.Nod is the element's own slot array, unlike the shared Nod list passed in
                // as a parameter.
                this.Nod[dofTyp] = frsLvlNod[dofTyp];
            }
        }

        /// <summary>
        /// The base constructor copies the FElement part. Reflection then copies each field
        /// reported for G2FElement but not for FElement, which includes Mat. Values are assigned as
        /// they are, so reference-typed fields stay shared with elt.
        /// </summary>
        public G2FElement(G2FElement elt)
            : base(elt)
        {
            var thisFields = typeof(G2FElement).GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            var baseFields = typeof(FElement).GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            var derivedFields = thisFields.Where(f => !baseFields.Contains(f));
            foreach (var field in derivedFields)
            {
                field.SetValue(this, field.GetValue(elt));
            }
        }

        /// <summary>
        /// Returns the union over all analysis keys, in SortedList key order. Duplicates can occur:
        /// Seepage plus StressRedistribution on CST yields R, Φ, U, P, R, Φ. An empty result is
        /// returned as null rather than as an empty list.
        /// </summary>
        public static List<EFEDofType> GetEltDof(SortedList<EAnalysisType, List<EAnalysisPhase>> anlLst, EFEType femTyp)
        {
            var eltDofLst = new List<EFEDofType>();
            foreach (var anlTyp in anlLst.Keys)
            {
                switch (anlTyp)
                {
                    // Covers every analysis type other than Seepage and StressRedistribution; CPL
                    // gets no DOFs here.
                    default:
                        switch (femTyp)
                        {
                            case EFEType.CST: case EFEType.JNT: case EFEType.QDR: case EFEType.CSTB: case EFEType.QDRB:
                            case EFEType.BND: case EFEType.QDQ: case EFEType.SDQ: case EFEType.QDQB: case EFEType.SDQB:
                                eltDofLst.Add(EFEDofType.U); eltDofLst.Add(EFEDofType.P); break;
                            case EFEType.PTB: case EFEType.MSJ:
                                eltDofLst.Add(EFEDofType.Q); break;
                        }
                        break;
                    case EAnalysisType.Seepage:
                        if (femTyp == EFEType.CST || femTyp == EFEType.CPL)
                        {
                            eltDofLst.Add(EFEDofType.R); eltDofLst.Add(EFEDofType.Φ);
                        }
                        break;
                    case EAnalysisType.StressRedistribution:
                        switch (femTyp)
                        {
                            case EFEType.CST:
                                eltDofLst.Add(EFEDofType.U); eltDofLst.Add(EFEDofType.P);
                                eltDofLst.Add(EFEDofType.R); eltDofLst.Add(EFEDofType.Φ); break;
                            case EFEType.JNT: case EFEType.QDR: case EFEType.CSTB: case EFEType.QDRB: case EFEType.BND:
                            case EFEType.QDQ: case EFEType.SDQ: case EFEType.QDQB: case EFEType.SDQB:
                                eltDofLst.Add(EFEDofType.U); eltDofLst.Add(EFEDofType.P); break;
                            case EFEType.PTB: case EFEType.MSJ:
                                eltDofLst.Add(EFEDofType.Q); break;
                            case EFEType.CPL:
                                eltDofLst.Add(EFEDofType.R); eltDofLst.Add(EFEDofType.Φ); break;
                        }
                        break;
                }
            }
            if (eltDofLst.Count != 0)
            { return eltDofLst; }
            return null;
        }

        public void Write(StreamWriter stream)
        {
            var text = base.Write(stream, false);
            text += String.Format(", Mat: " + (Mat != null ? Mat.Name : "None"));
            // Joints also print the ID of their reference solid.
            if (this is G2FEJoint) { text += String.Format("  Reference Solid: {0,6:G}", (this as G2FEJoint).Ref.ID); }
            stream.WriteLine(text);
        }

        /// <summary>
        /// Element types are matched in groups. For example, with Typ JNT and a list holding only
        /// CST, the result is true. A null list gives false, and the NULL element type always gives
        /// true.
        /// </summary>
        public bool BCApplied(HashSet<EFEType> typLst)
        {
            if (typLst == null) { return false; }
            if (Typ == EFEType.NULL || typLst.Contains(Typ)) { return true; }
            switch (Typ)
            {
                case EFEType.CST:
                case EFEType.JNT:
                    return typLst.Any(t => t == EFEType.CST || t == EFEType.JNT);
                case EFEType.QDR:
                case EFEType.BND:
                case EFEType.QDQ:
                    return typLst.Any(t => t == EFEType.QDR || t == EFEType.BND || t == EFEType.QDQ);
            }
            return false;
        }

        /// <summary>
        /// Elements whose domain is of JNT or CPL type yield only Joint results, and only when the
        /// domain shape carries a ShearJoint feature. Other elements match through the
        /// AssociatedResType attribute on their enum member, which that member must carry.
        /// </summary>
        public bool TakeToResults(EResType resTyp)
        {
            var oldType = Typ;
            var femTyp = (Dom as D2Domain).FEType;
            if (femTyp == EFEType.JNT || femTyp == EFEType.CPL)
            {
                return (Dom as D2Domain).Shp.ContainsFeature(typeof(ShearJoint)) && resTyp == EResType.Joint;
            }
            return oldType != EFEType.JNT && oldType != EFEType.CPL &&
                Typ.GetType().GetField(Typ.ToString()).FirstAttribute<AssociatedResType>().ResType == resTyp;
        }

        /// <summary>
        /// Walks each vertex of this simplex and, through NodSmp, every simplex sharing that
        /// vertex. It keeps their elements on level lvl whose domain type is neither NULL nor JNT,
        /// optionally filtered by element type. The HashSet drops elements reached through several
        /// shared vertices.
        /// </summary>
        internal List<FElement> FindNeighborElements(int lvl,
            Dictionary<int, List<int>> NodSmp, Dictionary<int, DSimplex> Smp,
            Dictionary<DSimplex, List<FElement>> SmpDic, List<EFEType> typLst = null)
        {
            var nbrElt = new HashSet<FElement>();
            var smp = this.Smp;
            for (int i = 0; i < smp.Nod.Length; i++)
            {
                int nodID = smp.Nod[i].ID;
                for (int j = 0; j < NodSmp[nodID].Count; j++)
                {
                    int nbrSmpID = NodSmp[nodID][j];
                    var nbrSmp = Smp[nbrSmpID];
                    if (SmpDic.ContainsKey(nbrSmp))
                    {
                        foreach (var nbrElt2 in SmpDic[nbrSmp])
                        {
                            if (nbrElt2.Dom.Lvl == lvl && (nbrElt2.Dom as D2Domain).FEType != EFEType.NULL &&
                                (nbrElt2.Dom as D2Domain).FEType != EFEType.JNT)
                            {
                                if (typLst == null) { nbrElt.Add(nbrElt2); }
                                else if (typLst.Contains(nbrElt2.Typ)) { nbrElt.Add(nbrElt2); }
                            }
                        }
                    }
                }
            }
            return nbrElt.ToList();
        }

        /// <summary>
        /// For JNT, CPL, SDQ and SDQB the element must be a G2FEJoint, since the cast result is
        /// dereferenced directly.
        /// </summary>
        public G2FElement GetRefElementToMap()
        {
            var typ = Typ;
            switch (typ)
            {
                case EFEType.JNT:
                case EFEType.CPL:
                case EFEType.SDQ:
                case EFEType.SDQB:
                    {
                        return (this as G2FEJoint).Ref;
                    }
                default:
                    {
                        return this;
                    }
            }
        }

        /// <summary>
        /// Unlike GetRefElementToMap, JNT and CPL elements output themselves; only SDQ and SDQB
        /// defer to Ref.
        /// </summary>
        public G2FElement GetRefElementToOutput()
        {
            var typ = Typ;
            switch (typ)
            {
                case EFEType.SDQ:
                case EFEType.SDQB:
                    {
                        return (this as G2FEJoint).Ref;
                    }
                default:
                    {
                        return this;
                    }
            }
        }

        /// <summary>
        /// Only MSJ elements get a reference. It is the first element registered under the first
        /// simplex of the first parent domain whose shape is absent from the mesh graph. If none is
        /// found, nothing changes and null is returned.
        /// </summary>
        public G2FElement AddReference(G2FEM fem)
        {
            G2FElement refElt = null;
            G2FElement jntElt = null;
            var dom = Dom as D2Domain;
            switch (Typ)
            {
                case EFEType.MSJ:
                    {
                        if (dom.Prn != null && dom.Prn.Count > 0)
                        {
                            var prnDom = dom.Prn.Any(d => !fem.Mesh.Graph.Contains(d.Shp)) ?
                                        dom.Prn.First(d => !fem.Mesh.Graph.Contains(d.Shp)) : null;
                            refElt = prnDom != null ? fem.SmpDic[prnDom.Smp.First()].FirstOrDefault() as G2FElement : null;
                        }
                        break;
                    }
            }
            if (refElt != null)
            {
                jntElt = new G2FEJoint(this, refElt);
                // The joint replaces this element in both fem.Elt and fem.SmpDic, landing at the
                // end of each list. Callers must continue with the returned joint, since this
                // instance is no longer registered.
                fem.Elt[dom][Typ].Remove(this);
                fem.Elt[dom][Typ].Add(jntElt);
                fem.SmpDic[Smp].Remove(this); fem.SmpDic[Smp].Add(jntElt);
            }
            return jntElt;
        }

        /// <summary>
        /// The cast runs before the switch, so every call needs a G2FEJoint with Ref set. With
        /// toRef, each of the reference's P nodes receives this joint's Fᵢ, F and εFᵢ, evaluated at
        /// the node's coordinate, into σ′ᵢ, σ′ and Cᵢ·σ′ᵢ. Otherwise each of this joint's Q nodes
        /// receives the reference-type quantities back into the F arrays.
        /// </summary>
        public void Substitute(Dictionary<string, double[]> Var, bool toRef = true)
        {
            var refElt = (this as G2FEJoint).Ref;
            switch (Typ)
            {
                case EFEType.MSJ:
                    {
                        // One component per node, so each value is written at index nod.Str in the
                        // target Var array.
                        int dim = 1;
                        Dictionary<EFEDofType, EFEDofType> subTyp = new Dictionary<EFEDofType, EFEDofType>
                                    { { EFEDofType.Q, EFEDofType.P } };
                        if (toRef)
                        {
                            var dims = new Dictionary<string, int>
                                    { { "Fᵢ", dim }, { "F", dim }, { "εFᵢ", dim } };
                            var keyMap = new Dictionary<string, string>
                                    { { "Fᵢ", "σ′ᵢ" }, { "F", "σ′" }, { "εFᵢ", "Cᵢ·σ′ᵢ" } };
                            foreach (var key in subTyp.Keys)
                            {
                                foreach (var nod in refElt.Nod[subTyp[key]])
                                {
                                    var varVal = G2FElementStatic.GetVarValue(this, Var, dims, dim, 0, Typ, key, -1, null, null, nod.Crd, null, EElementFamily.Solid);
                                    foreach (var res in varVal.Keys)
                                    {
                                        for (int i = 0; i < dim; i++)
                                        { Var[keyMap[res]][nod.Str + i] = varVal[res][i]; }
                                    }
                                }
                            }
                        }
                        else
                        {
                            var dims = new Dictionary<string, int>
                                    { { "σ′ᵢ", dim }, { "σ′", dim }, { "Cᵢ·σ′ᵢ", dim } };
                            var keyMap = new Dictionary<string, string>
                                    { { "σ′ᵢ", "Fᵢ" }, { "σ′", "F" }, { "Cᵢ·σ′ᵢ", "εFᵢ" } };
                            foreach (var key in subTyp.Keys)
                            {
                                foreach (var nod in Nod[key])
                                {
                                    var varVal = G2FElementStatic.GetVarValue(this, Var, dims, dim, 0, refElt.Typ, subTyp[key], -1, null, null, nod.Crd, null, EElementFamily.Solid);
                                    foreach (var res in varVal.Keys)
                                    {
                                        for (int i = 0; i < dim; i++)
                                        { Var[keyMap[res]][nod.Str + i] = varVal[res][i]; }
                                    }
                                }
                            }
                        }
                        break;
                    }
            }
        }
    }

    public class G2FEJoint : G2FElement
    {
        public G2FElement Ref;

        /// <summary>
        /// NodSmp and Smp reach the base constructor as null, so nbrElt needs to be supplied.
        /// Otherwise the base constructor calls FindNeighborElements with those nulls. Ref is set
        /// only after the base constructor has finished.
        /// </summary>
        public G2FEJoint(EFEType femTyp, int dim, int lvl,
            Dictionary<EFEDofType, List<G2FENode>> Nod, Dictionary<DSimplex, List<FElement>> SmpDic,
            D2Domain dom, DSimplex smp, Dictionary<EFEDofType, List<double[]>> are,
            Dictionary<EFEDofType, bool> NbrDom, Dictionary<EFEDofType, bool> NbrCrs,
            List<FElement> nbrElt = null, List<EFEType> nbrTyp = null, double[][] smpCrd = null,
            double[,] vtxDsp = null, List<double[,]> eltDsp = null, G2FElement refElt = null) :
            base(femTyp, dim, lvl, Nod, null, null, SmpDic, dom,
                smp, are, NbrDom, NbrCrs, nbrElt, nbrTyp, smpCrd, vtxDsp, eltDsp)
        {
            Ref = refElt;
        }

        public G2FEJoint(G2FElement elt, G2FElement Ref) :
            base(elt)
        {
            // Set here because the base copy constructor reflects over G2FElement fields, which do
            // not include Ref.
            this.Ref = Ref;
        }

        /// <summary>
        /// Moves this joint's nodes that Ref does not share by t along the simplex normal, and
        /// copies shared nodes unchanged. The sign follows the dot product of the normal with
        /// RefMid. At 0.5 the nodes move by +t·normal; at -0.5 or exactly 0 they move by −t·normal.
        /// </summary>
        internal double[][] GetThickCrd(double t, EFEDofType dofTyp)
        {
            int dim = Crd[0].Length; // Always assume that Dim == Crd[0].Length.
            var RefNrm = new double[dim]; var RefMid = new double[dim];
            var rotMat = new double[dim, dim];
            var thickCrd = Jag.NewDoubleJagged(Crd.Length, dim);
            var sld = Ref;
            RefNrm = Smp.Normal(ref RefNrm, rotMat, 0); RefMid = Vec.Minus(Smp.Cnt, sld.Smp.Cnt, RefMid);
            bool rightAngle = Calc.DotProduct(RefNrm, RefMid) > 0.0;
            RefNrm = Vec.Multiply(RefNrm, rightAngle ? t : -t);
            var orgNod = Nod[dofTyp].Where(n => !sld.Nod[dofTyp].Contains(n)).ToList();
            // Only the first dim+1 nodes are processed, which are the simplex vertices, three in
            // 2D.
            for (int j = 0; j < dim + 1; j++)
            {
                var nod = Nod[dofTyp][j];
                thickCrd[j] = new double[dim];
                thickCrd[j] = orgNod != null && orgNod.Contains(nod) ? Vec.Plus(nod.Crd, RefNrm, thickCrd[j]) :
                    Vec.CopyTo(nod.Crd, thickCrd[j]);
            }
            return thickCrd;
        }
    }
}
