/*
 * Extends the base finite-element node with two helpers. One writes the node's base text line with
 * its coupling partners appended. The other gathers the elements next to a joint: either the
 * node's own element, or one element for each simplex that supports the joint.
 */
using Telmeza.Fem;
using Synevan.Data;
using Synevan.Mesh;
using Synevan.Parameters;
using System.Collections.Generic;
using System.IO;
using Synevan.Numeric;
using Telmeza.Transform;
using System.Linq;


namespace Synevan.Analysis.G2
{
    public class G2FENode : FENode
    {
        public G2FENode(EFEDofType nodTyp) : base(nodTyp, -1) { }

        public void Write(System.IO.StreamWriter stream, Dictionary<FENode, List<FECoupling>> CplDic)
        {

            string line = Write(stream, false);
            // A node with no entry in CplDic is written with its base line only; each coupling
            // adds the neighbour's ID and orientation, so one node can produce a long line.
            if (CplDic.ContainsKey(this))
            {
                foreach (FECoupling cpl in CplDic[this])
                {
                    line += string.Format(
                        " Nbr:{0,6:G}, Orn:{1,3:G}",
                        cpl.CplNod.ID,
                        cpl.Orn);
                }
            }

            stream.WriteLine(line);
        }

        /// <summary>
        /// Find all G2FELement that are adjacent to joint nod
        /// </summary>
        internal List<FElement> FindAdjacentSolid(G2FEJoint jnt, G2FEM fem)
        {
            List<FElement> eltLst = new List<FElement>();

            if (!(Elt is G2FEJoint JNode))            // if jnt is solid
                eltLst.Add(Elt);
            else
            {
                // For each simplex in the joint's support set, the first element listed for it in
                // fem.SmpDic is added; FirstOrDefault adds null when that list is empty.
                foreach (DSimplex smp in jnt.Smp.Sup)
                    eltLst.Add(fem.SmpDic[smp].FirstOrDefault());
            }

            return eltLst;
        }
    }
}
