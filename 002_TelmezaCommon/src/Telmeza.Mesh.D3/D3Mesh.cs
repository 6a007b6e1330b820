/*
 * Stores a simplex mesh's domains by dimension along with its sizing settings, and builds the
 * background sizing field from them.
 */
using System.Collections.Generic;
using System.Linq;
using Synevan.Mesh;
using Synevan.Numeric;

namespace Telmeza.Mesh.D3 {
    public class D3Mesh {
        #region Variables
        
        public int Dim;
        public Box Box;
        public double SclFct;
        public double MinSze;
        public double MaxSze;
        public double MaxRto;
        public int lvlSze;

        public Dictionary<int, List<DDomain>> Dom;
        public Dictionary<int, double> EltFrt;

        public D3Back Bck;

        #endregion

        #region Constructor
        public D3Mesh() { }

        public D3Mesh Build(Dictionary<int, List<DDomain>> domains, DNode[] nodes) {
            Dom = domains;
            // nodes must be non-empty; the first node's coordinate count sets Dim.
            Dim = nodes[0].Crd.Length;
            Box = new Box(Dim, null, null);
            int mdim = Dom.Keys.Max();
            // The highest domain dimension sets the size of the background's per-dimension tables.
            Bck = new D3Back(mdim).Build(this, nodes);
            return this;
        }
        #endregion
    }
}
