/*
 * Writes the canvas graph to a DXF file with netDxf: curve edges become circles or arcs, edgeless
 * nodes become points and line edges become lines, and every other edge type is skipped.
 */
using System;
using Synevan.Numeric;
using Synevan.Shapes;
using ZalmeRel;
using WelviRel.GUI;
using netDxf;
using netDxf.Entities;


namespace WelviRel.Data
{
  public class DxfExporter
  {

    /// <summary>
    /// Export DXF file.
    /// </summary>
    public static void Export(WelviRelCanvas canvas, string fileName)
    {
      // only supported entities
      // CIRCLE
      // ARC
      // LINE
      // POINT


      var dxf = new DxfDocument();

      foreach (var edge in canvas.Stage.Data.Edges)
      {
        if (edge.Type == EdgeType.Curve)
        {
          // A curve that closes on its own node is written as a full circle even when IsCircle is
          // false.
          if (edge.IsCircle || edge.NodBgn == edge.NodEnd)
          {
            var circle = new Circle(new Vector2(edge.Center.X, edge.Center.Y), edge.Radius);
            dxf.AddEntity(circle);
          }
          else
          {
            // The start angle comes from the end node and the end angle from the begin node, so an
            // edge from (0,2) to (2,0) about (0,0) becomes an arc from 0 to 90 degrees.
            var arc = new Arc(
              new Vector2(edge.Center.X, edge.Center.Y),
              edge.Radius,
              (edge.NodEnd.Position - edge.Center).DirAngle().ToDegrees(),
              (edge.NodBgn.Position - edge.Center).DirAngle().ToDegrees());
            dxf.AddEntity(arc);
          }
        }
      }

      // Insert all nodes
      foreach (var node in canvas.Stage.Data.Nodes)
      {
        if (node.Edges.Count == 0)
        {
          var point = new netDxf.Entities.Point(new Vector2(
            node.Bounds.X,
            node.Bounds.Y));
          dxf.AddEntity(point);
        }

        foreach (var edge in node.Edges)
        {
          // A line edge is listed on both of its nodes, so it is written only from its begin node,
          // once.
          if (edge.Edge.Type == EdgeType.Line && edge.Edge.NodBgn == node)
          {
            var line = new Line(
              new Vector2(
                edge.Edge.NodBgn.Position.X,
                edge.Edge.NodBgn.Position.Y),
              new Vector2(
                edge.Edge.NodEnd.Position.X,
                edge.Edge.NodEnd.Position.Y));

            dxf.AddEntity(line);
          }
        }
      }

      dxf.Save(fileName, false);
    }
        
  }
}
