/*
 * Holds the features that are attached to shapes for an analysis: support conditions of plate
 * nodes, groundwater flow conditions on edges, mesh size and fan controls, and result points. Each
 * feature stores its settings as plain properties and turns them into one comma-separated text.
 * That text is written after the base XML, read back by ReadXml, and for PlateBC and FlowBC it
 * also drives Equals and GetHashCode. Each Clone passes the feature to its own constructor, or
 * copies its value, with a null shape, so the caller must attach the copy to a shape. ValueOrEnum
 * lets a PlateBC direction hold either a prescribed number or a member such as Free or Fixed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml;
using Synevan.Common.Extensions;
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Shapes;

namespace Synevan.Data
{
    /// <summary>
    /// A value that is either a number or a member of an enumeration (e.g. a prescribed displacement or Fixed/Free).
    /// </summary>
    public class ValueOrEnum<T> : ICloneable where T : struct
    {
        /// <summary>
        /// Holds either a boxed double or a boxed T. IsValue, Equals and ToString choose their
        /// branch by testing which one it is.
        /// </summary>
        private object currentValue;

        /// <summary>Gets or sets the current value: a double or a <typeparamref name="T"/>.</summary>
        public object CurrentValue
        {
            get { return currentValue; }
            set
            {
                currentValue = value;
                // LastValue changes only when a number is set. Setting 0.02 and then Fixed leaves
                // LastValue at 0.02, so the earlier number is still there after switching back
                // from the member.
                if (value is double)
                    LastValue = (double)value;
            }
        }

        /// <summary>Gets whether the current value is a number.</summary>
        public bool IsValue
        {
            get { return currentValue is double; }
        }

        /// <summary>Gets the last number the value was given.</summary>
        public double LastValue { get; private set; }

        /// <summary>
        /// Writes the field directly, so LastValue stays at its default of 0 until a number is set.
        /// </summary>
        public ValueOrEnum(T value)
        {
            currentValue = value;
        }

        public ValueOrEnum(double value)
        {
            // Goes through the property setter so that LastValue also records this number.
            CurrentValue = value;
        }

        public object Clone()
        {
            // The copy is shallow and shares the boxed value. Setting CurrentValue on either
            // object replaces its own field and leaves the other unchanged.
            return MemberwiseClone();
        }

        /// <summary>Two values are equal when both are the same member, or both are numbers.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as ValueOrEnum<T>;
            // Two numbers count as equal whatever their size, so 0.01 equals 5.0. Two members are
            // compared with the boxed enum's Equals, and a number never equals a member.
            return other != null && (IsValue ? other.IsValue : currentValue.Equals(other.currentValue));
        }

        public override int GetHashCode()
        {
            // Every number hashes to 0. This keeps the hash consistent with Equals, which treats
            // all numbers as one value.
            return IsValue ? 0 : currentValue.GetHashCode();
        }

        public override string ToString()
        {
            // The "R" invariant format writes a number that Parse reads back exactly. A member is
            // written as the name of its first field without [Hidden], so an alias comes out under
            // its main name. EnumField throws if the value matches no declared field.
            return currentValue is double ? ((double)currentValue).ToString("R", CultureInfo.InvariantCulture) : typeof(T).EnumField(currentValue).Name;
        }

        /// <summary>Sets the value from its text: a number or the name of a member.</summary>
        public void Parse(string text)
        {
            double number;
            // The number is tried first, so text such as "1" is stored as the double 1 rather than
            // as the member whose value is 1. Text that is neither a number nor a member name
            // makes Enum.Parse throw.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                CurrentValue = number;
            else
                CurrentValue = (T)Enum.Parse(typeof(T), text);
        }
    }

    /// <summary>
    /// Boundary conditions of a plate (structural) node: each displacement and the rotation is free, fixed or prescribed.
    /// </summary>
    [AssociatedResType(EResType.None)]
    [AssociatedShape(typeof(Node))]
    [AssociatedColor("PlateBC")]
    [LocalizedCategory("Cat_Support", ""), LocalizedDescription("Des_PlateBC", "")]
    public class PlateBC : SynevanFeature, IPointCondition
    {
        /// <summary>
        /// The three direction properties have private setters. Their instances are created once in
        /// the constructor, and later changes go through Parse or CurrentValue on those same
        /// objects.
        /// </summary>
        [LocalizedCategory("Cat_Support", ""), LocalizedDisplayName("Nme_Xdisplacement", "")]
        public ValueOrEnum<EBCDisplacement> XDisplacement { get; private set; }

        [LocalizedCategory("Cat_Support", ""), LocalizedDisplayName("Nme_Ydisplacement", "")]
        public ValueOrEnum<EBCDisplacement> YDisplacement { get; private set; }

        [LocalizedCategory("Cat_Support", ""), LocalizedDisplayName("Nme_Rotation", "")]
        public ValueOrEnum<EBCDisplacement> Rotation { get; private set; }

        [LocalizedCategory("Cat_Support", ""), LocalizedDisplayName("Nme_CoordinateSystem", "")]
        public ECoordinateSystem CoordinateSystem { get; set; }

        /// <summary>Gets whether the condition constrains nothing.</summary>
        public bool IsDummy
        {
            // True only when all three directions hold the Free member. A prescribed number counts
            // as a constraint even when it is 0, and the coordinate system is not checked.
            get { return new[] { XDisplacement, YDisplacement, Rotation }.All(v => !v.IsValue && v.CurrentValue.Equals(EBCDisplacement.Free)); }
        }

        public PlateBC(SynevanShape relatedShape, SynevanFeature oldPlateBC = null)
        {
            RelatedShape = relatedShape;
            CoordinateSystem = ECoordinateSystem.Global;
            XDisplacement = new ValueOrEnum<EBCDisplacement>(EBCDisplacement.Free);
            YDisplacement = new ValueOrEnum<EBCDisplacement>(EBCDisplacement.Free);
            Rotation = new ValueOrEnum<EBCDisplacement>(EBCDisplacement.Free);
            // The old condition is copied by writing it to text and parsing that text back.
            // Because numbers use the "R" format, they survive the trip exactly.
            var old = oldPlateBC as PlateBC;
            if (old != null)
                FromText(old.ToText().Split(','));
        }

        /// <summary>
        /// Returns the conditions of the x, y displacements and the rotation: double.MaxValue when free,
        /// double.MinValue when fixed, else the prescribed value.
        /// </summary>
        public double[] GetValue(int dim)
        {
            // The array indexes the directions in this order: 0 is X, 1 is Y, 2 is Rotation.
            var conditions = new[] { XDisplacement, YDisplacement, Rotation };
            var values = new double[dim + 1];
            for (int d = 0; d <= dim; d++)
            {
                // For dim 2 this gives X, Y, Rotation. For dim 1 it gives X, Rotation. For dim 3
                // it gives X, Y, Y, Rotation, because every translational index from 1 upwards
                // reuses Y. The last entry is always the rotation.
                var condition = conditions[d < dim ? Math.Min(d, 1) : 2];
                // Fixed maps to double.MinValue. Free, and any other member except Fixed, maps to
                // double.MaxValue.
                values[d] = condition.IsValue ? (double)condition.CurrentValue
                    : condition.CurrentValue.Equals(EBCDisplacement.Fixed) ? double.MinValue : double.MaxValue;
            }
            return values;
        }

        /// <summary>
        /// Returns the edge at the node that local directions refer to, or null.
        /// </summary>
        public Edge FindRelatedEdge()
        {
            return Load.RelatedEdgeOf(RelatedShape);
        }

        public ECoordinateSystem GetCS()
        {
            return CoordinateSystem;
        }

        public void SetCS(ECoordinateSystem cs)
        {
            CoordinateSystem = cs;
        }

        public override bool Equals(object plateBC)
        {
            var other = plateBC as PlateBC;
            // Comparing the texts covers all three directions and the coordinate system, and it
            // compares numbers exactly. This is stricter than ValueOrEnum.Equals. The related
            // shape is not compared.
            return other != null && ToText() == other.ToText();
        }

        public override int GetHashCode()
        {
            // Hashes the same text that Equals compares, so equal conditions get equal hashes.
            return typeof(PlateBC).GetHashCode() ^ ToText().GetHashCode();
        }

        public override object Clone()
        {
            // The copy has no shape. Its values arrive through the constructor's text round trip.
            return new PlateBC(null, this);
        }

        public override void ReadXml(XmlReader reader)
        {
            // Needs at least three comma-separated items. With only three, the condition keeps
            // whatever coordinate system it already had, which is Global on a new instance.
            FromText(reader.Value.Split(','));
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            // The base writes its part first, then the text follows, for example
            // "Free,0.01,Fixed,Global".
            writer.WriteString(ToText());
        }

        private string ToText()
        {
            // string.Join calls ToString on each part, which is ValueOrEnum.ToString for the three
            // directions.
            return string.Join(",", XDisplacement, YDisplacement, Rotation, CoordinateSystem);
        }

        private void FromText(string[] data)
        {
            XDisplacement.Parse(data[0]);
            YDisplacement.Parse(data[1]);
            Rotation.Parse(data[2]);
            if (data.Length > 3)
                CoordinateSystem = (ECoordinateSystem)Enum.Parse(typeof(ECoordinateSystem), data[3]);
        }
    }

    /// <summary>
    /// Groundwater flow condition on an edge: no flow, seepage face, a head or pressure varying linearly along the edge, or a flux.
    /// For flux conditions the begin and end head values hold the prescribed fluxes.
    /// </summary>
    [AssociatedResType(EResType.None)]
    [AssociatedShape(typeof(Edge))]
    [AssociatedColor("FlowBC")]
    [LocalizedCategory("Cat_FlowBC", ""), LocalizedDescription("Des_FlowBC", "")]
    public class FlowBC : SynevanFeature
    {
        [LocalizedCategory("Cat_FlowBC", ""), LocalizedDisplayName("Cat_FlowBC", "")]
        [FeatureTypeEnum]
        public EFlowBCType Type { get; set; }

        [LocalizedCategory("Cat_FlowBC", ""), LocalizedDisplayName("Nme_Begin_h", "")]
        public double BeginFH { get; set; }

        [LocalizedCategory("Cat_FlowBC", ""), LocalizedDisplayName("Nme_End_h", "")]
        public double EndFH { get; set; }

        [LocalizedCategory("Cat_FlowBC", ""), LocalizedDisplayName("Nme_Begin_p", "")]
        public double BeginFP { get; set; }

        [LocalizedCategory("Cat_FlowBC", ""), LocalizedDisplayName("Nme_End_p", "")]
        public double EndFP { get; set; }

        /// <summary>Gets or sets the side of the edge the condition acts on.</summary>
        [LocalizedCategory("Cat_FlowBC", ""), LocalizedDisplayName("Nme_Side", "")]
        public EEdgeSide Side { get; set; }

        /// <summary>Gets whether water can only leave through the edge (seepage face).</summary>
        public bool IsDrain
        {
            get { return Type == EFlowBCType.SeepageFace; }
        }

        public FlowBC(SynevanShape relatedShape, SynevanFeature oldFlowBC = null)
            : this(EFlowBCType.NoFlow, relatedShape, oldFlowBC)
        {
        }

        /// <summary>
        /// Type is never taken from the old condition; only the values and Side are copied. Clone
        /// therefore passes its own Type explicitly.
        /// </summary>
        public FlowBC(EFlowBCType type, SynevanShape relatedShape, SynevanFeature oldFlowBC = null)
        {
            Type = type;
            RelatedShape = relatedShape;
            Side = EEdgeSide.Left;
            var old = oldFlowBC as FlowBC;
            if (old != null)
            {
                BeginFH = old.BeginFH;
                EndFH = old.EndFH;
                BeginFP = old.BeginFP;
                EndFP = old.EndFP;
                Side = old.Side;
            }
        }

        /// <summary>
        /// Returns the quantity asked for (head, pressure or flux) of the condition at a point of the edge.
        /// </summary>
        /// <param name="point">Point (x, y).</param>
        /// <param name="parameters">Analysis values (not needed by the condition itself).</param>
        /// <param name="gravity">Unit weight of water.</param>
        /// <param name="quantity">FixedHead for the head, FixedPressure for the pressure, Flux for the flux;
        /// null for the quantity the condition prescribes (double.MaxValue when it prescribes none).</param>
        public double[] GetValue(double[] point, System.Collections.Generic.Dictionary<string, double> parameters, double gravity, EFlowBCType? quantity)
        {
            // t runs along the edge. The interpolations below give the begin value at t = 0 and
            // the end value at t = 1.
            double t = DistributedLoad.EdgeParameter(RelatedShape as Edge, point);
            // y is the elevation of the point, and 0 for a one-coordinate point. Head is measured
            // as pressure over unit weight plus elevation.
            double y = point.Length > 1 ? point[1] : 0.0;
            double head;
            double flux = 0.0;
            switch (Type)
            {
                case EFlowBCType.FixedHead:
                    // For example, with BeginFH 10, EndFH 6 and t 0.25, the head is 10 + 0.25 × (6
                    // − 10) = 9.
                    head = BeginFH + t * (EndFH - BeginFH);
                    break;
                case EFlowBCType.FixedPressure:
                    // For example, with both pressures 20, gravity 10 and y 3, the head is 20 / 10
                    // + 3 = 5.
                    head = (BeginFP + t * (EndFP - BeginFP)) / gravity + y;
                    break;
                case EFlowBCType.Flux:
                    // A flux condition keeps its fluxes in the head fields. The head is set to the
                    // elevation, which means zero pressure.
                    flux = BeginFH + t * (EndFH - BeginFH);
                    head = y;
                    break;
                default:
                    // Applies to NoFlow and SeepageFace: the head equals the elevation, so the
                    // pressure is zero.
                    head = y; // zero pressure
                    break;
            }

            // With no quantity requested, the condition's own type chooses it. A seepage face
            // reports a head. NoFlow, and any other type not listed, returns double.MaxValue here
            // without reaching the switch below.
            if (quantity == null)
            {
                switch (Type)
                {
                    case EFlowBCType.FixedHead:
                    case EFlowBCType.SeepageFace:
                        quantity = EFlowBCType.FixedHead;
                        break;
                    case EFlowBCType.FixedPressure:
                        quantity = EFlowBCType.FixedPressure;
                        break;
                    case EFlowBCType.Flux:
                        quantity = EFlowBCType.Flux;
                        break;
                    default:
                        return new[] { double.MaxValue };
                }
            }

            switch (quantity.Value)
            {
                case EFlowBCType.FixedPressure:
                    // Converts the head back to pressure. A fixed head of 9 at y 3 with gravity 10
                    // gives 10 × (9 − 3) = 60. For flux, no-flow and seepage types the result is
                    // 0.
                    return new[] { gravity * (head - y) };
                case EFlowBCType.Flux:
                    // The flux is 0 unless Type is Flux.
                    return new[] { flux };
                default:
                    // Covers a requested FixedHead and any other requested quantity not matched
                    // above.
                    return new[] { head };
            }
        }

        /// <summary>
        /// Returns the local coordinate system of the edge at a point, its y axis towards the side of the condition.
        /// </summary>
        public double[][] FormLCS(int dim, Point pnt)
        {
            // On an edge, Side chooses the direction of the local y axis. Without an edge, the
            // loop sets the diagonal of a dim × dim matrix to 1.
            var edge = RelatedShape as Edge;
            if (edge != null)
                return edge.FormLCS(dim, pnt, Side == EEdgeSide.Left);
            var lcs = Jag.NewDoubleJagged(dim, dim);
            for (int i = 0; i < dim; i++)
                lcs[i][i] = 1.0;
            return lcs;
        }

        public override bool Equals(object flowBC)
        {
            var other = flowBC as FlowBC;
            // The text includes Type and Side, so conditions that differ only in side are not
            // equal. Doubles are compared exactly through the "R" format.
            return other != null && ToText() == other.ToText();
        }

        public override int GetHashCode()
        {
            return typeof(FlowBC).GetHashCode() ^ ToText().GetHashCode();
        }

        public override object Clone()
        {
            return new FlowBC(Type, null, this);
        }

        public override void ReadXml(XmlReader reader)
        {
            // Reads the items in the order ToText writes them and needs at least five. When Side
            // is missing, the condition keeps its current side.
            var data = reader.Value.Split(',');
            Type = (EFlowBCType)Enum.Parse(typeof(EFlowBCType), data[0]);
            BeginFH = double.Parse(data[1], NumberStyles.Float, CultureInfo.InvariantCulture);
            EndFH = double.Parse(data[2], NumberStyles.Float, CultureInfo.InvariantCulture);
            BeginFP = double.Parse(data[3], NumberStyles.Float, CultureInfo.InvariantCulture);
            EndFP = double.Parse(data[4], NumberStyles.Float, CultureInfo.InvariantCulture);
            if (data.Length > 5)
                Side = (EEdgeSide)Enum.Parse(typeof(EEdgeSide), data[5]);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(ToText());
        }

        private string ToText()
        {
            // Invariant culture and "R" keep the decimal point and the exact value, so ReadXml
            // parses back what was written.
            return string.Format(CultureInfo.InvariantCulture, "{0},{1:R},{2:R},{3:R},{4:R},{5}", Type, BeginFH, EndFH, BeginFP, EndFP, Side);
        }
    }

    /// <summary>
    /// Largest element size of the mesh at a node, along an edge or in a face.
    /// </summary>
    [AssociatedResType(EResType.None)]
    [AssociatedShape(typeof(Node))]
    [AssociatedShape(typeof(Edge))]
    [AssociatedShape(typeof(Face))]
    [AssociatedColor("MeshSize")]
    [LocalizedCategory("Cat_Mesh", ""), LocalizedDescription("Des_MeshSize", "")]
    public class MeshSize : SynevanFeature
    {
        [LocalizedCategory("Cat_Mesh", ""), LocalizedDisplayName("Nme_MaxMeshSize", "")]
        public double MaxSize { get; set; }

        public MeshSize(SynevanShape relatedShape, SynevanFeature oldMeshSize = null)
        {
            RelatedShape = relatedShape;
            // Uses a size of 1.0 unless the old feature is a MeshSize.
            MaxSize = oldMeshSize is MeshSize ? ((MeshSize)oldMeshSize).MaxSize : 1.0;
        }

        public override bool Equals(object meshSize)
        {
            // Compares doubles exactly with double.Equals, which also treats NaN as equal to NaN.
            return meshSize is MeshSize && MaxSize.Equals(((MeshSize)meshSize).MaxSize);
        }

        public override int GetHashCode()
        {
            return typeof(MeshSize).GetHashCode() ^ MaxSize.GetHashCode();
        }

        public override object Clone()
        {
            return new MeshSize(null) { MaxSize = MaxSize };
        }

        public override void ReadXml(XmlReader reader)
        {
            // Reads only the first comma-separated item; any further items are ignored.
            MaxSize = double.Parse(reader.Value.Split(',')[0], NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(MaxSize.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Fan of elements around a node: the largest angle (degrees) of the elements at the node.
    /// </summary>
    [AssociatedResType(EResType.None)]
    [AssociatedShape(typeof(Node))]
    [AssociatedColor("MeshFan")]
    [AssociatedTool("MeshFan")]
    [LocalizedCategory("Cat_Mesh", ""), LocalizedDescription("Des_MeshFan", "")]
    public class MeshFan : SynevanFeature
    {
        [LocalizedCategory("Cat_Mesh", ""), LocalizedDisplayName("Nme_FanAngle", "")]
        public double FanAngle { get; set; }

        public MeshFan(SynevanShape relatedShape, SynevanFeature oldMeshFan = null)
        {
            RelatedShape = relatedShape;
            // Uses an angle of 30 degrees unless the old feature is a MeshFan.
            FanAngle = oldMeshFan is MeshFan ? ((MeshFan)oldMeshFan).FanAngle : 30.0;
        }

        public override bool Equals(object meshFan)
        {
            return meshFan is MeshFan && FanAngle.Equals(((MeshFan)meshFan).FanAngle);
        }

        public override int GetHashCode()
        {
            return typeof(MeshFan).GetHashCode() ^ FanAngle.GetHashCode();
        }

        public override object Clone()
        {
            return new MeshFan(null) { FanAngle = FanAngle };
        }

        public override void ReadXml(XmlReader reader)
        {
            FanAngle = double.Parse(reader.Value.Split(',')[0], NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(FanAngle.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A node whose results are reported; a control point is also followed during the analysis.
    /// </summary>
    [AssociatedResType(EResType.Nodes)]
    [AssociatedShape(typeof(Node))]
    [AssociatedColor("ResultPoint")]
    [AssociatedTool("ResultPoint")]
    [LocalizedDescription("Des_ResultPoint", "")]
    public class ResultPoint : SynevanFeature
    {
        [LocalizedCategory("Nme_ResultPoint", ""), LocalizedDisplayName("Nme_Control", "")]
        public EYesNo Control { get; set; }

        [LocalizedCategory("Nme_ResultPoint", ""), LocalizedDisplayName("Nme_ControlNumber", "")]
        public int ControlNumber { get; set; }

        public ResultPoint(SynevanShape relatedShape, SynevanFeature oldResultPoint = null)
        {
            RelatedShape = relatedShape;
            // A new result point is not a control point, and its ControlNumber stays 0 until
            // copied or read.
            Control = EYesNo.No;
            var old = oldResultPoint as ResultPoint;
            if (old != null)
            {
                Control = old.Control;
                ControlNumber = old.ControlNumber;
            }
        }

        public override bool Equals(object resultPoint)
        {
            var other = resultPoint as ResultPoint;
            return other != null && Control == other.Control && ControlNumber == other.ControlNumber;
        }

        public override int GetHashCode()
        {
            // Shifting the numeric value of Control left by 16 bits places it away from the low
            // bits of typical control numbers before the XOR.
            return typeof(ResultPoint).GetHashCode() ^ ControlNumber ^ ((int)Control << 16);
        }

        public override object Clone()
        {
            return new ResultPoint(null, this);
        }

        public override void ReadXml(XmlReader reader)
        {
            var data = reader.Value.Split(',');
            // The number comes first and Control is optional. If Control is missing, the point
            // keeps its current setting.
            ControlNumber = int.Parse(data[0], CultureInfo.InvariantCulture);
            if (data.Length > 1)
                Control = (EYesNo)Enum.Parse(typeof(EYesNo), data[1]);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            // Writes "number,Control" in the order ReadXml expects.
            writer.WriteString(ControlNumber.ToString(CultureInfo.InvariantCulture) + "," + Control);
        }
    }
}
