using System;
using System.Linq;
using System.Collections.Generic;
using Synevan.Numeric;
using Synevan.Mesh;

namespace Telmeza.Mesh.D2
{
    /// <summary>
    /// Basic structure holding data for 2 dimensional nodes
    /// </summary>
    public class D2Node : DNode {
        /// <summary>
        /// Holds the desired node size in the current node's position
        /// </summary>
        internal double sze;
        /// <summary>
        /// Accessor to the node size
        /// </summary>
        public double Sze {
            get {
                return sze;
            }
            set {
                sze = value;
            }
        }
        /// <summary>
        /// Accessor to list of fronts this node is currently in
        /// </summary>
        public HashSet<Front> Frt { get; set; }
        /// <summary>
        /// Constructor for 2D node requires coordinates. The ID is optional
        /// </summary>
        /// <param name="pntCrd">New global coordinates</param>
        /// <param name="ID">Global ID for this node</param>
        public D2Node(double[] pntCrd, int ID = (-1)) : base(pntCrd, ID) {
            Frt = new HashSet<Front>();
        }

    }
    /// <summary>
    /// Provides functions that operate on objects of type Dnode[]
    /// </summary>
    public static class D2NodeExtensions {
        /// <summary>
        /// Determines if node set contains a subset given node pointers
        /// </summary>
        /// <param name="nodSet"> node set to be checked</param>
        /// <param name="nodSub"> subset of nodes to check </param>
        /// <param name="numNod"> minimum number of nodes in subset that have to be found</param>
        /// <param name="nodLst"> nodes from subset that are actually found </param>
        /// <returns> true is the subset was found. Otherwise false. The matching boundary can be fount in the nodLst at the finding index </returns>
        public static Boolean Contains (this DNode[] nodSet, DNode[] nodSub, int numNod = 0, List<DNode> nodLst = null) {
            // numNod 0 requires every node of nodSub, so an empty nodSub returns true. A positive
            // value stops after that many matches (capped at nodSub.Length), e.g. 2 of 3 nodes. A
            // negative value succeeds on any match. Nodes are compared by reference, and a
            // duplicate in nodSub counts again.
            if (numNod == 0 && nodSub.Length > nodSet.Length) {
                return false;
            }
            int numFnd = 0;
            int total = (numNod == 0) ? nodSub.Length : Math.Min(nodSub.Length, numNod);
            Boolean store = (nodLst != null) ? true : false;
            
            // nodLst is emptied first, then receives the matched nodes in nodSub order.
            if (store) {
                nodLst.Clear();
            }
            for (int i=0; i<nodSub.Length; i++) {
                for (int j=0; j<nodSet.Length; j++) {
                    if (nodSub [i] == nodSet [j]) {
                        if (store) {
                            nodLst.Add( nodSub [i]);
                        }
                        numFnd += 1;
                        break;
                    }
                }
                // The total >= 0 test keeps a negative count from ending the scan early.
                if (numFnd == total && total >= 0) {
                    break;
                }
                    
            }
            
            if (total < 0) {
                if (numFnd > 0) {
                 return true;
                } else {
                    return false;
                }
            } else 
                if (numFnd != total) {
                    return false;
                }
            
            return true;
        }
        /// <summary>
        /// Finds if at least one node in set is in another set
        /// </summary>
        /// <param name="setOne"> global nodes of first set</param>
        /// <param name="setTwo"> global nodes of second </param>
        /// <param name="nodLst"> at least one node from both sets </param>
        /// <returns> true if at least one node from both sets is found </returns>
        public static Boolean IntersectsWith (this DNode[] setOne, DNode[] setTwo, ref List<DNode> nodLst) {
            // Entries already in nodLst are kept and count toward the result. A node is added once
            // for each equal node in setTwo.
            if (nodLst == null) {
                nodLst = new List<DNode>();
            }
            foreach (var setOneNode in setOne) {
                foreach (var setTwoNode in setTwo) {
                    if (setOneNode == setTwoNode) {
                        nodLst.Add(setOneNode);
                    }
                }
            }
            return nodLst.Count() > 0;
        }
        /// <summary>
        /// Converts a node set to a matrix
        /// </summary>
        /// <param name="nodSet"> node set to use</param>
        /// <param name="crdSet"> output coordinates to return</param>
        /// <returns> returns crd matrix when successful</returns>
        public static double[,] ToMatrix(this DNode[] nodSet, ref double[,] crdSet) {

            // A null crdSet takes its width from nodSet[0], so an empty nodSet throws
            // IndexOutOfRangeException.
            if (crdSet == null) {
                crdSet = new double[nodSet.Length, nodSet[0].Crd.Length];
            }
            for (int j = 0; j < nodSet.Length; j++) {
                    Vec.CopyTo (nodSet[j].Crd, crdSet, j);
            }
            return crdSet;
        }
    }
}
