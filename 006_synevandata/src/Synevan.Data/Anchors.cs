/*
 * Describes a node-attached anchor that stores an equivalent length, an inclination angle,
 * optional prestress values and a material from the connector category. The values are saved to
 * XML as one comma-separated text string in a fixed order, written after base.WriteXml, and read
 * back by splitting reader.Value in that same order. Equality and hashing are built from the
 * numeric and prestress fields. Clone gives a copy that is not attached to any shape.
 */
using System;
using System.Globalization;
using System.Xml;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Parameters;
using Synevan.Shapes;

namespace Synevan.Data
{
    [AssociatedResType(EResType.Nodes)]
    [AssociatedShape(typeof(Node))]
    [AssociatedTool("FixedEndAnchor")]
    [LocalizedDescription("Des_FixedEndAnchor", "40~")]
    [LocalizedCategory("Cat_Anchors", "")]
    public class FixedEndAnchor : Structural
    {
        [LocalizedCategory("Cat_Material", "43~")]
        [LocalizedDisplayName("Nme_Material", "")]
        public override EMaterialCategory MaterialCategory => EMaterialCategory.Connectors;

        [LocalizedCategory("Cat_FixedEndAnchor", "41~")]
        [LocalizedDisplayName("Nme_EquivLength", "")]
        public double EquivLength { get; set; }

        [LocalizedCategory("Cat_FixedEndAnchor", "41~")]
        [LocalizedDisplayName("Nme_InclinationAngle", "")]
        public double InclinationAngle { get; set; }

        [LocalizedCategory("Cat_Prestress", "42~")]
        [LocalizedDisplayName("Nme_ApplyPrestress", "1~")]
        public EYesNo UsePrestress { get; set; }

        [LocalizedCategory("Cat_Prestress", "42~")]
        [LocalizedDisplayName("Nme_PrestressForce", "2~")]
        [ShowWhen("UsePrestress", "Yes")]
        [HideWhen("ParSet", "B", "Cat_ModelParameters")]
        public double PrestressForce { get; set; }

        [LocalizedCategory("Cat_Prestress", "42~")]
        [LocalizedDisplayName("Nme_Prestress", "2~")]
        [ShowWhen("UsePrestress", "Yes")]
        [HideWhen("ParSet", "A", "Cat_ModelParameters")]
        public double Prestress { get; set; }

        /// <summary>
        /// EquivLength starts at 1, while InclinationAngle and both prestress numbers start at 0
        /// and UsePrestress keeps its enum default.
        /// </summary>
        public FixedEndAnchor(SynevanShape relatedShape, SynevanFeature oldFEAnchor = null)
        {
            RelatedShape = relatedShape;
            EquivLength = 1;
        }

        /// <summary>
        /// Null or any object that is not a FixedEndAnchor gives false; otherwise each listed value
        /// must match exactly, with doubles compared through double.Equals.
        /// </summary>
        public override bool Equals(object anchor)
        {
            var other = anchor as FixedEndAnchor;
            if (other == null) return false;
            return (MaterialCategory == other.MaterialCategory) && (EquivLength.Equals(other.EquivLength)) && InclinationAngle.Equals(other.InclinationAngle)
                && UsePrestress == other.UsePrestress && PrestressForce.Equals(other.PrestressForce) && Prestress.Equals(other.Prestress);
        }

        /// <summary>
        /// Each field is folded into the base hash by multiplying by 397 and XOR-ing; unchecked
        /// lets the multiplication wrap on overflow instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ (EquivLength.GetHashCode());
                hashCode = (hashCode * 397) ^ (InclinationAngle.GetHashCode());
                hashCode = (hashCode * 397) ^ (int)UsePrestress;
                hashCode = (hashCode * 397) ^ (PrestressForce.GetHashCode());
                hashCode = (hashCode * 397) ^ (Prestress.GetHashCode());
                return hashCode;
            }
        }

        public override bool ContainsMaterial(Material material)
        {
            return Material == material;
        }

        /// <summary>
        /// The copy has no related shape until one is assigned, and it is given the same Material
        /// instance as this anchor.
        /// </summary>
        public override object Clone()
        {
            return new FixedEndAnchor(null)
            {
                Material = Material,
                EquivLength = EquivLength,
                InclinationAngle = InclinationAngle,
                UsePrestress = UsePrestress,
                PrestressForce = PrestressForce,
                Prestress = Prestress,
            };
        }

        /// <summary>
        /// Expects the six fields that WriteXml writes, so "3,1,30,Yes,100,0" gives material ID 3,
        /// EquivLength 1, InclinationAngle 30, prestress on, PrestressForce 100 and Prestress 0; a
        /// missing field or unparsable text throws.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            string[] data = reader.Value.Split(',');
            int materialID = int.Parse(data[0]);
            Material = Material.GetDeserializedMaterial(materialID);

            // Parsing with the invariant culture matches the writer, so the decimal separator is
            // always a point and never a comma that Split would break apart.
            EquivLength = double.Parse(data[1], NumberStyles.Float, CultureInfo.InvariantCulture);
            InclinationAngle = double.Parse(data[2], NumberStyles.Float, CultureInfo.InvariantCulture);
            UsePrestress = (EYesNo)Enum.Parse(typeof(EYesNo), data[3]);
            PrestressForce = double.Parse(data[4], NumberStyles.Float, CultureInfo.InvariantCulture);
            Prestress = double.Parse(data[5], NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null material is written as ID 0, and the enum is written by name so that Enum.Parse
        /// in ReadXml can read it back.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5}", 
                Material == null ? 0 : Material.ID,
                EquivLength,
                InclinationAngle,
                UsePrestress, 
                PrestressForce,
                Prestress));
        }
    }
}
