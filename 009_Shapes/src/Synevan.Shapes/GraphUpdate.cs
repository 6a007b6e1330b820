/*
 * Accumulates the net effect of graph edits as sets of erased and created nodes, edges and faces,
 * plus traced nodes and per-shape feature replacements. Add(shape) and Remove(shape) record single
 * changes and cancel an opposite entry for the same shape instead of keeping both.
 * Add(GraphUpdate) folds a later update into this one in the same way. Reverse swaps the erased
 * and created sets to describe undoing the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Synevan.Numeric;

namespace Synevan.Shapes
{
    public class GraphUpdate
    {
        /// <summary>
        /// All six sets are typed as SynevanShape, but Add(GraphUpdate) reads them through
        /// OfType&lt;Node&gt;, OfType&lt;Edge&gt; and OfType&lt;Face&gt;. An entry of another type
        /// in oldNodes, oldEdges or oldFaces is therefore not carried over by a merge.
        /// </summary>
        public HashSet<SynevanShape> oldNodes { get; private set; } // erased nodes
        public HashSet<SynevanShape> oldEdges { get; private set; } // erased edges
        public HashSet<SynevanShape> oldFaces { get; private set; } // erased surfaces and volumes
        public HashSet<SynevanShape> newNodes { get; private set; } // created nodes
        public HashSet<SynevanShape> newEdges { get; private set; } // created edges
        public HashSet<SynevanShape> newFaces { get; private set; } // created surfaces and volumes
        
        public HashSet<Node> Trace { get; private set; } // nodes that had one side erased
        public Dictionary<SynevanShape, Dictionary<Type, object>> ReplaceFeatures { get; private set; } // features to be replaced
        
        public GraphUpdate()
        {
            oldNodes = new HashSet<SynevanShape>();
            oldEdges = new HashSet<SynevanShape>();
            oldFaces = new HashSet<SynevanShape>();
            newNodes = new HashSet<SynevanShape>();
            newEdges = new HashSet<SynevanShape>();
            newFaces = new HashSet<SynevanShape>();
            Trace = new HashSet<Node>();
            ReplaceFeatures = new Dictionary<SynevanShape, Dictionary<Type, object>>();
        }

        public void Clear()
        {
           oldNodes.Clear(); oldEdges.Clear(); oldFaces.Clear();
           newNodes.Clear(); newEdges.Clear(); newFaces.Clear();
           Trace.Clear();
           ReplaceFeatures.Clear();
        }

        public GraphUpdate Reverse()
        {
            // Trace is not copied, so the reversed update starts with it empty. ReplaceFeatures
            // entries are copied by key, but the inner dictionaries are the same objects as in
            // this update.
            GraphUpdate reversed = new GraphUpdate();

            foreach(SynevanShape node in oldNodes)
                reversed.newNodes.Add(node);
            foreach(SynevanShape edge in oldEdges)
                reversed.newEdges.Add(edge);
            foreach(SynevanShape face in oldFaces)
                reversed.newFaces.Add(face);
            
            foreach(SynevanShape node in newNodes)
                reversed.oldNodes.Add(node);
            foreach(SynevanShape edge in newEdges)
                reversed.oldEdges.Add(edge);
            foreach(SynevanShape face in newFaces)
                reversed.oldFaces.Add(face);
            
            foreach(var pair in ReplaceFeatures)
                reversed.ReplaceFeatures.Add(pair.Key, pair.Value);

            return reversed;
        }
        
        /// <summary>
        /// Merges an update that comes after this one. A shape erased there that this update
        /// created cancels out: if newEdges holds edge e and update.oldEdges holds e, e leaves
        /// newEdges and never enters oldEdges. Any other erasure is kept, and then the later
        /// update's created shapes are unioned in.
        /// </summary>
        public void Add(GraphUpdate update)
        {
            foreach(var node in update.oldNodes.OfType<Node>())
            {
                if (newNodes.Contains(node)  &&  newNodes.Retrieve(node) == node)
                    newNodes.Remove(node);
                else
                    oldNodes.Add(node);
                // An erased node leaves Trace. The later update's Trace is unioned only after this
                // loop, so nodes that update itself traced are kept.
                if (Trace.Contains(node))
                    Trace.Remove(node);
            }
            newNodes.UnionWith(update.newNodes);
            foreach(var edge in update.oldEdges.OfType<Edge>())
            {
                if (newEdges.Contains(edge)  &&  newEdges.Retrieve(edge) == edge)
                    newEdges.Remove(edge);
                else
                    oldEdges.Add(edge);
            }
            newEdges.UnionWith(update.newEdges);
            foreach(var face in update.oldFaces.OfType<Face>())
            {
                if (newFaces.Contains(face)  &&  newFaces.Retrieve(face) == face)
                    newFaces.Remove(face);
                else
                    oldFaces.Add(face);
            }
            newFaces.UnionWith(update.newFaces);
            Trace.UnionWith(update.Trace);
            // For the same shape key, the later update's feature dictionary replaces the earlier
            // one.
            foreach(var pair in update.ReplaceFeatures)
                ReplaceFeatures[pair.Key] = pair.Value;
        }
        
        /// <summary>
        /// Undoes a recorded erasure when the shape is in the old set, and otherwise records it as
        /// created. On an empty update, Remove(n) then Add(n) leaves both node sets empty.
        /// </summary>
        public void Add(SynevanShape shape)
        {
            if (shape is Node)
            {
                Node node = shape as Node;
                // Besides the Contains test, the Retrieve result must also compare == to this
                // shape before the erasure is cancelled.
                if (oldNodes.Contains(node)  &&  oldNodes.Retrieve(node) == node)
                    oldNodes.Remove(node);
                else
                    newNodes.Add(node);
            }
            if (shape is Edge)
            {
                Edge edge = shape as Edge;
                if (oldEdges.Contains(edge)  &&  oldEdges.Retrieve(edge) == edge)
                    oldEdges.Remove(edge);
                else
                    newEdges.Add(edge);
            }
            if (shape is Face)
            {
                Face face = shape as Face;
                if (oldFaces.Contains(face)  &&  oldFaces.Retrieve(face) == face)
                    oldFaces.Remove(face);
                else
                    newFaces.Add(face);
            }
        }
        
        /// <summary>
        /// Mirror of Add(shape): cancels a recorded creation, and otherwise records the shape as
        /// erased. Neither method touches Trace or ReplaceFeatures.
        /// </summary>
        public void Remove(SynevanShape shape)
        {
            if (shape is Node)
            {
                Node node = shape as Node;
                if (newNodes.Contains(node)  &&  newNodes.Retrieve(node) == node)
                    newNodes.Remove(node);
                else
                    oldNodes.Add(node);
            }
            if (shape is Edge)
            {
                Edge edge = shape as Edge;
                if (newEdges.Contains(edge)  &&  newEdges.Retrieve(edge) == edge)
                    newEdges.Remove(edge);
                else
                    oldEdges.Add(edge);
            }
            if (shape is Face)
            {
                Face face = shape as Face;
                if (newFaces.Contains(face)  &&  newFaces.Retrieve(face) == face)
                    newFaces.Remove(face);
                else
                    oldFaces.Add(face);
            }
        }
        
        public override string ToString()
        {
            // Reports set sizes only, e.g. "oldNodes=1, oldEdges=2, ..."; Trace and
            // ReplaceFeatures are not shown.
            return string.Format("oldNodes={0}, oldEdges={1}, oldFaces={2}, newNodes={3}, newEdges={4}, newFaces={5}",
                                 oldNodes.Count, oldEdges.Count, oldFaces.Count, newNodes.Count, newEdges.Count, newFaces.Count);
        }
        
    }
}
