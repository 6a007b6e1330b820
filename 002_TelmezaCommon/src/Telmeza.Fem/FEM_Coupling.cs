using Synevan.Data;
using Synevan.Numeric;



namespace Telmeza.Fem
{
    /// <summary>
    /// Stores a temporary element neighboring a coupled element
    /// </summary>
    public class FECoupling
    {
        /// <summary>
        /// coupled node of current element 
        /// </summary>
        public FENode CplNod;
        /// <summary>
        /// neighbor element that is hosting a coupled node of current element 
        /// </summary>
        public FElement CplElt;
        /// <summary>
        /// current element with a coupled node
        /// </summary>
        public FElement CurElt;
        /// <summary>
        /// orientation of current element
        /// </summary>
        public int Orn;

    }

}
