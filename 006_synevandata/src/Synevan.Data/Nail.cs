/*
 * Structural feature on an edge whose only stored data is its material. The material is written to
 * XML as its ID and looked up by ID on reading. Whether the nail is embedded is computed from the
 * surrounding faces rather than stored.
 */
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Parameters;
using Synevan.Shapes;

namespace Synevan.Data
{
    [AssociatedResType(EResType.Structs)]
    [AssociatedShape(typeof(Edge))]
    [AssociatedColor("Nail")]
    [AssociatedTool("Nail")]
    [LocalizedCategory("Cat_Structural", ""), LocalizedDescription("Des_Nail", "80~")]
    public class Nail : Structural
    {
        private EYesNo isEmbedded;

        /// <summary>
        /// Fixed at nail rows and excluded from reports.
        /// </summary>
        [Reportable(false)]
        public override EMaterialCategory MaterialCategory { get { return EMaterialCategory.NailRows; } }

        [ReportableAttribute(false)]
        [HideWhen("IsEmbedded", "No"), HideWhen("IsEmbedded", "Yes"), LocalizedCategory("Cat_ElasticZone", "5~")]
        public EYesNo IsEmbedded
        {
            get
            {
                // With no shape the nail counts as not embedded. Otherwise the shape must be an
                // Edge, since the as-cast yields null for other shapes.
                if (base.RelatedShape == null) return EYesNo.No;
                var edge = (base.RelatedShape as Edge);
                // Yes when any face of the edge carries a Solid whose material is in the Solids
                // category.
                return edge.GetFaces().Any(f => f.ContainsFeature(typeof(Solid)) && f.FeatureOfType<Solid>().Material.Category == EMaterialCategory.Solids) ? EYesNo.Yes : EYesNo.No;
            }

            set { isEmbedded = value; }
        }

        public Nail(SynevanShape relatedShape, SynevanFeature oldNail = null)
        {
            RelatedShape = relatedShape;
        }

        public override bool Equals(object nail)
        {
            var other = nail as Nail;
            if (other == null) return false;
            // Two nails are equal when their materials compare equal with ==; the related shape is
            // not considered.
            return Material == other.Material;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool ContainsMaterial(Material material)
        {
            return Material == material;
        }

        /// <summary>
        /// The copy carries only the material, with no related shape.
        /// </summary>
        public override object Clone()
        {
            return new Nail(null)
            {
                Material = this.Material
            };
        }

        public override void ReadXml(XmlReader reader)
        {
            var features = reader.Value.Split(',');
            // Reads the first comma-separated field as a material ID, so "12" looks up material
            // 12. Non-integer text throws.
            var id = int.Parse(features[0]);
            Material = Synevan.Data.Material.GetDeserializedMaterial(id);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            // A nail without a material is written as ID 0.
            writer.WriteString(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", (Material == null) ? 0 : Material.ID));
        }
    }
}
