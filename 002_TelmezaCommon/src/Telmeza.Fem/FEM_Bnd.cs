using System.IO;
using System.Collections.Generic;

using Synevan.Data;
using Synevan.Mesh;

namespace Telmeza.Fem
{
    /// <summary>
    /// Stores an element plus a oriented simplex representing its edge or face from opposite element negihbor
    /// </summary>
    public class FEBoundary
    {
        /// <summary>
        /// Global ID of this bondary base does not matter
        /// </summary>
        public int ID;
        /// <summary>
        /// Oriented simplex for this boudnary. It should have normals pointing out of the elements centroid
        /// </summary>
        public DSimplex Smp;
        /// <summary>
        /// Element that owns this boundary
        /// </summary>
        public FElement Elt;
        /// <summary>
        /// Counters are kept per element type, so boundary IDs are unique only within one type.
        /// </summary>
        internal static Dictionary<EFEType, int> IDs = new Dictionary<EFEType, int>();
        /// <summary>
        /// constructor with autmatic ID increment
        /// </summary>
        /// <param name="elt"> element that owns this boundary </param>
        public FEBoundary (FElement elt) {
            EFEType femTyp = elt.Typ;
            // The first boundary of an element type gets ID 0 and each later one increments that
            // type's counter, so IDs run 0, 1, 2 per type.
            ID = IDs.ContainsKey (femTyp) ? ++IDs [femTyp] : IDs [femTyp] = 0;
            Elt = elt;
        }
        /// <summary>
        /// Resets the boundary ID
        /// </summary>
        public static void ResetID() {
            // After clearing, the next boundary of every type restarts at ID 0.
            IDs.Clear();
        }
        /// <summary>
        /// column output for a boundary
        /// </summary>
        /// <param name="stream">file output </param>
        public void Write(StreamWriter stream) {
            string line = string.Format("Bnd:{0,4:G}, Elt:{1,4:G} ", ID, Elt.ID);
            stream.WriteLine(line);
        }
    }
}
