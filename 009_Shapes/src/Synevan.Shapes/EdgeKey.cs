/*
 * Pairs an edge with a sort key and an optional Par value, and keeps in Pos the linked-list node
 * that holds this entry.
 */
using System.Collections.Generic;
using System.Windows;

namespace Synevan.Shapes
{
    public class EdgeKey
    {
        public LinkedListNode<EdgeKey> Pos { get; set; }
        public double Key { get; set; }
        public double Par { get; set; }
        public Edge Edge { get; set; }

        public EdgeKey(Edge edge, double key)
        {
            this.Edge = edge;
            this.Key = key; ;
        }
    }
}
