/*
 * Describes an edge-attached connector that carries a material from the connector category and
 * optional prestress given either as a force or as a stress. Its state is saved to XML as a
 * four-field comma-separated string and read back in the same order. Equals and GetHashCode
 * combine the prestress fields, and Equals also compares the material. Clone returns a detached
 * copy with no related shape.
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
    [AssociatedResType(EResType.Structs)]
    [AssociatedShape(typeof(Edge))]
    [AssociatedColor("Connector")]
    [AssociatedTool("Connector")]
    [LocalizedCategory("Cat_Anchors", "")]
    [LocalizedDescription("Enm_Connector", "210~")]
    public class Connector : Structural
    {
        public override EMaterialCategory MaterialCategory => EMaterialCategory.Connectors;

        [LocalizedCategory("Cat_Prestress", "51~")]
        [LocalizedDisplayName("Nme_ApplyPrestress", "1~")]
        public EYesNo UsePrestress { get; set; }

        [LocalizedCategory("Cat_Prestress", "51~")]
        [LocalizedDisplayName("Nme_PrestressForce", "2~")]
        [ShowWhen("UsePrestress", "Yes")]
        [HideWhen("ParSet", "B", "Cat_ModelParameters")]
        public double PrestressForce { get; set; }

        [LocalizedCategory("Cat_Prestress", "51~")]
        [LocalizedDisplayName("Nme_Prestress", "2~")]
        [ShowWhen("UsePrestress", "Yes")]
        [HideWhen("ParSet", "A", "Cat_ModelParameters")]
        public double Prestress { get; set; }

        /// <summary>
        /// Only the shape is set, so UsePrestress keeps its enum default and both prestress numbers
        /// start at 0.
        /// </summary>
        public Connector(SynevanShape relatedShape, SynevanFeature oldConnector = null)
        {
            RelatedShape = relatedShape;
        }

        /// <summary>
        /// Material is compared with ==, so two connectors are equal only when they hold the same
        /// material object and their prestress settings match exactly.
        /// </summary>
        public override bool Equals(object connector)
        {
            var other = connector as Connector;
            if (other == null) return false;
            return (MaterialCategory == other.MaterialCategory) && Material == other.Material && (UsePrestress == other.UsePrestress) && PrestressForce.Equals(other.PrestressForce) && Prestress.Equals(other.Prestress);
        }

        /// <summary>
        /// The prestress fields are mixed into the base hash with the 397 multiply-and-XOR steps,
        /// and unchecked lets overflow wrap.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = base.GetHashCode();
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
        /// The copy is detached from any shape and is given the same Material instance.
        /// </summary>
        public override object Clone()
        {
            return new Connector(null)
            {
                Material = Material,
                UsePrestress = UsePrestress,
                PrestressForce = PrestressForce,
                Prestress = Prestress,
            };
        }

        /// <summary>
        /// The field order is material ID, UsePrestress, PrestressForce, Prestress; for example
        /// "5,Yes,80,0" turns prestress on with a force of 80, and fewer than four fields makes the
        /// index lookup throw.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            string[] data = reader.Value.Split(',');
            int materialID = int.Parse(data[0]);
            Material = Material.GetDeserializedMaterial(materialID);

            UsePrestress = (EYesNo)Enum.Parse(typeof(EYesNo), data[1]);
            PrestressForce = double.Parse(data[2], NumberStyles.Float, CultureInfo.InvariantCulture);
            Prestress = double.Parse(data[3], NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The order here must stay the same as in ReadXml; the invariant culture keeps commas out
        /// of the numbers.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", 
                Material == null ? 0 : Material.ID,
                UsePrestress, 
                PrestressForce,
                Prestress));
        }
    }
}
