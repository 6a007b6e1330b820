/*
 * Finds which nodes of a finite element lie on one of its boundaries and copies their coordinates
 * into a matrix. GetNodes picks the node indices: joints are matched by coordinates or by edge
 * side, and other elements by requiring each listed area coordinate to be zero at every fixed
 * simplex vertex. ToMatrix builds the fixed-vertex list when it is not given, calls GetNodes, then
 * writes one row per chosen node, from the element coordinates for Time and from the node
 * coordinates of the dof type otherwise.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Shapes;
using Synevan.Mesh;
using C = Telmeza.Fem;

namespace Synevan.Analysis.G2
  {
    public class G2FEBoundary : C.FEBoundary
      {
        internal static bool SurfaceLoadPresent;
        public G2FEBoundary(C.FElement elt) : base(elt) { }
        public List<int> GetNodes(List<double[]> are, EFEDofType dof, List<int> areFxd = null, EEdgeSide side = EEdgeSide.Start)
          {
            // A single-node element returns index 0 whatever the boundary or side.
            if (Elt.Nod.ContainsKey(dof) && Elt.Nod[dof].Length == 1) return new List<int> { 0 }; // this element has only one node
            var nod = new List<int>();

            // special case for joints
            if (Elt is G2FEJoint)
              {
                // When the boundary simplex is the element's own simplex, the two nodes are chosen
                // by edge side instead of by coordinate matching.
                if (Smp == Elt.Smp)
                  {
                    double[][] crd;
                    if (dof == EFEDofType.Time)
                        crd = Elt.Crd;
                    else
                        crd = Elt.Nod[dof].Select(n => n.Crd).ToArray();
                    switch (side)
                      {
                        case EEdgeSide.Start:
                            nod.Add(1);
                            // Node 1 is always taken; node 2 is added unless it coincides with
                            // node 1 within 1e-12, in which case node 0 is used.
                            if (Vec.Equal(crd[1], crd[2], 1e-12))
                                nod.Add(0);
                            else
                                nod.Add(2);
                            break;
                        case EEdgeSide.End:
                            nod.Add(2);
                            // Node 2 is always taken; node 1 is added unless it coincides with
                            // node 0 within 1e-12, in which case node 0 is used.
                            if (Vec.Equal(crd[0], crd[1], 1e-12))
                                nod.Add(0);
                            else
                                nod.Add(1);
                            break;
                        default: break;
                      }
                    return nod;
                  }
                else
                  {
                    double[][] crd = dof == EFEDofType.Time ? Elt.Crd : Elt.Nod[dof].Select(n => n.Crd).ToArray();
                    for (int i = 0; i < crd.Length; i++)
                      {
                        // Keeps every node whose coordinates match some boundary simplex node
                        // within 1e-12.
                        if (Smp.Nod.Any(n => Vec.Equal(n.Crd, crd[i], 1e-12)))
                            nod.Add(i);
                      }
                  }
              }
            else
              {
                // Collects the element simplex vertices missing from the boundary; for a triangle
                // A, B, C with boundary A, B this gives {2}.
                if (areFxd == null)
                  {
                    areFxd = new List<int>();
                    for (int i = 0; i < Elt.Smp.Nod.Length; i++)
                      {
                        if (!Smp.Nod.Contains(Elt.Smp.Nod[i]))
                            areFxd.Add(i);
                      }
                  }

                for (int i = 0; i < are.Count; i++)
                  {
                    bool flag = true;
                    for (int j = 0; j < areFxd.Count; j++)
                      {
                        // Exact comparison: with areFxd {2}, {0.5, 0.5, 0} is kept and {0.2, 0.3,
                        // 0.5} is rejected.
                        if (are[i][areFxd[j]] != 0.0)
                          {
                            flag = false;
                            break;
                          }
                      }
                    if (flag)
                        nod.Add(i);
                  }
              }
            return nod;
          }
        public double[,] ToMatrix(int dim, List<double[]> are, EFEDofType parTyp, double[,] parSet = null, List<int> areFxd = null)
          {
            if (areFxd == null)
              {
                areFxd = new List<int>();
                for (int i = 0; i < Elt.Smp.Nod.Length; i++)
                  {
                    if (!Smp.Nod.Contains(Elt.Smp.Nod[i]))
                        areFxd.Add(i);
                  }
              }

            // Joints reach here with the default Start side.
            var nod = GetNodes(are, parTyp, areFxd);
            // A supplied parSet needs at least nod.Count rows and dim columns.
            if (parSet == null) parSet = new double[nod.Count, dim];
            if (parTyp == EFEDofType.Time)
              {
                for (int i = 0; i < nod.Count; i++)
                  {
                    for (int j = 0; j < dim; j++)
                        parSet[i, j] = Elt.Crd[nod[i]][j];
                  }
              }
            else
              {
                for (int i = 0; i < nod.Count; i++)
                    Vec.CopyTo(Elt.Nod[parTyp][nod[i]].Crd, parSet, i, -1);
              }
            return parSet;
          }
      }
}
