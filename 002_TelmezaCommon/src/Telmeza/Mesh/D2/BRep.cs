/*
 * Holds mesh counts, index sets, lengths, a volume factor and a list of D2Domain objects.
 * AddDomain is the only behaviour: it builds one domain and appends it.
 */
using System.Collections.Generic;
using Synevan.Shapes;
using Telmeza.Extensions;
using Synevan.Numeric;


namespace Telmeza.Mesh.D2 {
    public class BRep {
        public int TotSmp { get; set; }

        public int TotIfc { get; set; }

        public int TotNod { get; set; }

        public double VolFct { get; set; }

        public int[][] NodSet { get; set; }

        public int[][] SmpSet { get; set; }

        public int[][] FrtSet { get; set; }

        public int[][] EdgSet { get; set; }

        public double[] Len { get; set; }

        public List<D2Domain> Dom { get; set; }

        public BRep() {
            Dom = new List<D2Domain>();
        }

        /// <summary>
        /// getSze is passed unchanged to the D2Domain constructor. The domain is appended after any
        /// existing ones, so list order follows call order.
        /// </summary>
        public D2Domain AddDomain(SynevanShape shape, SimplexMesh mesh, bool getSze = true) {
            D2Domain dom = new D2Domain(shape, mesh, getSze);
            Dom.Add(dom);

            return dom;
        }
    }
}
