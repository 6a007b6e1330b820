/*
 * Holds the results of one stage block and stores them as XML through IXmlSerializable. The stored
 * data is the points, optional deformed points, node indexes, per-shape triangulations, named
 * result sets and two deformation vector variables. WriteXml writes the arrays as comma- and
 * semicolon-separated text, then the shape entries, then the result sets, and last the vector
 * variables as references into a set. ReadXml walks all child nodes in one flat loop and rebuilds
 * the same objects. Shapes are stored by type name and ID and resolved back through
 * SerializationContext, so the shape graph must be read first; afterwards the search trees of each
 * shape that has simplexes are rebuilt from Points.
 */
using Synevan.Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Synevan.Data
{
    /// <summary>Results of one kind (solids, structures, nodes...) of a stage: the points, the shapes they belong to and the result sets.</summary>
    public class ResultBlock : IXmlSerializable
    {
        #region Properties

        /// <summary>Result points (simplex vertices) in data units.</summary>
        public Point[] Points { get; set; }

        /// <summary>Result points moved by the scaled deformations, or null.</summary>
        public Point[] DeformedPoints { get; set; }

        /// <summary>Bounds of the deformed points (of the points when there are none).</summary>
        public Rect DeformedBounds
        {
            get
            {
                // Without deformed points, the bounds are those of the undeformed points.
                var points = DeformedPoints ?? Points;
                if (points == null || points.Length == 0)
                    return Rect.Empty;
                // The rectangle starts with zero size at the first point and grows with each
                // union; e.g. points (0,0) and (2,-1) give X from 0 to 2 and Y from -1 to 0.
                var bounds = new Rect(points[0], points[0]);
                foreach (var point in points)
                    bounds.Union(point);
                return bounds;
            }
        }

        /// <summary>Node index of each point, used to read the values of averaged result sets.</summary>
        public int[] Indexes { get; set; }

        /// <summary>Initial scale of the deformations drawn.</summary>
        public double InitialScale { get; set; }

        /// <summary>Result sets by name.</summary>
        public Dictionary<string, ResultSet> ResultSets { get; private set; }

        /// <summary>Triangulation and search trees of each shape the results cover.</summary>
        public Dictionary<SynevanShape, ShapeResults> ShapeResults { get; private set; }

        /// <summary>Stage (incremental) deformation vectors.</summary>
        public ResultVariable StageDeformationVectors { get; set; }

        /// <summary>Total deformation vectors.</summary>
        public ResultVariable TotalDeformationVectors { get; set; }

        #endregion Properties

        public ResultBlock()
        {
            // Both dictionaries exist from construction, so ReadXml and ReadSet can add entries
            // directly.
            ResultSets = new Dictionary<string, ResultSet>();
            ShapeResults = new Dictionary<SynevanShape, ShapeResults>();
        }

        #region XML

        /// <summary>
        /// No schema is supplied; the format is defined by ReadXml and WriteXml alone.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>Reads the block; the reader is left on the end tag of the block element.</summary>
        /// <remarks>The shapes are resolved by their IDs through the <see cref="SerializationContext"/> of the graph read before.</remarks>
        public void ReadXml(XmlReader reader)
        {
            // The name is kept so the loop stops on this element's own end tag, where the reader
            // is left.
            var rootName = reader.Name;
            // An empty root element has no children and no end tag, so the reader stays on it.
            if (reader.IsEmptyElement)
                return;

            reader.Read();
            // Every descendant node is visited in this one loop, so the wrapper elements
            // ShapeResults and ResultSets written by WriteXml are simply stepped into and their
            // Shape and Set children are handled below; unknown elements are passed over.
            while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && reader.Name == rootName))
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Points":
                            // ReadElementContentAsString already moves the reader past the end tag
                            // onto the next node, so continue skips the Read at the bottom, which
                            // would otherwise skip a sibling.
                            Points = ParsePoints(reader.ReadElementContentAsString());
                            continue;
                        case "DeformedPoints":
                            DeformedPoints = ParsePoints(reader.ReadElementContentAsString());
                            continue;
                        case "Indexes":
                            Indexes = ParseInts(reader.ReadElementContentAsString());
                            continue;
                        case "InitialScale":
                            InitialScale = double.Parse(reader.ReadElementContentAsString(), NumberStyles.Float, CultureInfo.InvariantCulture);
                            continue;
                        case "Shape":
                            {
                                // The attributes are read before ShapeResults.ReadXml moves the
                                // reader; the content of a shape that can't be resolved is still
                                // consumed but then dropped.
                                var shape = GetShape(reader.GetAttribute("Type"), reader.GetAttribute("ID"));
                                var shapeResults = new ShapeResults();
                                if (!reader.IsEmptyElement)
                                    shapeResults.ReadXml(reader);
                                if (shape != null)
                                    ShapeResults[shape] = shapeResults;
                            }
                            break;
                        case "Set":
                            ReadSet(reader);
                            break;
                        case "StageDeformationVectors":
                            // WriteXml puts the vectors after the result sets, so the set they
                            // name is already in ResultSets here.
                            StageDeformationVectors = ReadVectors(reader);
                            break;
                        case "TotalDeformationVectors":
                            TotalDeformationVectors = ReadVectors(reader);
                            break;
                    }
                }
                reader.Read();
            }
            // as the engine builds them (Results.FormDistributions): the trees that find the simplex under a point
            foreach (var pair in ShapeResults.Where(p => p.Value.Simplexes != null && Points != null))
                pair.Value.BuildTree(pair.Key, Points);
        }

        public void WriteXml(XmlWriter writer)
        {
            if (Points != null)
                writer.WriteElementString("Points", FormatPoints(Points));
            if (DeformedPoints != null)
                writer.WriteElementString("DeformedPoints", FormatPoints(DeformedPoints));
            if (Indexes != null)
                writer.WriteElementString("Indexes", string.Join(",", Indexes.Select(i => i.ToString(CultureInfo.InvariantCulture))));
            // InitialScale is always written; "R" round-trips each double exactly and the
            // invariant culture keeps the decimal separator a dot, so the comma and semicolon
            // separators stay unambiguous.
            writer.WriteElementString("InitialScale", InitialScale.ToString("R", CultureInfo.InvariantCulture));

            writer.WriteStartElement("ShapeResults");
            foreach (var pair in ShapeResults)
            {
                writer.WriteStartElement("Shape");
                writer.WriteAttributeString("Type", pair.Key.GetType().Name);
                writer.WriteAttributeString("ID", pair.Key.ID.ToString(CultureInfo.InvariantCulture));
                pair.Value.WriteXml(writer);
                // WriteFullEndElement writes a start and an end tag even when a shape writes no
                // content.
                writer.WriteFullEndElement();
            }
            writer.WriteEndElement();

            writer.WriteStartElement("ResultSets");
            foreach (var set in ResultSets.Values)
                WriteSet(writer, set);
            writer.WriteEndElement();
            WriteVectors(writer, "StageDeformationVectors", StageDeformationVectors);
            WriteVectors(writer, "TotalDeformationVectors", TotalDeformationVectors);
        }

        // A vector variable of the block (e.g. the deformations) refers to its components in a result set: the set's name and their keys.
        private ResultVariable ReadVectors(XmlReader reader)
        {
            // The named set must already be read; each entry of Refs is a Variable key in that
            // set, e.g. "3,4" gives the variables with keys 3 and 4.
            var set = ResultSets[reader.GetAttribute("Set")];
            return new ResultVariable(reader.GetAttribute("Name"), EResVarType.Vector)
            {
                Refs = reader.GetAttribute("Refs").Split(',').Select(k => set.Variables[int.Parse(k, CultureInfo.InvariantCulture)]).ToList()
            };
        }

        private void WriteVectors(XmlWriter writer, string name, ResultVariable vectors)
        {
            // The set is found by the first component. Nothing is written when the vectors or
            // their Refs are null or no set holds that component, and the property then stays null
            // on reading.
            var set = vectors == null || vectors.Refs == null ? null : ResultSets.Values.FirstOrDefault(s => s.Variables.ContainsValue(vectors.Refs[0]));
            if (set == null)
                return;
            writer.WriteStartElement(name);
            writer.WriteAttributeString("Name", vectors.Name);
            writer.WriteAttributeString("Set", set.Name);
            // Each component is written as the key its variable has in the set, the form
            // ReadVectors parses back.
            writer.WriteAttributeString("Refs", string.Join(",", vectors.Refs.Select(r => set.Variables.First(v => v.Value == r).Key.ToString(CultureInfo.InvariantCulture))));
            writer.WriteEndElement();
        }

        private void ReadSet(XmlReader reader)
        {
            // Averaged is stored as "1" or "0"; any other value reads as false.
            var set = new ResultSet(reader.GetAttribute("Name"))
            {
                Averaged = reader.GetAttribute("Averaged") == "1",
                Units = reader.GetAttribute("Units")
            };
            // A later set with the same name replaces an earlier one.
            ResultSets[set.Name] = set;
            if (reader.IsEmptyElement)
                return;

            // Refs stay as text until every variable of the set is read, since a reference may
            // name a key that comes later.
            var refs = new Dictionary<ResultVariable, string>();
            reader.Read();
            while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && reader.Name == "Set"))
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Variable")
                {
                    // All attributes are read before ReadElementContentAsString, which moves the
                    // reader off the element.
                    int key = int.Parse(reader.GetAttribute("Key"), CultureInfo.InvariantCulture);
                    var variable = new ResultVariable(reader.GetAttribute("Name"),
                        (EResVarType)Enum.Parse(typeof(EResVarType), reader.GetAttribute("Type")),
                        reader.GetAttribute("Category"), reader.GetAttribute("Units"));
                    if (reader.GetAttribute("Refs") != null)
                        refs[variable] = reader.GetAttribute("Refs");
                    string grayed = reader.GetAttribute("Grayed");
                    if (!string.IsNullOrEmpty(grayed))
                    {
                        // Grayed holds "Type:ID" entries separated by semicolons, as WriteSet
                        // writes them; shapes that can't be resolved are left out.
                        foreach (var item in grayed.Split(';'))
                        {
                            var parts = item.Split(':');
                            var shape = GetShape(parts[0], parts[1]);
                            if (shape != null)
                                variable.GrayedFaces.Add(shape);
                        }
                    }
                    set.Variables[key] = variable;

                    string text = reader.ReadElementContentAsString();
                    // An empty text gives an empty array, so a variable written with null Values
                    // reads back with an empty array, not null.
                    variable.Values = text.Length == 0 ? new double[0] : text.Split(',').Select(v => double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                    continue;
                }
                reader.Read();
            }

            // Each pending Refs text becomes the list of variables with those keys in this set.
            foreach (var pair in refs)
                pair.Key.Refs = pair.Value.Split(',').Select(k => set.Variables[int.Parse(k, CultureInfo.InvariantCulture)]).ToList();
        }

        private static void WriteSet(XmlWriter writer, ResultSet set)
        {
            writer.WriteStartElement("Set");
            writer.WriteAttributeString("Name", set.Name);
            writer.WriteAttributeString("Averaged", set.Averaged ? "1" : "0");
            // A missing Units attribute reads back as null.
            if (set.Units != null)
                writer.WriteAttributeString("Units", set.Units);
            foreach (var pair in set.Variables)
            {
                var variable = pair.Value;
                writer.WriteStartElement("Variable");
                writer.WriteAttributeString("Key", pair.Key.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Name", variable.Name);
                writer.WriteAttributeString("Type", variable.Type.ToString());
                if (variable.Category != null)
                    writer.WriteAttributeString("Category", variable.Category);
                if (variable.Units != null)
                    writer.WriteAttributeString("Units", variable.Units);
                if (variable.Refs != null)
                    writer.WriteAttributeString("Refs", string.Join(",", variable.Refs.Select(r => set.Variables.First(v => v.Value == r).Key.ToString(CultureInfo.InvariantCulture))));
                if (variable.GrayedFaces.Count > 0)
                    writer.WriteAttributeString("Grayed", string.Join(";", variable.GrayedFaces.Select(s => s.GetType().Name + ":" + s.ID.ToString(CultureInfo.InvariantCulture))));
                if (variable.Values != null)
                    writer.WriteString(string.Join(",", variable.Values.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private static SynevanShape GetShape(string type, string id)
        {
            int shapeID;
            if (type == null || !int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out shapeID))
                return null;
            // Only the type names Node, Edge and Face are resolved; any other name, a null type or
            // a non-integer ID gives null.
            switch (type)
            {
                case "Node": return SerializationContext.Get(typeof(Node), shapeID) as SynevanShape;
                case "Edge": return SerializationContext.Get(typeof(Edge), shapeID) as SynevanShape;
                case "Face": return SerializationContext.Get(typeof(Face), shapeID) as SynevanShape;
            }
            return null;
        }

        private static Point[] ParsePoints(string text)
        {
            if (text.Length == 0)
                return new Point[0];
            // Points are separated by semicolons and coordinates by a comma, e.g. "1.5,2;3,-4"
            // gives (1.5, 2) and (3, -4); an empty text gives no points.
            return text.Split(';').Select(p =>
            {
                var xy = p.Split(',');
                return new Point(double.Parse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture), double.Parse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture));
            }).ToArray();
        }

        private static string FormatPoints(Point[] points)
        {
            return string.Join(";", points.Select(p => p.X.ToString("R", CultureInfo.InvariantCulture) + "," + p.Y.ToString("R", CultureInfo.InvariantCulture)));
        }

        private static int[] ParseInts(string text)
        {
            // The indexes are comma-separated, as WriteXml joins them; an empty text gives an
            // empty array.
            return text.Length == 0 ? new int[0] : text.Split(',').Select(i => int.Parse(i, CultureInfo.InvariantCulture)).ToArray();
        }

        #endregion XML
    }
}
