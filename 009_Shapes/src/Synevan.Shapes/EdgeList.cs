/*
 * Holds EdgeKey entries in a linked list and stores each entry's own node in its Pos, so an entry
 * can reach its neighbours directly. The keyed Add keeps entries in ascending key order, while the
 * short Add appends them in call order. Find locates an entry by edge and key, and Between
 * collects edges whose keys fall in an angular range on [0, 2π].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Synevan.Numeric;

namespace Synevan.Shapes
{
    public class EdgeList : LinkedList<EdgeKey>
    {
        /// <summary>
        /// Inserts before the first entry with a larger key. Keys within 1e-08 of each other count
        /// as equal, and then edge.OnRight at pnt decides the order. If the same edge is already
        /// there at an equal key, nothing is inserted, that edge is returned in twin and the method
        /// returns null. For example, with keys 0.5 and 1.2, a new key 1.0 goes before 1.2.
        /// </summary>
        public LinkedListNode<EdgeKey> Add(Edge edge, Point pnt, double key, ref Edge twin, double par = -1)
        {
            if (edge == null)
                return null;

            var edgeKey = new EdgeKey(edge, key) { Par = par };

            var node = First;
            while (node != null)
            {
                var currKey = node.Value;
                var currEdge = currKey.Edge;
                if (Math.Abs(key - currKey.Key) < 1e-08)
                {
                    if (edge.Equals(currEdge))
                    {
                        twin = currEdge;
                        return null;
                    }
                    else if (edge.OnRight(currEdge, key, pnt))
                        break;
                }
                else if (key < currKey.Key)
                    break;

                node = node.Next;
            }

            if (node != null)
                return edgeKey.Pos = AddBefore(node, edgeKey);

            return edgeKey.Pos = AddLast(edgeKey);
        }

        public LinkedListNode<EdgeKey> Add(Edge edge, double key)
        {
            if (edge == null)
                return null;

            var edgeKey = new EdgeKey(edge, key);
            return edgeKey.Pos = AddLast(edgeKey);
        }

        /// <summary>
        /// Matches the edge by reference and the key by exact equality, so 1.0 and 1.0000001 do not
        /// match.
        /// </summary>
        public LinkedListNode<EdgeKey> Find(Edge edge, double key)
        {
            if (edge == null)
                return null;

            foreach (var item in this)
                if (item.Edge == edge && item.Key == key)
                    return item.Pos;

            return null;
        }

        /// <summary>
        /// Both ends of the range are inclusive. When keyBgn exceeds keyEnd, the range wraps past
        /// 2π: keyBgn 5.5 and keyEnd 0.5 gather keys in [5.5, 2π] and [0, 0.5].
        /// </summary>
        public HashSet<Edge> Between(double keyBgn, double keyEnd)
        {
            if (keyBgn <= keyEnd)
                return new HashSet<Edge>(this.Where(i => i.Key >= keyBgn && i.Key <= keyEnd).Select(i => i.Edge).ToList());

            // keyBgn > keyEnd
            var edges = this.Where(i => i.Key >= keyBgn && i.Key <= 2 * Math.PI).
                Select(i => i.Edge).ToList();
            edges.AddRange(this.Where(i => i.Key >= 0 && i.Key <= keyEnd).Select(i => i.Edge));
            return new HashSet<Edge>(edges);
        }
    }
}
