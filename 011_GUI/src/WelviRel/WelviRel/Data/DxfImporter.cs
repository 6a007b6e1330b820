/*
 * Parses a text DXF stream into graph shapes grouped by layer name, and inserts chosen layers into
 * a canvas graph. Import reads code/value line pairs in one pass. Before the ENTITIES section it
 * only notes section names, layer table entries and the $ANGDIR header value. From there on it
 * hands each LINE, CIRCLE, ARC, POINT, POLYLINE and LWPOLYLINE to a Read method. Each Read method
 * consumes pairs up to the next group code 0 and returns that pair through its out parameter, so
 * the main loop dispatches it without reading again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Synevan.Shapes;
using ZalmeRel;
using Synevan.Numeric;

namespace WelviRel.Data
{
  public class DxfImporter
  {
    /// <summary>
    /// Shared by all Read methods; each pair read advances it by two lines.
    /// </summary>
    private readonly StreamReader dxfReader;

    /// <summary>
    /// Disposing the StreamReader at the end also closes the passed stream. Layers declared in the
    /// LAYER table appear in the result even when they hold no shapes.
    /// </summary>
    public static Dictionary<string, List<SynevanShape>> Import(Stream stream)
    {
      using (var reader = new StreamReader(stream))
      {
        var importer = new DxfImporter(reader);
        return importer.Import();
      }
    }

    /// <summary>
    /// Takes lists as returned by Import, for example a subset of its Values; shapes that are
    /// neither Node nor Edge are not inserted.
    /// </summary>
    public static void InsertShapes(IEnumerable<List<SynevanShape>> selectedLayers, SynevanCanvasBase canvas)
    {
      var graph = canvas.Stage.Data;

      foreach (var layer in selectedLayers)
      {
        // add all nodes first, otherways edges don't connect to the correct nodes
        foreach (var node in layer.Where(s => s is Node))
        {
          graph.Insert(node);
        }

        // add all edges next
        foreach (var edge in layer.Where(s => s is Edge))
        {
          graph.Insert(edge);
        }
      }
    }

    /// <summary>
    /// Holds the $ANGDIR header value; 0, the default when none is read, makes ReadArc swap start
    /// and end angles.
    /// </summary>
    int clockwiseAngles = 0;

    #region Constructor

    private DxfImporter(StreamReader _dxfReader)
    {
      this.dxfReader = _dxfReader;
    }

    #endregion

    #region Import Functions

    private Dictionary<string, List<SynevanShape>> Import()
    {
      var layers = new Dictionary<string, List<SynevanShape>>();

      // Once set, it stays true for the rest of the file, so pairs in any later section are also
      // matched against entity names.
      bool entitySection = false;
      // The first pair is read here because every branch below leaves the next unprocessed pair in
      // pair.
      var pair = ReadPair();

      // As long as the EOF (End Of File) marker was not found
      while (pair.Value != "EOF" && !dxfReader.EndOfStream)
      {
        // If we found a code pair
        if (pair.Key == 0)
        {

          if (!entitySection)
          {
            switch (pair.Value)
            {
              // If we found a code pair that relates to a section we will check if there is a entities section
              case "SECTION":
                // ReadSection stops at the name pair (code 2), which the loop then passes over
                // through the non-zero branch.
                var section = ReadSection(out pair);
                if (section == "ENTITIES") entitySection = true;
                break;
              // A LAYER record from the tables registers its name even if no entity uses it.
              case "LAYER":
                var layer = ReadLayer(out pair);
                VerifyLayer(layers, layer);
                break;
              default:
                pair = ReadPair();
                break;
            }
          }
          else
          {
            switch (pair.Value)
            {
              // Here we will call the functions for reading specific entities
              case "LINE":
                string line_layer;
                var nodesAndLine = ReadLine(out line_layer, out pair);
                // VerifyLayer must run before the indexer, which would throw for a layer name seen
                // for the first time.
                VerifyLayer(layers, line_layer);
                layers[line_layer].AddRange(nodesAndLine);
                break;
              case "CIRCLE":
                string circle_layer;
                var circle = ReadCircle(out circle_layer, out pair);
                VerifyLayer(layers, circle_layer);
                layers[circle_layer].AddRange(circle);
                break;
              case "ARC":
                string arc_layer;
                var node_arc = ReadArc(out arc_layer, out pair);
                VerifyLayer(layers, arc_layer);
                layers[arc_layer].AddRange(node_arc);
                break;
              case "POINT":
                string point_layer;
                var node_p = ReadPoint(out point_layer, out pair);
                VerifyLayer(layers, point_layer);
                layers[point_layer].AddRange(node_p);
                break;
              case "POLYLINE":
                string polyline_layer;
                var nodesAndline_pl = ReadPolyline(out polyline_layer, out pair);
                VerifyLayer(layers, polyline_layer);
                layers[polyline_layer].AddRange(nodesAndline_pl);
                break;
              case "LWPOLYLINE":
                string lwPlineLayer;
                var nodesAndLine_lwPl = ReadLwPolyline(out lwPlineLayer, out pair);
                VerifyLayer(layers, lwPlineLayer);
                layers[lwPlineLayer].AddRange(nodesAndLine_lwPl);
                break;
              default:
                pair = ReadPair();
                break;
            }
          }
        }
        else
        {
          // The newly read pair, not the current one, is compared with $ANGDIR.
          pair = ReadPair();
          if (pair.Value == "$ANGDIR")
          {
            // Used for drawing arcs, needed for angle calculation
            pair = ReadPair();
            // If the code is not 70, clockwiseAngles is left unchanged and this pair is handled on
            // the next iteration.
            if (pair.Key == 70)
            {
              clockwiseAngles = Int32.Parse(pair.Value);
            }
          }
        }

      }
      return layers;
    }

    /// <summary>
    /// Adds an empty list only for unseen names, so repeated layer records and entities share one
    /// list.
    /// </summary>
    void VerifyLayer(Dictionary<string, List<SynevanShape>> shapes, string layer)
    {
      if (!shapes.ContainsKey(layer))
      {
        shapes.Add(layer, new List<SynevanShape>());
      }
    }

    #endregion

    #region Read Functions

    /// <summary>
    /// Reads a group code line and then a value line. int.TryParse accepts surrounding spaces on
    /// the code, but a null line at end of stream or a non-integer code throws, and that is what
    /// ends the read loops on a truncated file.
    /// </summary>
    private KeyValuePair<int, string> ReadPair()
    {
      int code;
      string codeString = dxfReader.ReadLine();

      if (!Int32.TryParse(codeString, out code))
      {
        throw new Exception("Invalid code (" + codeString + ")");
      }

      // The value is not trimmed, and it is null when the stream ends right after the code line.
      string value = dxfReader.ReadLine();
      return new KeyValuePair<int, string>(code, value);
    }

    /// <summary>
    /// Returns the first code 2 value before the next code 0, or an empty string if there is none;
    /// after a match, code holds the name pair rather than a code 0 pair.
    /// </summary>
    private string ReadSection(out KeyValuePair<int, string> code)
    {
      // Reads a section and find all entities this section holds (e.g Lines, Arcs, ect),
      // Function only returns name of the section
      string ret = "";
      code = ReadPair();
      while (code.Key != 0)
      {
        if (code.Key == 2)
        {
          ret = code.Value;
          break;
        }
        code = ReadPair();
      }
      return ret;
    }

    /// <summary>
    /// Missing coordinates stay NaN and the layer defaults to 0. Each line gets two new nodes, so
    /// lines sharing an endpoint come back with separate Node objects.
    /// </summary>
    private IEnumerable<SynevanShape> ReadLine(out string layer, out KeyValuePair<int, string> code)
    {
      // Reads all data for line entities.
      layer = "0";
      double x1 = double.NaN;
      double y1 = double.NaN;
      double x2 = double.NaN;
      double y2 = double.NaN;

      code = ReadPair();
      while (code.Key != 0)
      {
        switch (code.Key)
        {
          // Layer
          case 8:
            layer = code.Value;
            break;

          // Starting X
          case 10:
            x1 = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // Starting Y
          case 20:
            y1 = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // Ending X
          case 11:
            x2 = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // Ending Y
          case 21:
            y2 = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          case 9:

            break;
        }
        code = ReadPair();
      }

      var bgn = new Node(new Point(x1, y1));
      var end = new Node(new Point(x2, y2));
      return new SynevanShape[] { bgn, end, new Edge(EdgeType.Line, bgn, end) };
    }

    private IEnumerable<SynevanShape> ReadArc(out string layer, out KeyValuePair<int, string> code)
    {
      // Reads data for arc entities
      layer = "0";
      double x = double.NaN;
      double y = double.NaN;
      double r = double.NaN;
      double startAngle = double.NaN;
      double endAngle = double.NaN;

      code = ReadPair();
      while (code.Key != 0)
      {
        switch (code.Key)
        {
          // Layer
          case 8:
            layer = code.Value;
            break;

          // Middlepoint X
          case 10:
            x = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // Middlepoint Y
          case 20:
            y = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // Radius
          case 40:
            r = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // Start angle
          case 50:
            // Angles arrive in degrees and are converted to radians for Math.Cos and Math.Sin
            // below.
            startAngle = (double.Parse(code.Value, CultureInfo.InvariantCulture)).ToRadians();
            break;

          // End angle
          case 51:
            endAngle = (double.Parse(code.Value, CultureInfo.InvariantCulture)).ToRadians();
            break;
        }
        code = ReadPair();
      }

      // swap angles if clockwise
      if (clockwiseAngles == 0)
      {
        // With the default 0, an arc from 0 to 90 degrees about (0,0) with radius 2 becomes start
        // 90 and end 0, so n1 lies near (0,2) and n2 at (2,0).
        double a = startAngle;
        startAngle = endAngle;
        endAngle = a;
      }

      // calc coordinates of arc extremities
      var startPoint = new Point(x + r * Math.Cos(startAngle), y + r * Math.Sin(startAngle));
      var endPoint = new Point(x + r * Math.Cos(endAngle), y + r * Math.Sin(endAngle));

      var n1 = new Node(startPoint);
      var n2 = new Node(endPoint);

      // create edge
      var cpxPoints = new List<Point> { new Point(x, y) };
      // The centre is passed as the only control point; the radius is not passed and follows only
      // from the node positions.
      var edge = new Edge(EdgeType.Curve, n1, n2, cpxPoints);

      return new SynevanShape[] { n1, n2, edge };
    }

    /// <summary>
    /// Vertices come as repeated 10/20 pairs: code 10 stores x, and each code 20 completes a point
    /// with the latest x, so a y with no x before it gives a NaN x. Bulges are ignored, so curved
    /// segments come back straight.
    /// </summary>
    private IEnumerable<SynevanShape> ReadLwPolyline(out string layer, out KeyValuePair<int, string> code)
    {
      layer = "0";
      var points = new List<Point>();
      // Only bit 1 of group 70, the closed flag, is tested below.
      int flags = 0; // closed
      double x = double.NaN;

      code = ReadPair();
      while (code.Key != 0)
      {
        switch (code.Key)
        {
          // Layer
          case 8:
            layer = code.Value;
            break;

          // Flags
          case 70:
            flags = Int32.Parse(code.Value);
            break;

          // x
          case 10:
            x = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // y
          case 20:
            double y = double.Parse(code.Value, CultureInfo.InvariantCulture);
            points.Add(new Point(x, y));
            break;

          // bulge (unused)
          case 42:
            break;
        }
        code = ReadPair();
      }

      var outputs = new List<SynevanShape>();

      // For three points on a closed polyline the output is N0, N1, E01, N2, E12, E20. A single
      // point gives one node and no edges, with no closing edge.
      if (points.Count > 0)
      {
        var first = new Node(points[0]);
        var prev = first;
        outputs.Add(first);

        if (points.Count > 1)
        {
          // other vertices
          for (int i = 1; i < points.Count; i++)
          {
            var node = new Node(points[i]);
            outputs.Add(node);
            outputs.Add(new Edge(EdgeType.Line, prev, node));
            prev = node;
          }

          // if closed add edge to first node
          if ((flags & 1) == 1)
          {
            outputs.Add(new Edge(EdgeType.Line, prev, first));
          }
        }
      }

      return outputs;
    }

    private IEnumerable<SynevanShape> ReadPolyline(out string layer, out KeyValuePair<int, string> code)
    {
      layer = "0";
      int flags = 0; // closed
      var points = new List<Point>();

      code = ReadPair();
      while (code.Key != 0)
      {
        switch (code.Key)
        {
          // Layer
          case 8:
            layer = code.Value;
            break;

          // Flags
          case 70:
            flags = Int32.Parse(code.Value);
            break;
        }

        code = ReadPair();
      }

      // Vertices follow as separate VERTEX entities up to SEQEND, and other pairs between them are
      // skipped. Without a SEQEND, ReadPair throws at end of stream. The 0/SEQEND pair is handed
      // back, and the main loop skips it as an unknown entity.
      while (code.Value != "SEQEND")
      {
        if (code.Value == "VERTEX")
        {
          var point = ReadVertex(out code);
          points.Add(new Point(point.X, point.Y));
        }
        else
        {
          code = ReadPair();
        }
      }

      // Output order and the closing rule match ReadLwPolyline.
      var outputs = new List<SynevanShape>();

      if (points.Count > 0)
      {

        var first = new Node(points[0]);
        var prev = first;
        outputs.Add(first);

        if (points.Count > 1)
        {
          // other vertices
          for (int i = 1; i < points.Count; i++)
          {
            var node = new Node(points[i]);
            outputs.Add(node);
            outputs.Add(new Edge(EdgeType.Line, prev, node));
            prev = node;
          }

          // if closed add edge to first node
          if ((flags & 1) == 1)
          {
            outputs.Add(new Edge(EdgeType.Line, prev, first));
          }
        }
      }

      return outputs;
    }

    /// <summary>
    /// Returns one Curve edge with no nodes. Its control points are the centre and the point at
    /// angle 0 on the circle, so centre (1,1) with radius 3 gives (1,1) and (4,1).
    /// </summary>
    private IEnumerable<SynevanShape> ReadCircle(out string layer, out KeyValuePair<int, string> code)
    {
      // Reads data for circle entities
      layer = "0";
      double x = double.NaN;
      double y = double.NaN;
      double r = double.NaN;
      code = ReadPair();
      while (code.Key != 0)
      {
        switch (code.Key)
        {
          // Layer
          case 8:
            layer = code.Value;
            break;

          // Middlepoint X
          case 10:
            x = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // Middlepoint Y
          case 20:
            y = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // Radius
          case 40:
            r = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;
        }
        code = ReadPair();
      }

      var cpxPoints = new List<Point> {new Point(x, y), new Point(x + r, y)};
      return new Edge[] { new Edge(EdgeType.Curve, null, null, cpxPoints) };
    }

    private IEnumerable<SynevanShape> ReadPoint(out string layer, out KeyValuePair<int, string> code)
    {
      // Reads data for point entities
      layer = "0";
      double x = double.NaN;
      double y = double.NaN;
      code = ReadPair();
      while (code.Key != 0)
      {
        switch (code.Key)
        {
          // Layer
          case 8:
            layer = code.Value;
            break;

          // Position X
          case 10:
            x = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // Position Y
          case 20:
            y = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;
        }
        code = ReadPair();
      }
      return new Node[] { new Node(new Point(x,y)) };
    }

    /// <summary>
    /// Returns the last code 2 value in the record, or 0 if there is none, and, unlike ReadSection,
    /// always reads through to the next code 0.
    /// </summary>
    private string ReadLayer(out KeyValuePair<int, string> code)
    {
      string ret = "0";
      code = ReadPair();
      while (code.Key != 0)
      {
        switch (code.Key)
        {
          // Name
          case 2:
            ret = code.Value;
            break;
        }
        code = ReadPair();
      }
      return ret;
    }

    /// <summary>
    /// Layer and bulge are read past, so vertices go to their polyline's layer as straight
    /// segments, and missing coordinates stay NaN.
    /// </summary>
    private Point ReadVertex(out KeyValuePair<int, string> code)
    {
      // Reads data for a vertex which is an vertex of a polyline
      double x = double.NaN;
      double y = double.NaN;

      code = ReadPair();
      while (code.Key != 0)
      {
        switch (code.Key)
        {
          // Position X
          case 10:
            x = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // Position Y
          case 20:
            y = double.Parse(code.Value, CultureInfo.InvariantCulture);
            break;

          // Layer (unused)
          case 8:
            break;

          // Bulge (unused)
          case 42:
            break;
        }
        code = ReadPair();
      }
      return new Point(x, y);
    }

    #endregion
  }
}
