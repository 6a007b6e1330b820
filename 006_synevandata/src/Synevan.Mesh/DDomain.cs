using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Synevan.Numeric;

namespace Synevan.Mesh
{
    /// <summary>
    /// A node in a graph of domains linked downward through Chl and upward through Sup. A domain
    /// can be reached through more than one parent, which is why the collectors below fill a
    /// HashSet.
    /// </summary>
    public class DDomain
    {
        public int ID;      // unique domain identification key
		public int Lvl;		// domain topology level 
							// level == 0 means domains contains simplexes of largest dimensions
        public List<DDomain> Chl;      // list of references to child domains
        public List<DDomain> Sup;      // list of references to superior domains
        public List<DSimplex> Smp;      // list of references to simplexes that belong to this domain
        public List<DSimplex> Ifc;		// list of references to interfaces between simplexes of this domain and its superior domains
        public Numeric.Box Box;			// bounding box of the simplexes of this domain
        public Tree Tre;                // simplexes in a tree structure to accelerate search for bestfit simplex
        public double Sze;				// size of domain (volume, area, length)
        public double MaxSze;			// user specified maximum size for simplexes inside this domain

        public DDomain(int ID = 0, int lvl = 0)
        {
            this.ID = ID;
            Lvl = lvl;
            Ifc = new List<DSimplex>();
            Smp = new List<DSimplex>();
            Chl = new List<DDomain>();
            Sup = new List<DDomain>();
        }

        /// <summary>
        ///      Get all domains in branch that belong to a topology level
        /// </summary>
        /// <param name="lvl"></param>
        /// <param name="domLst"></param>
        /// <returns></returns>
        public HashSet<DDomain> GetChildren(int lvl, HashSet<DDomain> domLst)
        {
            // The walk stops at the first domain on the requested level and does not go below it.
            // Results go into the caller's set, so it must not be null. If no domain has that
            // level, the set comes back unchanged.
            if (Lvl == lvl)
            {
                domLst.Add(this);
            }
            else
            {
                foreach (var dom in Chl)
                {
                    dom.GetChildren(lvl, domLst);
                }
            }
            return domLst;
        }
        /// <summary>
        /// This mirrors GetChildren but follows Sup upward instead of Chl downward.
        /// </summary>
        public HashSet<DDomain> GetSuperiors(int lvl, HashSet<DDomain> domLst)
        {
            if (Lvl == lvl)
            {
                domLst.Add(this);
            }
            else
            {
                foreach (var dom in Sup)
                {
                    dom.GetSuperiors(lvl, domLst);
                }
            }
            return domLst;
        }

        /// <summary>
        /// Get all leaf node vertices in branch
        /// </summary>
        /// <param name="vtxLst"></param>
        /// <returns></returns>
        public HashSet<DNode> GetVertices(HashSet<DNode> vtxLst)
        {
            // Only domains with no children contribute vertices. A childless domain with no
            // simplexes adds nothing. A domain that has children uses only its children's
            // vertices, even if its own Smp is filled.
            if (this.Chl.Count == 0 && this.Smp.Count > 0)
            {
                // get vertices of leaf nodes
                foreach (var smp in Smp)
                {
                    foreach (var nod in smp.Nod)
                    {
                        vtxLst.Add(nod);
                    }
                }
            }
            else
            {
                foreach (var dom in Chl)
                {
                    dom.GetVertices(vtxLst);
                }
            }
            return vtxLst;
        }

        /// <summary>
        /// If called from some node finds the domain where the the subsimplex is contained, and the 
        /// simplex in that domain that contains the sub 
        /// </summary>
        /// <param name="sub"></param>
        /// <returns></returns>
        public DSimplex GetSimplex(DSimplex sub)
        {
            // This climbs from sub through its superior simplexes until their domain level matches
            // this one. It returns a simplex only if it belongs to this very domain, and null
            // otherwise. sub.Dom must be set.
            if (Lvl == sub.Dom.Lvl)
            {
                // this is the correct domain
                if (sub.Dom == this)
                {
                    return sub;
                }
            }
            else
            {
                foreach (var sup in sub.Sup)
                {
                    var s = GetSimplex(sup);
                    if (s != null)
                    {
                        return s;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Create a tree structure for faster search
        /// </summary>
        public void BuildTree()
        {
            // Box must be set first, because its dimension drives the tree sizes. For 2 dimensions
            // this passes 25 and 4; for 3 dimensions, 125 and 8.
            var nOfDims = Box.Bot.Length;
            var nOfBoxesPerSide = (int)Math.Pow(5, nOfDims);
            Tre = Tree.MakeTree(Smp, nOfDims, nOfBoxesPerSide, (int)Math.Pow(2, nOfDims), Box);
        }

        public void ReadXml(XElement domainNode)
        {

        }

        /// <summary>
        /// Attributes are written before any child element, because XmlWriter does not accept
        /// attributes after element content has started. ID lists are comma separated. Simplexes
        /// are separated by ";", each written as "ID,nodeID,nodeID,…".
        /// </summary>
        public void WriteXml(XmlWriter writer, bool writeInterfaces = false)
        {
            var ofmt = CultureInfo.InvariantCulture;
            writer.WriteAttributeString("ID", ID.ToString(ofmt));
            writer.WriteAttributeString("Lvl", Lvl.ToString(ofmt));
            if (Chl != null)
            {
                var lstRef = string.Join(",", Chl.Select(d => d.ID.ToString(CultureInfo.InvariantCulture)));
                writer.WriteElementString("Children", lstRef);
            }
            if (Sup != null)
            {
                var lstRef = string.Join(",", Sup.Select(d => d.ID.ToString(CultureInfo.InvariantCulture)));
                writer.WriteElementString("Superiors", lstRef);
            }
            if (Smp != null)
            {
                string lstSmp = string.Join(";", Smp.Select(s => s.ID.ToString(ofmt) + "," +
                                                                 string.Join(",", s.Nod.Select(n => n.ID.ToString(ofmt)))));
                writer.WriteElementString("Simplexes", lstSmp);
            }
            // Interfaces are written only when writeInterfaces is true.
            if (Ifc != null & writeInterfaces)
            {
                var lstSmp = string.Join(";", Ifc.Select(i => i.ID.ToString(ofmt) + "," +
                                                              string.Join(",", i.Nod.Select(n => n.ID.ToString(ofmt)))));
                writer.WriteElementString("Interfaces", lstSmp);
            }
        }
    }
}
