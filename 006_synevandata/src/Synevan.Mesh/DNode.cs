using System;
using System.IO;

namespace Synevan.Mesh
{
    public class DNode
    {
        public static int IDs = -1;    // keeps track of number of each vertex, avoids duplicates
        public int ID;
        public double[] Crd;

        /// <summary>
        ///     Special constructor that omits the ID assignment, if ID is provided
        /// </summary>
        /// <param name="crd"></param>
        /// <param name="ID"></param>
        public DNode(double[] crd, int ID = -1)
        {
            // A caller-given ID raises the shared counter, so later automatic IDs stay above it.
            // For example, with IDs at 4, new DNode(crd, 10) sets IDs to 10 and the next automatic
            // node gets 11.
            this.ID = ID == -1 ? ++IDs : ID;
            IDs = Math.Max(IDs, ID);

            // The coordinates are copied, so changing the caller's array later does not move the
            // node.
            Crd = new double[crd.Length];
            Numeric.Vec.CopyTo(crd, Crd);  // deep copy for safety 
        }

        public string Write(StreamWriter stream, bool finish = true)
        {
            var s = "";
            for (var i = 0; i < Crd.Length; i++)
            {
                s += string.Format("Crd{0,1:G}: {1,24:0.0000000000000000E+00}  ", i, Crd[i]);
            }
            if (finish) stream.WriteLine(s);
            return s;
        }
    }
}
