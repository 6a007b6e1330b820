/*
 * Models a pile as a structural feature attached to an edge and derives much of its state from the
 * surrounding shapes. The support and multi-pile checks inspect the edge's end nodes and the faces
 * around them for solid materials. The constructor uses those checks to choose a base end, and the
 * BaseLocation setter ignores ends that fail them. GetReqv turns the material's cross-section
 * parameters into an equivalent radius, which the ElasticRadius setter adopts when the zone is
 * Default. ReadXml and WriteXml exchange a comma-separated record of material ID, base location,
 * elastic radius, fan angle and zone, and the trailing fields are optional on read.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Parameters;
using Synevan.Resources;
using Synevan.Shapes;

#endregion

namespace Synevan.Data
{
    [AssociatedResType(EResType.Structs)]
    [AssociatedShape(typeof(Edge))]
    [AssociatedColor("Pile")]
    [AssociatedTool("Pile")]
    [LocalizedCategory("Cat_Structural", "")]
    [LocalizedDescription("Des_Pile", "70~")]
    public class Pile : Structural
    {
        /// <summary>
        /// The setter may replace a given value with GetReqv. ReadXml and Clone write this field
        /// directly, so they bypass that rule.
        /// </summary>
        private double elasticRadius;
        private EYesNo isEmbedded;
        /// <summary>
        /// Which end of the edge is the pile base. None means there is no base point, and BaseCrd
        /// then returns null.
        /// </summary>
        private EPileBaseLocation baseLocation;

        /// <summary>
        /// Equals compares this category along with the other fields.
        /// </summary>
        public override EMaterialCategory MaterialCategory
        {
            get { return EMaterialCategory.PileRows; }
        }

        #region Parameter base

        /// <summary>
        ///   Obtains the location of the pile base.
        /// </summary>
        [LocalizedCategory("Cat_Base", "4~")]
        [LocalizedDisplayName("Nme_BaseLocation", "1~")]
        public EPileBaseLocation BaseLocation
        {
            get { return baseLocation; }
            // A value that fails its check is dropped and the previous location stays. For
            // example, Bgn is kept out when the begin node touches no solid face or when more than
            // one pile edge meets there. None is always accepted.
            set
            {
                switch (value)
                {
                    case EPileBaseLocation.None:
                        baseLocation = value;
                        break;
                    case EPileBaseLocation.Bgn:
                        if (IsBgnSupported == EYesNo.Yes && IsBgnMultiPile == EYesNo.No)
                            baseLocation = value;
                        break;
                    case EPileBaseLocation.End:
                        if (IsEndSupported == EYesNo.Yes && IsEndMultiPile == EYesNo.No)
                            baseLocation = value;
                        break;
                }
            }
        }

        /// <summary>
        /// When this is Default, the ElasticRadius setter stores GetReqv instead of the value it is
        /// given.
        /// </summary>
        [LocalizedCategory("Cat_ElasticZone", "5~")]
        [LocalizedDisplayName("Nme_ElasticZone", "1~")]
        [ShowWhen("IsEmbedded", "Yes", "Cat_ElasticZone")]
        [ShowWhen("BaseLocation", "Bgn", "Cat_Base")]
        [ShowWhen("BaseLocation", "End", "Cat_Base")]
        public EElasticZone ElasticZone { get; set; }

        [LocalizedCategory("Cat_ElasticZone", "5~")]
        [LocalizedDisplayName("Nme_ElasticRadius", "1~")]
        [HideWhen("ElasticZone", "Default", "Cat_ElasticZone")]
        [HideWhen("ElasticZone", "None", "Cat_ElasticZone")]
        [ShowWhen("IsEmbedded", "Yes", "Cat_ElasticZone")]
        [ShowWhen("BaseLocation", "Bgn", "Cat_Base")]
        [ShowWhen("BaseLocation", "End", "Cat_Base")]
        public double ElasticRadius
        {
            get { return elasticRadius; }
            // With no material or no material parameters the value is stored as given. Otherwise
            // the Default zone overrides it with GetReqv, so ElasticZone must be set before
            // ElasticRadius for an explicit radius to stick.
            set
            {
                if (Material == null || Material.Parameters == null)
                {
                    elasticRadius = value;
                    return;
                }
                elasticRadius = ElasticZone == EElasticZone.Default
                    ? GetReqv()
                    : value;
            }
        }

        [Browsable(false)]
        public double FanAngle { get; set; }

        [LocalizedCategory("Cat_ElasticZone", "5~")]
        [HideWhen("IsEmbedded", "No")]
        [HideWhen("IsEmbedded", "Yes")]
        [Reportable(false)]
        public EYesNo IsEmbedded
        {
            // Computed on every read: Yes when any face next to the edge carries a Solid feature
            // whose material category is Solids.
            get
            {
                if (RelatedShape == null) return EYesNo.No;
                return (RelatedShape as Edge).GetFaces().Any(f =>
                    f.ContainsFeature(typeof(Solid)) &&
                    f.FeatureOfType<Solid>().Material.Category == EMaterialCategory.Solids)
                    ? EYesNo.Yes
                    : EYesNo.No;
            }
            set { isEmbedded = value; }
        }

        /// <summary>
        ///   Returns if begin node is supported
        /// </summary>
        [Reportable(false)]
        [Browsable(false)]
        public EYesNo IsBgnSupported
        {
            get
            {
                if (RelatedShape == null)
                    return EYesNo.No;

                Node node = (RelatedShape as Edge).NodBgn;

                // The begin node counts as supported when any edge meeting there borders a face
                // with a Solid feature in the Solids category. A missing node counts as
                // unsupported.
                if (node == null || !(node.Edges.Any(e =>
                    e.Edge.GetFaces().Any(f =>
                        f.ContainsFeature(typeof(Solid)) &&
                        f.FeatureOfType<Solid>().Material.Category == EMaterialCategory.Solids))))
                    return EYesNo.No;
                return EYesNo.Yes;
            }
        }

        /// <summary>
        ///   Returns if end node is supported
        /// </summary>
        [Reportable(false)]
        [Browsable(false)]
        public EYesNo IsEndSupported
        {
            get
            {
                if (RelatedShape == null)
                    return EYesNo.No;

                Node node = (RelatedShape as Edge).NodEnd;

                // Same rule as IsBgnSupported, applied to the end node.
                if (node == null || !(node.Edges.Any(e =>
                    e.Edge.GetFaces().Any(f =>
                        f.ContainsFeature(typeof(Solid)) &&
                        f.FeatureOfType<Solid>().Material.Category == EMaterialCategory.Solids))))
                    return EYesNo.No;
                return EYesNo.Yes;
            }
        }

        /// <summary>
        ///   Returns if begin node has other pile nodes
        /// </summary>
        [Reportable(false)]
        [Browsable(false)]
        public EYesNo IsBgnMultiPile
        {
            get
            {
                if (RelatedShape == null)
                    return EYesNo.No;

                Node node = (RelatedShape as Edge).NodBgn;

                // Yes only when more than one edge at the node carries a Pile feature. For
                // example, two pile edges meeting at the node give Yes and one gives No.
                if (node == null || node.Edges.Where(e => e.Edge.ContainsFeature(typeof(Pile))).Count() <= 1)
                    return EYesNo.No;
                return EYesNo.Yes;
            }
        }

        /// <summary>
        ///   Returns if end node has other pile nodes
        /// </summary>
        [Reportable(false)]
        [Browsable(false)]
        public EYesNo IsEndMultiPile
        {
            get
            {
                if (RelatedShape == null)
                    return EYesNo.No;

                Node node = (RelatedShape as Edge).NodEnd;

                // Same count as IsBgnMultiPile, taken at the end node.
                if (node == null || node.Edges.Where(e => e.Edge.ContainsFeature(typeof(Pile))).Count() <= 1)
                    return EYesNo.No;
                return EYesNo.Yes;
            }
        }

        #endregion

        /// <summary>
        /// Starts with a fan angle of 30, no base and the Default elastic zone. RelatedShape is
        /// assigned first because the support checks read it. Circular edges and edges whose two
        /// nodes are the same get no base.
        /// </summary>
        public Pile(SynevanShape relatedShape, SynevanFeature oldPile = null)
        {
            RelatedShape = relatedShape;

            FanAngle = 30;
            baseLocation = EPileBaseLocation.None;
            ElasticZone = EElasticZone.Default;

            var edge = relatedShape != null && relatedShape is Edge
                ? relatedShape as Edge
                : null;

            if (edge != null)
            {
                if (edge.IsCircle || edge.NodBgn == edge.NodEnd)
                {
                    baseLocation = EPileBaseLocation.None;
                    return;
                }

                // The node with the smaller Y is the only one tried. For example, nodes at Y = -10
                // and Y = 0 choose the begin node, and if that node is unsupported or shared, the
                // result is None with no fallback to the other end. Equal Y values test the end
                // node.
                baseLocation =
                        edge.NodBgn.Position.Y < edge.NodEnd.Position.Y
                            ? (IsBgnSupported == EYesNo.Yes
                                && IsBgnMultiPile == EYesNo.No
                                    ? EPileBaseLocation.Bgn
                                    : EPileBaseLocation.None)
                            : (IsEndSupported == EYesNo.Yes
                                && IsEndMultiPile == EYesNo.No
                                    ? EPileBaseLocation.End
                                    : EPileBaseLocation.None)
                    ;
            }
        }

        /// <summary>
        /// Returns the base node's position as an array, or null when there is no base. It reads
        /// RelatedShape as an Edge whenever a base is set.
        /// </summary>
        public double[] BaseCrd()
        {
            if (BaseLocation == EPileBaseLocation.None) return null;
            var edge = RelatedShape as Edge;
            return (BaseLocation == EPileBaseLocation.Bgn
                ? edge.NodBgn.Position
                : edge.NodEnd.Position)
                .ToArray();
        }

        #region Methods

        /// <summary>
        /// Returns sqrt(3·I/A) for the section type named by the material's ParSetPile setting.
        /// Each dimension is either a plain double or a MaterialParameter evaluated at the edge
        /// midpoint, and a missing one counts as 0. For a massive square of width 0.4, A = 0.16 and
        /// I ≈ 0.002133, giving sqrt(0.04) = 0.2. With no material the result is 1.0.
        /// </summary>
        public double GetReqv()
        {
            if (Material == null) return 1.0;

            var mat = Material;
            var a = 0.0;
            var cz = 0.0;
            var d = 0.0;
            var t = 0.0;
            var w = 0.0;
            // Spatially varying material parameters are sampled at the edge midpoint, which
            // requires RelatedShape to be an Edge.
            var crd = (RelatedShape as Edge).MidPoint.ToArray();
            var p = mat.Parameters.GetProperty("ParSetPile");
            // A material without a ParSetPile property is treated as MassiveCircular.
            switch ((EParSetPile)(p != null ? p.value : EParSetPile.MassiveCircular))
            {
                case EParSetPile.MassiveCircular:
                    p = mat.Parameters.GetProperty("Diameter");
                    d = p != null ? p.value is double ? (double) p.value :
                        p.value is MaterialParameter ? (p.value as MaterialParameter).GetValue(crd) :
                            0 :
                        0;
                    // cz = A·d²/16 equals π·d⁴/64. For d = 0.4 this gives A ≈ 0.1257, I ≈ 0.001257
                    // and a result of √0.03 ≈ 0.173.
                    a = Math.PI * d * d / 4.0;
                    cz = a * d * d / 16.0;
                    break;
                case EParSetPile.CircularTube:

                    p = mat.Parameters.GetProperty("Diameter");
                    d = p != null ? p.value is double ? (double) p.value :
                        p.value is MaterialParameter ? (p.value as MaterialParameter).GetValue(crd) :
                            0 :
                        0;
                    p = mat.Parameters.GetProperty("WallThickness");
                    t = p != null ? p.value is double ? (double) p.value :
                        p.value is MaterialParameter ? (p.value as MaterialParameter).GetValue(crd) :
                            0 :
                        0;
                    // w holds the inner diameter, so the area and inertia are those of the outer
                    // disc minus the hole.
                    w = d - 2 * t;
                    a = Math.PI * (d * d - w * w) / 4.0;
                    cz = Math.PI * (d * d * d * d - w * w * w * w) / 64.0;

                    break;
                case EParSetPile.MassiveSquare:
                    p = mat.Parameters.GetProperty("Width");
                    w = p != null ? p.value is double ? (double) p.value :
                        p.value is MaterialParameter ? (p.value as MaterialParameter).GetValue(crd) :
                            0 :
                        0;
                    a = w * w;
                    cz = w * w * w * w / 12.0;
                    break;
                // The user section takes area and inertia straight from the material instead of
                // deriving them from dimensions.
                case EParSetPile.User:
                    p = mat.Parameters.GetProperty("CrossAreaPile");
                    a = p != null ? p.value is double ? (double) p.value :
                        p.value is MaterialParameter ? (p.value as MaterialParameter).GetValue(crd) :
                            0 :
                        0;
                    p = mat.Parameters.GetProperty("MomentInertiaPile");
                    cz = p != null ? p.value is double ? (double) p.value :
                        p.value is MaterialParameter ? (p.value as MaterialParameter).GetValue(crd) :
                            0 :
                        0;
                    break;
            }
            // An area at or below 1e-32, for example from missing dimensions, returns 0.0 instead
            // of dividing by it.
            return a > 1e-32 ? Math.Sqrt(3 * cz / a) : 0.0;
        }


        /// <summary>
        /// Compares category, material reference, elastic radius, fan angle and zone, so piles on
        /// different edges can be equal.
        /// </summary>
        public override bool Equals(object pile)
        {
            var p = pile as Pile;
            if (p == null) return false;
            return MaterialCategory == p.MaterialCategory && Material == p.Material &&
                   elasticRadius.Equals(p.elasticRadius) &&
                   FanAngle.Equals(p.FanAngle) &&
                   ElasticZone.Equals(p.ElasticZone);
        }

        /// <summary>
        /// Folds the base hash and the fields together by multiplying by 397 and XORing.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = base.GetHashCode();
            hashCode = ((hashCode * 397) ^ baseLocation.GetHashCode());
            hashCode = ((hashCode * 397) ^ elasticRadius.GetHashCode());
            hashCode = ((hashCode * 397) ^ FanAngle.GetHashCode());
            hashCode = ((hashCode * 397) ^ ElasticZone.GetHashCode());
            return hashCode;
        }

        public override bool ContainsMaterial(Material material)
        {
            return Material == material;
        }

        /// <summary>
        /// The copy has no related shape, so its support and multi-pile properties read as No.
        /// Fields are set directly, so the BaseLocation and ElasticRadius setter rules do not run.
        /// </summary>
        public override object Clone()
        {
            return new Pile(null)
            {
                Material = Material,
                baseLocation = baseLocation,
                elasticRadius = elasticRadius,
                FanAngle = FanAngle,
                ElasticZone = ElasticZone
            };
        }

        #endregion


        /// <summary>
        /// Reads the text WriteXml produced: material ID, base location, then an optional elastic
        /// radius, fan angle and zone, which fall back to GetReqv, 30 and Default when absent. The
        /// material is resolved first because GetReqv reads it.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            var value = reader.Value.Split(',');
            var id = int.Parse(value[0]);
            Material = Material.GetDeserializedMaterial(id);
            baseLocation = (EPileBaseLocation)Enum.Parse(typeof(EPileBaseLocation), value[1]);
            elasticRadius = value.Length > 2
                ? //To support older file versions
                double.Parse(value[2], NumberStyles.Float, CultureInfo.InvariantCulture)
                : GetReqv();
            FanAngle = value.Length > 3
                ? double.Parse(value[3], NumberStyles.Float, CultureInfo.InvariantCulture)
                : 30;
            ElasticZone = value.Length > 4
                ? (EElasticZone)Enum.Parse(typeof(EElasticZone), value[4])
                : EElasticZone.Default;
        }

        /// <summary>
        /// Writes the base content first, then the record in invariant culture so ReadXml parses
        /// the decimals the same way under any locale. A missing material is written as ID 0.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(string.Format(
                CultureInfo.InvariantCulture,
                "{0},{1},{2},{3},{4}",
                Material == null ? 0 : Material.ID,
                baseLocation,
                elasticRadius,
                FanAngle,
                ElasticZone));
        }
    }
}
