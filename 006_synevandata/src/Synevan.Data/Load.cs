using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml;
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Shapes;

namespace Synevan.Data
{
    /// <summary>
    /// Base of the loads: a load is fixed (applied as it is) or a multiplier (increased until collapse in limit analysis).
    /// </summary>
    public abstract class Load : SynevanFeature
    {
        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_LoadType", "")]
        public EDALoadType LoadType { get; set; }

        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_LoadCategory", "")]
        public EDALoadCategory LoadCategory { get; set; }

        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_CoordinateSystem", "")]
        public ECoordinateSystem CoordinateSystem { get; set; }

        /// <summary>Gets whether the load is fixed or a multiplier load; setting it changes nothing here: the window swaps the load for one of the other option.</summary>
        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_Option", "")]
        public abstract ELoadOption Option { get; set; }

        /// <summary>
        /// Option is read here before any subclass constructor runs. Subclasses return a constant,
        /// so fixed loads start as Permanent and multiplier loads as Variable. Values of an old
        /// load are copied afterwards and win over these defaults.
        /// </summary>
        protected Load(SynevanShape relatedShape, SynevanFeature oldLoad)
        {
            RelatedShape = relatedShape;
            CoordinateSystem = ECoordinateSystem.Global;
            LoadType = EDALoadType.Unfavourable;
            LoadCategory = Option == ELoadOption.Fixed ? EDALoadCategory.Permanent : EDALoadCategory.Variable;
            var old = oldLoad as Load;
            if (old != null)
            {
                LoadType = old.LoadType;
                LoadCategory = old.LoadCategory;
                CoordinateSystem = old.CoordinateSystem;
            }
        }

        /// <summary>
        /// Returns the load components at a point (global or local coordinates as <see cref="CoordinateSystem"/> says).
        /// </summary>
        public abstract double[] GetValue(double[] point);

        /// <summary>
        /// Returns the local coordinate system (rows: local x and y axes) of the load at a point.
        /// </summary>
        public virtual double[][] FormLCS(int dim, Point pnt)
        {
            // This is an identity fallback: dim 2 gives rows (1,0) and (0,1), so local axes equal
            // the global ones.
            var lcs = Jag.NewDoubleJagged(dim, dim);
            for (int i = 0; i < dim; i++)
                lcs[i][i] = 1.0;
            return lcs;
        }

        /// <summary>
        /// Returns a load of the given type (e.g. the multiplier load of this fixed load) on the same shape with the same values.
        /// </summary>
        public Load CloneAs(Type type)
        {
            // The type needs a constructor taking (shape, old feature). Only public read-write
            // properties declared on a class the target also derives from are copied. Shared
            // values such as X, Y and M carry over, while Option, overridden in this class, is
            // skipped for a sibling type.
            var clone = (Load)Activator.CreateInstance(type, RelatedShape, null);
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.DeclaringType.IsAssignableFrom(type) && p.GetSetMethod() != null))
                property.SetValue(clone, property.GetValue(this, null), null);
            return clone;
        }

        /// <summary>Largest absolute load component, to scale the drawings of the loads.</summary>
        internal abstract double Magnitude();

        /// <summary>
        /// Equality is by type and text form, so the related shape is not compared. GetHashCode
        /// uses the same two parts and stays consistent with Equals.
        /// </summary>
        public override bool Equals(object load)
        {
            var other = load as Load;
            return other != null && other.GetType() == GetType() && ToText() == other.ToText();
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode() ^ ToText().GetHashCode();
        }

        /// <summary>
        /// The copy goes through the text form, and the round-trip "R" format lets every double
        /// come back unchanged.
        /// </summary>
        public override object Clone()
        {
            var clone = (Load)Activator.CreateInstance(GetType(), RelatedShape, null);
            clone.FromText(ToText().Split(','));
            return clone;
        }

        public override void ReadXml(XmlReader reader)
        {
            FromText(reader.Value.Split(','));
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(ToText());
        }

        /// <summary>Values of the load, comma separated: those of the subclass, then coordinate system, load type and category.</summary>
        protected string ToText()
        {
            // For example, a concentrated load with X=10, Y=-5, M=0 in global coordinates gives
            // "10,-5,0,Global,Unfavourable,Permanent". Enums are written by name.
            return string.Join(",", Values().Select(v => v.ToString("R", CultureInfo.InvariantCulture)))
                + "," + CoordinateSystem + "," + LoadType + "," + LoadCategory;
        }

        protected void FromText(string[] data)
        {
            // Values() builds a new array, so parsed numbers take effect only through SetValues.
            // Entries missing from shorter text keep their current values.
            var values = Values();
            int n = values.Length;
            for (int i = 0; i < n && i < data.Length; i++)
                values[i] = double.Parse(data[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            SetValues(values);
            // The three enum fields are optional: text holding only the numbers leaves coordinate
            // system, load type and category as they were. Enum.Parse is case-sensitive and also
            // accepts numeric text.
            if (data.Length > n) CoordinateSystem = (ECoordinateSystem)Enum.Parse(typeof(ECoordinateSystem), data[n]);
            if (data.Length > n + 1) LoadType = (EDALoadType)Enum.Parse(typeof(EDALoadType), data[n + 1]);
            if (data.Length > n + 2) LoadCategory = (EDALoadCategory)Enum.Parse(typeof(EDALoadCategory), data[n + 2]);
        }

        /// <summary>The numeric values of the load, in the order written to the project file.</summary>
        protected abstract double[] Values();

        /// <summary>
        /// The array is laid out as Values() returns it and is at least that long.
        /// </summary>
        protected abstract void SetValues(double[] values);

        /// <summary>
        /// Returns the first non-connector edge at a node, to which local directions at the node refer.
        /// </summary>
        internal static Edge RelatedEdgeOf(SynevanShape shape)
        {
            // The result is null when the shape is not a node or every edge at it is a connector.
            // Otherwise it is the first such edge in the node's edge order.
            var node = shape as Node;
            if (node == null)
                return null;
            var key = node.Edges.FirstOrDefault(k => !k.Edge.IsConnector);
            return key != null ? key.Edge : null;
        }
    }

    /// <summary>A point load (forces and moment) on a node.</summary>
    [AssociatedShape(typeof(Node))]
    public abstract class ConcentratedLoad : Load, IPointCondition
    {
        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_X", "")]
        public double X { get; set; }

        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_Y", "")]
        public double Y { get; set; }

        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_Moment", "")]
        public double M { get; set; }

        protected ConcentratedLoad(SynevanShape relatedShape, SynevanFeature oldLoad) : base(relatedShape, oldLoad)
        {
            var old = oldLoad as ConcentratedLoad;
            if (old != null)
            {
                X = old.X;
                Y = old.Y;
                M = old.M;
            }
        }

        /// <summary>
        /// A point load is the same at any point, so the argument is ignored.
        /// </summary>
        public override double[] GetValue(double[] point)
        {
            return new[] { X, Y, M };
        }

        /// <summary>
        /// Returns the edge at the node that local directions refer to, or null.
        /// </summary>
        public Edge FindRelatedEdge()
        {
            return RelatedEdgeOf(RelatedShape);
        }

        public ECoordinateSystem GetCS()
        {
            return CoordinateSystem;
        }

        public void SetCS(ECoordinateSystem cs)
        {
            CoordinateSystem = cs;
        }

        public override double[][] FormLCS(int dim, Point pnt)
        {
            var edge = FindRelatedEdge();
            // Local directions follow the first non-connector edge, and a node without one falls
            // back to global axes.
            return edge != null ? edge.FormLCS(dim, pnt) : base.FormLCS(dim, pnt);
        }

        internal override double Magnitude()
        {
            // The moment is left out, so the drawn size is that of the force only; for example,
            // X=3, Y=4 gives 5.
            return Math.Sqrt(X * X + Y * Y);
        }

        protected override double[] Values()
        {
            return new[] { X, Y, M };
        }

        protected override void SetValues(double[] values)
        {
            X = values[0];
            Y = values[1];
            M = values[2];
        }
    }

    /// <summary>A load distributed along an edge, varying linearly from its begin to its end node.</summary>
    [AssociatedShape(typeof(Edge))]
    public abstract class DistributedLoad : Load
    {
        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_BeginX", "")]
        public double BeginX { get; set; }

        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_BeginY", "")]
        public double BeginY { get; set; }

        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_EndX", "")]
        public double EndX { get; set; }

        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_EndY", "")]
        public double EndY { get; set; }

        /// <summary>Gets or sets the side of the edge the load acts on.</summary>
        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_Side", "")]
        public EEdgeSide Side { get; set; }

        protected DistributedLoad(SynevanShape relatedShape, SynevanFeature oldLoad) : base(relatedShape, oldLoad)
        {
            Side = EEdgeSide.Left;
            var old = oldLoad as DistributedLoad;
            if (old != null)
            {
                BeginX = old.BeginX;
                BeginY = old.BeginY;
                EndX = old.EndX;
                EndY = old.EndY;
                Side = old.Side;
            }
        }

        /// <summary>
        /// Returns the load at a point of the edge, interpolated linearly between the begin and end values.
        /// </summary>
        public override double[] GetValue(double[] point)
        {
            // t runs from 0 to 1 along the edge. For example, begin (0,-10) and end (0,-20) at
            // t=0.25 give (0,-12.5).
            double t = EdgeParameter(RelatedShape as Edge, point);
            return new[] { BeginX + t * (EndX - BeginX), BeginY + t * (EndY - BeginY) };
        }

        /// <summary>
        /// Returns the local coordinate system of the edge at a point, its y axis towards the loaded side.
        /// </summary>
        public override double[][] FormLCS(int dim, Point pnt)
        {
            var edge = RelatedShape as Edge;
            // Without an edge, the load falls back to global axes.
            return edge != null ? edge.FormLCS(dim, pnt, Side == EEdgeSide.Left) : base.FormLCS(dim, pnt);
        }

        internal override double Magnitude()
        {
            // This is the larger of the begin and end resultants; for example, begin (3,4) and end
            // (0,2) give 5.
            return Math.Max(Math.Sqrt(BeginX * BeginX + BeginY * BeginY), Math.Sqrt(EndX * EndX + EndY * EndY));
        }

        protected override double[] Values()
        {
            // Side is stored as a double so it travels with the numbers, and SetValues casts it
            // back through int.
            return new[] { BeginX, BeginY, EndX, EndY, (double)Side };
        }

        protected override void SetValues(double[] values)
        {
            BeginX = values[0];
            BeginY = values[1];
            EndX = values[2];
            EndY = values[3];
            Side = (EEdgeSide)(int)values[4];
        }

        /// <summary>Position (0 at the begin node, 1 at the end node) of the projection of a point on an edge.</summary>
        internal static double EdgeParameter(Edge edge, double[] point)
        {
            // Without a straight edge, the load takes its begin values everywhere.
            if (edge == null || edge.IsCircle)
                return 0.0;
            double t = edge.ProjectPoint(new Point(point[0], point[1]), true)[0];
            // The parameter is clamped, so points projecting beyond either end get that end's
            // values.
            return Math.Min(1.0, Math.Max(0.0, t));
        }
    }

    /// <summary>A load per unit volume (or an acceleration) on a face.</summary>
    [AssociatedShape(typeof(Face))]
    public abstract class BodyLoad : Load
    {
        /// <summary>Gets or sets the horizontal acceleration (in g).</summary>
        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_Xa", "")]
        public double Xa { get; set; }

        /// <summary>Gets or sets the vertical acceleration (in g).</summary>
        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_Ya", "")]
        public double Ya { get; set; }

        /// <summary>Gets or sets the horizontal force per unit volume.</summary>
        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_Xf", "")]
        public double Xf { get; set; }

        /// <summary>Gets or sets the vertical force per unit volume.</summary>
        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_Yf", "")]
        public double Yf { get; set; }

        /// <summary>Gets or sets whether the load is given as forces or as accelerations.</summary>
        [LocalizedCategory("Cat_Load", ""), LocalizedDisplayName("Nme_BodyUnits", "")]
        public ELoadUnits BodyUnits { get; set; }

        protected BodyLoad(SynevanShape relatedShape, SynevanFeature oldLoad) : base(relatedShape, oldLoad)
        {
            var old = oldLoad as BodyLoad;
            if (old != null)
            {
                Xa = old.Xa;
                Ya = old.Ya;
                Xf = old.Xf;
                Yf = old.Yf;
                BodyUnits = old.BodyUnits;
            }
        }

        /// <summary>Returns the load vector in the units chosen.</summary>
        public Vector GetCurrentVector()
        {
            // Only one pair acts; the other is kept and still saved with the load.
            return BodyUnits == ELoadUnits.Force ? new Vector(Xf, Yf) : new Vector(Xa, Ya);
        }

        public override double[] GetValue(double[] point)
        {
            var vector = GetCurrentVector();
            return new[] { vector.X, vector.Y };
        }

        internal override double Magnitude()
        {
            return GetCurrentVector().Length;
        }

        protected override double[] Values()
        {
            return new[] { Xa, Ya, Xf, Yf, (double)BodyUnits };
        }

        protected override void SetValues(double[] values)
        {
            Xa = values[0];
            Ya = values[1];
            Xf = values[2];
            Yf = values[3];
            BodyUnits = (ELoadUnits)(int)values[4];
        }
    }

    [AssociatedResType(EResType.None)]
    [AssociatedColor("LoadFixed")]
    [LocalizedCategory("Cat_Load", ""), LocalizedDescription("Des_FixedConcentratedLoad", "")]
    public class FixedConcentratedLoad : ConcentratedLoad
    {
        /// <summary>
        /// The class fixes the option, so the empty setter makes assignment a no-op. This getter is
        /// what the base constructor reads to choose the default category.
        /// </summary>
        public override ELoadOption Option { get { return ELoadOption.Fixed; } set { } }

        public FixedConcentratedLoad(SynevanShape relatedShape, SynevanFeature oldLoad = null) : base(relatedShape, oldLoad) { }
    }

    [AssociatedResType(EResType.None)]
    [AssociatedColor("LoadMultiplier")]
    [LocalizedCategory("Cat_Load", ""), LocalizedDescription("Des_MultiplierConcentratedLoad", "")]
    public class MultiplierConcentratedLoad : ConcentratedLoad
    {
        /// <summary>
        /// As with the fixed load, assignment is ignored. The base constructor reads Multiplier
        /// here and defaults the category to Variable.
        /// </summary>
        public override ELoadOption Option { get { return ELoadOption.Multiplier; } set { } }

        public MultiplierConcentratedLoad(SynevanShape relatedShape, SynevanFeature oldLoad = null) : base(relatedShape, oldLoad) { }
    }

    [AssociatedResType(EResType.None)]
    [AssociatedColor("LoadFixed")]
    [LocalizedCategory("Cat_Load", ""), LocalizedDescription("Des_FixedDistributedLoad", "")]
    public class FixedDistributedLoad : DistributedLoad
    {
        public override ELoadOption Option { get { return ELoadOption.Fixed; } set { } }

        public FixedDistributedLoad(SynevanShape relatedShape, SynevanFeature oldLoad = null) : base(relatedShape, oldLoad) { }
    }

    [AssociatedResType(EResType.None)]
    [AssociatedColor("LoadMultiplier")]
    [LocalizedCategory("Cat_Load", ""), LocalizedDescription("Des_MultiplierDistributedLoad", "")]
    public class MultiplierDistributedLoad : DistributedLoad
    {
        public override ELoadOption Option { get { return ELoadOption.Multiplier; } set { } }

        public MultiplierDistributedLoad(SynevanShape relatedShape, SynevanFeature oldLoad = null) : base(relatedShape, oldLoad) { }
    }

    [AssociatedResType(EResType.None)]
    [AssociatedColor("LoadFixed")]
    [LocalizedCategory("Cat_Load", ""), LocalizedDescription("Des_FixedBodyLoad", "")]
    public class FixedBodyLoad : BodyLoad
    {
        public override ELoadOption Option { get { return ELoadOption.Fixed; } set { } }

        public FixedBodyLoad(SynevanShape relatedShape, SynevanFeature oldLoad = null) : base(relatedShape, oldLoad) { }
    }

    [AssociatedResType(EResType.None)]
    [AssociatedColor("LoadMultiplier")]
    [LocalizedCategory("Cat_Load", ""), LocalizedDescription("Des_MultiplierBodyLoad", "")]
    public class MultiplierBodyLoad : BodyLoad
    {
        public override ELoadOption Option { get { return ELoadOption.Multiplier; } set { } }

        public MultiplierBodyLoad(SynevanShape relatedShape, SynevanFeature oldLoad = null) : base(relatedShape, oldLoad) { }
    }
}
