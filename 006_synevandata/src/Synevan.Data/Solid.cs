/*
 * Describes the feature placed on a face, which holds a material and a unit-weight load type.
 * Other features look up a face's Solid to find their interface materials. Its state is saved to
 * XML as "materialID,weightType", and the weight type defaults to Favourable when the string has
 * none.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Shapes;

namespace Synevan.Data
{
    [AssociatedResType(EResType.Solids)]
    [AssociatedShape(typeof(Face))]
    [LocalizedDescription("Enm_Solid", "")]
    public class Solid : SynevanFeature
    {
        [LocalizedDisplayName("Nme_Material", "")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public Material Material { get; set; }

        [LocalizedCategory("Cat_General", "...")]
        [LocalizedDisplayName("Nme_UnitWeightType", "5~")]
        [DefaultValue("Favourable")]
        public EDALoadType WeightType { get; set; }

        /// <summary>
        /// When a previous feature is passed, its WeightType carries over to the new solid;
        /// otherwise the weight type is Favourable.
        /// </summary>
        public Solid(SynevanShape relatedShape, SynevanFeature oldSolid = null)
        {
            RelatedShape = relatedShape;
            WeightType = oldSolid != null ? (oldSolid as Solid).WeightType : EDALoadType.Favourable;
        }

        public override object Clone()
        {
            return new Solid(null)
            {
                Material = Material,
                WeightType = WeightType,
            };
        }

        /// <summary>
        /// For a one-field string such as "7", the weight type falls back to Favourable; a second
        /// field must name an EDALoadType.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            var data = reader.Value.Split(',');
            int materialID = int.Parse(data[0]);
            WeightType = data.Length <= 1 ? EDALoadType.Favourable : (EDALoadType)Enum.Parse(typeof(EDALoadType), data[1]);
            Material = Material.GetDeserializedMaterial(materialID);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(string.Format(CultureInfo.InvariantCulture, "{0},{1}", Material == null ? 0 : Material.ID, WeightType));
        }

        /// <summary>
        /// Two solids are equal only when they hold the same material object and have the same
        /// weight type.
        /// </summary>
        public override bool Equals(object solid)
        {
            var other = solid as Solid;
            if (other == null) return false;
            return Material == other.Material && WeightType == other.WeightType;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ (Material != null ? Material.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (WeightType.GetHashCode());
                return hashCode;
            }
        }
    }
}
