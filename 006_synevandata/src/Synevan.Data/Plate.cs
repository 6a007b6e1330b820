/*
 * Describes a plate on an edge, with a main material, an interface material and a strength
 * reduction factor for each side, hinge materials at both ends and a unit-weight load type.
 * Interface materials are only visible while the face on that side holds a Solid, and new plates
 * take them from the neighbouring solids unless those solids are rigid. All state is saved to XML
 * as an eight-field comma-separated string. Invert swaps the two interface materials.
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
    [AssociatedResType(EResType.Structs)]
    [AssociatedShape(typeof(Edge))]
    [AssociatedColor("Plate")]
    [AssociatedTool("Plate")]
    [LocalizedDescription("Des_Plate", "50~")]
    [LocalizedCategory("Cat_Structural", "")]
    public class Plate : Structural, IInvertEdgeFeature
    {
        /// <summary>
        /// These fields keep the stored interface materials whatever the current geometry; the
        /// properties hide them when no solid is next to the edge, while ContainsMaterial and Clone
        /// use them directly.
        /// </summary>
        private Material _InterfacePlus;
        private Material _InterfaceMinus;

        /// <summary>
        /// The constructor also sets Favourable, so new plates and strings without a weight field
        /// end up with the same value.
        /// </summary>
        [LocalizedCategory("Cat_General", "...")]
        [LocalizedDisplayName("Nme_UnitWeightType", "5~")]
        [DefaultValue("Favourable")]
        public EDALoadType WeightType { get; set; }

        [Reportable(false)]
        public override EMaterialCategory MaterialCategory => EMaterialCategory.Plates;

        [LocalizedCategory("Cat_InterfacePlus", "23~")]
        [LocalizedDisplayName("Nme_Material", "")]
        [Reportable(false)]
        public Material InterfacePlus
        {
            // Returns the stored plus-side material only when the edge's right face exists and
            // holds a Solid; otherwise it returns null.
            get
            {
                if (RelatedShape == null) return null;
                var faceRight = ((Edge)RelatedShape).GetRightFace();
                if (faceRight == null || !faceRight.ContainsFeature(typeof(Solid))) return null;
                return _InterfacePlus;
            }
            set { _InterfacePlus = value; }
        }

        [LocalizedCategory("Cat_InterfacePlus", "23~")]
        [LocalizedDisplayName("Nme_ReductionFactor", "")]
        [Reportable(false)]
        public double StrengthPlus { get; set; }

        [LocalizedCategory("Cat_InterfaceMinus", "24~")]
        [LocalizedDisplayName("Nme_Material", "")]
        [Reportable(false)]
        public Material InterfaceMinus
        {
            // This is the left-face counterpart of the plus-side getter and gives null unless a
            // solid lies to the left.
            get
            {
                if (RelatedShape == null) return null;
                var faceLeft = ((Edge)RelatedShape).GetLeftFace();
                if (faceLeft == null || !faceLeft.ContainsFeature(typeof(Solid))) return null;
                return _InterfaceMinus;
            }
            set { _InterfaceMinus = value; }
        }

        [LocalizedCategory("Cat_InterfaceMinus", "24~")]
        [LocalizedDisplayName("Nme_ReductionFactor", "")]
        [Reportable(false)]
        public double StrengthMinus { get; set; }

        [LocalizedCategory("Cat_Hinges", "25~")]
        [LocalizedDisplayName("Nme_HingeBegin", "")]
        [Reportable(false)]
        public Material HingeBegin { get; set; }

        [LocalizedCategory("Cat_Hinges", "25~")]
        [LocalizedDisplayName("Nme_HingeEnd", "")]
        [Reportable(false)]
        public Material HingeEnd { get; set; }

        /// <summary>
        /// Both reduction factors start at 1 and the weight type starts as Favourable. For each
        /// side with a solid, that solid's material is taken as the interface material unless its
        /// type name is "Rigid", in which case the interface is null.
        /// </summary>
        public Plate(SynevanShape relatedShape, SynevanFeature oldPlate = null)
        {
            RelatedShape = relatedShape;
            StrengthMinus = 1;
            StrengthPlus = 1;
            WeightType = EDALoadType.Favourable;
            if (relatedShape != null)
            {
                var edge = relatedShape as Edge;
                if (edge != null)
                {
                    var faceLeft = edge.GetLeftFace();
                    var faceRight = edge.GetRightFace();

                    if (faceLeft != null && faceLeft.ContainsFeature(typeof(Solid)))
                        InterfaceMinus = faceLeft.FeatureOfType<Solid>().Material.MaterialTypeName.Name != "Rigid" ? faceLeft.FeatureOfType<Solid>().Material : null;
                    if (faceRight != null && faceRight.ContainsFeature(typeof(Solid)))
                        InterfacePlus = faceRight.FeatureOfType<Solid>().Material.MaterialTypeName.Name != "Rigid" ? faceRight.FeatureOfType<Solid>().Material : null;
                }
            }
        }

        /// <summary>
        /// Interfaces are compared through their getters, and every material, including the hinges,
        /// is compared by reference.
        /// </summary>
        public override bool Equals(object plate)
        {
            var other = plate as Plate;
            if (other == null) return false;
            return MaterialCategory == other.MaterialCategory && (StrengthPlus.Equals(other.StrengthPlus)) && 
                 (StrengthMinus.Equals(other.StrengthMinus)) && InterfacePlus == other.InterfacePlus && 
                 InterfaceMinus == other.InterfaceMinus && HingeBegin == other.HingeBegin && HingeEnd == other.HingeEnd && WeightType == other.WeightType && Material == other.Material;
        }

        /// <summary>
        /// The strength factors, hinge hashes (0 for null) and weight type are folded into the base
        /// hash with unchecked 397 multiply-and-XOR steps.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ StrengthPlus.GetHashCode();
                hashCode = (hashCode * 397) ^ StrengthMinus.GetHashCode();
                hashCode = (hashCode * 397) ^ (HingeBegin != null ? HingeBegin.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (HingeEnd != null ? HingeEnd.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ WeightType.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Returns true if the material fills any of the five slots; the interface slots are
        /// checked through their backing fields, so hidden interfaces still count.
        /// </summary>
        public override bool ContainsMaterial(Material material)
        {
            return _InterfaceMinus == material || _InterfacePlus == material || Material == material || HingeBegin == material || HingeEnd == material;
        }

        /// <summary>
        /// The backing fields are copied because the detached clone has no shape for the getters to
        /// check.
        /// </summary>
        public override object Clone()
        {
            return new Plate(null)
            {
                Material = Material,
                InterfacePlus = _InterfacePlus,
                StrengthPlus = StrengthPlus,
                InterfaceMinus = _InterfaceMinus,
                StrengthMinus = StrengthMinus,
                HingeBegin = HingeBegin,
                HingeEnd = HingeEnd,
                WeightType = WeightType,
            };
        }

        /// <summary>
        /// The field order is material, minus ID, StrengthMinus, plus ID, StrengthPlus, hinge begin
        /// ID, hinge end ID, weight type; for example "9,4,0.7,4,0.7,0,0,Favourable" gives the same
        /// interface on both sides and no hinge IDs.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            string[] data = reader.Value.Split(',');
            int materialID = int.Parse(data[0]);
            int matMinusID = int.Parse(data[1]);
            StrengthMinus = double.Parse(data[2], NumberStyles.Float, CultureInfo.InvariantCulture);
            int matPlusID = int.Parse(data[3]);
            StrengthPlus = double.Parse(data[4], NumberStyles.Float, CultureInfo.InvariantCulture);

            Material = Material.GetDeserializedMaterial(materialID);
            InterfaceMinus = Material.GetDeserializedMaterial(matMinusID);
            InterfacePlus = Material.GetDeserializedMaterial(matPlusID);

            int hingeBeginID = int.Parse(data[5]);
            int hingeEndID = int.Parse(data[6]);

            HingeBegin = Material.GetDeserializedMaterial(hingeBeginID);
            HingeEnd = Material.GetDeserializedMaterial(hingeEndID);

            // A string with only the first seven fields gets Favourable; any eighth field must be
            // a valid EDALoadType name, or Enum.Parse throws.
            WeightType = data.Length <= 7 ? EDALoadType.Favourable : (EDALoadType)Enum.Parse(typeof(EDALoadType), data[7]);

        }

        /// <summary>
        /// The order must match ReadXml. Null materials, and interfaces hidden by a missing solid,
        /// are written as ID 0.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6},{7}", 
                Material == null ? 0 : Material.ID,
                InterfaceMinus == null ? 0 : InterfaceMinus.ID, StrengthMinus,
                InterfacePlus == null ? 0 : InterfacePlus.ID, StrengthPlus,
                HingeBegin == null ? 0 : HingeBegin.ID,
                HingeEnd == null ? 0 : HingeEnd.ID,
                WeightType
                ));
        }

        /// <summary>
        /// The swap goes through the getters, so a side with no solid at this moment passes null to
        /// the other side.
        /// </summary>
        public void Invert()
        {
            var p = InterfacePlus;
            InterfacePlus = InterfaceMinus;
            InterfaceMinus = p;
        }
    }
}
