/*
 * Holds the stored results of a shape calculation (a table of simplexes, parametric point
 * coordinates, a search tree over them, named integral values and two sets of feature types) and
 * converts them to and from XML. WriteXml emits only the parts that are set, as delimited text
 * inside named elements, and ReadXml parses that same text back, dispatching on element name so
 * element order does not matter. BuildTree needs Simplexes filled first, by reading or by
 * assignment; it projects the referenced points into the shape's parameter space, caches them in
 * TreePoints and stores the resulting tree in Trees. EndNodes reads the same table to pick end
 * vertices.
 */
using Synevan.Numeric;
using Synevan.Shapes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Synevan.Data
{
    /// <summary>Описывает сохраняемые результаты расчетов конструкций.</summary>
    public class ShapeResults : IXmlSerializable
    {
        #region Properties

        /// <summary>Триангулированный каркас.</summary>
        public int[,] Simplexes { get; set; }

        /// <summary>Карта триангулированного каркаса.</summary>
        public Tree Trees { get; set; }

        /// <summary>Координаты точек в параметрическом пространстве фигуры.</summary>
        public Dictionary<int, double[]> TreePoints { get; set; }

        /// <summary>Деформируемые элементы.</summary>
        public HashSet<Type> DeformableFeatures { get; set; }

        /// <summary>Недеформируемые элементы.</summary>
        public HashSet<Type> StationaryFeatures { get; set; }

        /// <summary>Результаты интегрирования по решению.</summary>
        public Dictionary<String, Double> Integrals { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>Чтение параметров из потока.</summary>
        /// <param name="reader"></param>
        public void ReadXml(XmlReader reader)
        {
            // The root name is captured before reading so the loop can stop at the end tag of the
            // element that holds this object.
            var rootName = reader.Name;
            reader.MoveToContent();

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Empty elements carry no text, so the property they name keeps its current
                    // value.
                    if (reader.IsEmptyElement)
                        continue;

                    var name = reader.Name;

                    if (name == nameof(Simplexes))
                    {
                        var rowsAttr = reader.GetAttribute("Rows");
                        var colsAttr = reader.GetAttribute("Cols");

                        // A missing attribute counts as zero.
                        var rows = int.Parse(rowsAttr ?? "0");
                        var cols = int.Parse(colsAttr ?? "0");

                        reader.Read();

                        var str = reader.Value.Split(';');

                        // With Cols above zero the number of text rows must equal Rows exactly;
                        // with Cols zero, Rows only must not exceed the text rows, and the fill
                        // loop below then writes nothing.
                        if (rows < 0 || cols < 0 || rows > str.Length || (cols > 0 && str.Length > rows))
                            throw new XmlException("Simplexes dimensions do not match the element content.");

                        // Every row is split and checked before the array is built, so a short row
                        // throws before Simplexes is replaced.
                        var values = new string[str.Length][];
                        for (int i = 0; i < str.Length; i++)
                        {
                            values[i] = str[i].Split(',');
                            if (values[i].Length < cols)
                                throw new XmlException("Simplexes dimensions do not match the element content.");
                        }

                        // Rows="2" Cols="3" with text "0,1,2;2,3,0" gives rows {0,1,2} and
                        // {2,3,0}; values past Cols in a row are ignored.
                        var simplexes = new int[rows, cols];
                        Simplexes = simplexes;

                        var row = 0;
                        for (int i = 0; i < str.Length; i++)
                        {
                            var str1 = values[i];

                            for (int j = 0; j < cols; j++)
                                simplexes[row, j] = int.Parse(str1[j]);

                            row++;
                        }
                    }
                    else if (name == nameof(Integrals))
                    {
                        // Moves onto the text node, whose entries are "key,value" pairs separated
                        // by ';'; a repeated key keeps its last value.
                        reader.Read();

                        Integrals = new Dictionary<string, double>();

                        var str = reader.Value.Split(';');
                        for (int i = 0; i < str.Length; i++)
                        {
                            var str1 = str[i].Split(',');
                            Integrals[str1[0]] = double.Parse(str1[1], CultureInfo.InvariantCulture);
                        }
                    }
                    else if (name == nameof(DeformableFeatures))
                    {
                        reader.Read();

                        var str = reader.Value.Split(',');

                        DeformableFeatures = new HashSet<Type>();

                        for (int i = 0; i < str.Length; i++)
                        {
                            // Names that Type.GetType cannot resolve are dropped without error, so
                            // the set can end up smaller than the written list.
                            var t = Type.GetType(str[i]);
                            if (t != null)
                                DeformableFeatures.Add(t);
                        }
                    }
                    else if (name == nameof(StationaryFeatures))
                    {
                        reader.Read();

                        var str = reader.Value.Split(',');

                        StationaryFeatures = new HashSet<Type>();

                        for (int i = 0; i < str.Length; i++)
                        {
                            var t = Type.GetType(str[i]);
                            if (t != null)
                                StationaryFeatures.Add(t);
                        }
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    // End tags of child elements are passed over; only the owning element's end
                    // tag stops reading.
                    if (reader.Name == rootName)
                        break;
                }
            }
        }

        /// <summary>Запись параметров в поток.</summary>
        /// <param name="writer"></param>
        public void WriteXml(XmlWriter writer)
        {
            // A null Simplexes writes nothing, which on reading leaves the property untouched.
            if (Simplexes != null)
            {
                writer.WriteStartElement(nameof(Simplexes));

                var simplexes = Simplexes;

                var rows = simplexes.GetLength(0);
                var cols = simplexes.GetLength(1);

                // Rows and Cols let ReadXml check the text against the declared shape before
                // parsing it.
                writer.WriteAttributeString("Rows", rows.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Cols", cols.ToString(CultureInfo.InvariantCulture));

                var sb = new StringBuilder();
                // Rows are separated by ';' and columns by ',', the layout ReadXml splits on.
                for (int i = 0; i < rows; i++)
                {
                    if (i > 0)
                        sb.Append(';');

                    for (int j = 0; j < cols; j++)
                    {
                        if (j > 0)
                            sb.Append(',');
                        sb.Append(simplexes[i, j].ToString(CultureInfo.InvariantCulture));
                    }
                }
                writer.WriteString(sb.ToString());

                writer.WriteEndElement();
            }

            if (Integrals != null)
            {
                // Values use invariant culture to match the invariant parse in ReadXml.
                writer.WriteElementString(nameof(Integrals), String.Join(";",
                    Integrals.Select(i => i.Key + "," + i.Value.ToString(CultureInfo.InvariantCulture))));
            }

            // Empty feature sets are not written at all. Types are joined by their string form,
            // which is what ReadXml hands to Type.GetType.
            if (DeformableFeatures != null && DeformableFeatures.Count > 0)
            {
                writer.WriteStartElement(nameof(DeformableFeatures));
                writer.WriteString(String.Join(",", DeformableFeatures));
                writer.WriteEndElement();
            }

            if (StationaryFeatures != null && StationaryFeatures.Count > 0)
            {
                writer.WriteStartElement(nameof(StationaryFeatures));
                writer.WriteString(String.Join(",", StationaryFeatures));
                writer.WriteEndElement();
            }
        }

        /// <summary>Схема XML не используется.</summary>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>Построение дерева.</summary>
        public void BuildTree(SynevanShape shape, Point[] points)
        {
            // Parametric dimension is 2 for a face, 1 for an edge and 0 for anything else; each
            // simplex uses the first dim+1 columns of its row as indices into points.
            int dim = shape is Face ? 2 : shape is Edge ? 1 : 0;

            int[] ind = new int[dim + 1];
            // Grows as 6^dim: 36 for a face, 6 for an edge, 1 otherwise.
            int maxObj = (int)Math.Pow(6.0, dim);

            var simplexes = Simplexes;
            Box box0 = new Box(dim, null, null);

            int iObj = simplexes.GetLength(0);
            var trSimp = new TreeSimplex[iObj];

            // Projections already in TreePoints, including ones from earlier calls, are reused, so
            // a point shared by several simplexes is projected once.
            if (TreePoints == null)
                TreePoints = new Dictionary<int, double[]>();

            for (int i = 0; i < iObj; ++i)
            {
                Box box = new Box(dim, null, null);

                for (int j = 0; j < dim + 1; ++j)
                {
                    int iP = simplexes[i, j];
                    ind[j] = iP;

                    bool hasProj = TreePoints.ContainsKey(iP);
                    double[] uv = hasProj ? TreePoints[iP] : shape.ProjectPoint(points[iP], true);

                    // The simplex box is the union of its vertices' parametric coordinates.
                    box.Union(uv);

                    if (!hasProj)
                        TreePoints[iP] = uv;
                }

                shape.CheckBox(box, true);

                var simp = new TreeSimplex(dim + 1, ind, null) { Box = box };
                trSimp[i] = simp;

                // box0 ends as the union of all simplex boxes, the bounding region of the whole
                // mesh in parameter space.
                box0.Union(simp.Box);
            }

            // The amount is a fifth of the diagonal: a 3 by 4 box has diagonal 5, so 1 is passed.
            box0.Enlarge(0.2 * box0.DiagLength);
            // The branching argument is 2^dim: 4 for a face, 2 for an edge, 1 otherwise.
            Trees = Tree.MakeTree(trSimp, dim, maxObj, (int)Math.Pow(2, dim), box0);
        }

        /// <summary>Получение списка конечных точек деформируемых элементов.</summary>
        public List<Int32> EndNodes(EResType resTyp, Int32 side = 0)
        {
            var simp = Simplexes;

            // -1 means no end found; such ends are left out of the result. EResType values not
            // handled below keep all four at -1 and yield an empty list.
            Int32 side0v0 = -1;
            Int32 side0v1 = -1;
            Int32 side1v0 = -1;
            Int32 side1v1 = -1;

            var nodeIndex = new List<Int32>();

            switch (resTyp)
            {
                // Column 2 marks the side, 2 for side 0 and 1 for side 1, so each row needs at
                // least three columns. For each side v0 is column 0 of the first marked row and v1
                // is column 1 of the last one.
                case EResType.Solids:
                    // Rows (5,6,2), (6,7,2), (8,9,1) give side 0 ends 5 and 7 and side 1 ends 8
                    // and 9, so side 0 returns 5, 7, 8, 9.
                    for (int i = 0; i < simp.GetLength(0); i++)
                    {
                        if (side0v0 == -1 && simp[i, 2] == 2)
                            side0v0 = simp[i, 0];
                        if (side1v0 == -1 && simp[i, 2] == 1)
                            side1v0 = simp[i, 0];
                        if (simp[i, 2] == 2)
                            side0v1 = simp[i, 1];
                        if (simp[i, 2] == 1)
                            side1v1 = simp[i, 1];
                    }
                    break;

                // The first row's start and the last row's end become the side 0 ends and side 1
                // stays unset; at least one row is required.
                case EResType.Structs:
                case EResType.Sections:
                    side0v0 = simp[0, 0];
                    side0v1 = simp[simp.GetLength(0) - 1, 1];
                    break;
            }

            // Side 0 returns side 0 ends then side 1 ends, side 2 only the marker-2 ends, side 1
            // only the marker-1 ends, and any other value an empty list. Equal indices are not
            // merged.
            if (side == 0)
            {
                if (side0v0 >= 0)
                    nodeIndex.Add(side0v0);
                if (side0v1 >= 0)
                    nodeIndex.Add(side0v1);

                if (side1v0 >= 0)
                    nodeIndex.Add(side1v0);
                if (side1v1 >= 0)
                    nodeIndex.Add(side1v1);
            }
            else if (side == 2)
            {
                if (side0v0 >= 0)
                    nodeIndex.Add(side0v0);
                if (side0v1 >= 0)
                    nodeIndex.Add(side0v1);
            }
            else if (side == 1)
            {
                if (side1v0 >= 0)
                    nodeIndex.Add(side1v0);
                if (side1v1 >= 0)
                    nodeIndex.Add(side1v1);
            }

            return nodeIndex;
        }

        #endregion Methods
    }
}
