/*
 * Describes a geogrid on an edge, with a main material and, on each side of the edge, an interface
 * material and a strength reduction factor. An interface material is only reported while the face
 * on its side holds a Solid, so the visible values follow the geometry around the edge. New
 * geogrids take their interface materials from the neighbouring solids, and Invert swaps the two
 * sides. State is saved to XML as a five-field comma-separated string.
 */
using System;
using System.Globalization;
using System.Xml;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Shapes;

namespace Synevan.Data
{
    [AssociatedResType(EResType.Structs)]
    [AssociatedShape(typeof(Edge))]
    [AssociatedColor("GeoGrid")]
    [AssociatedTool("GeoGrid")]
    [LocalizedDescription("Des_Geogrid", "60~")]
    [LocalizedCategory("Cat_Structural", "")]
    public class GeoGrid : Structural, IInvertEdgeFeature
    {
        /// <summary>
        /// These fields keep the stored interface materials even when no solid lies on that side;
        /// the public properties filter them, while ContainsMaterial and Clone read them directly.
        /// </summary>
        private Material _InterfacePlus;
        private Material _InterfaceMinus;
        
        [Reportable(false)]
        public override EMaterialCategory MaterialCategory => EMaterialCategory.Geogrids;
        
        [LocalizedCategory("Cat_InterfacePlus", "26~")]
        [LocalizedDisplayName("Material", "")]
        [Reportable(false)]
        public Material InterfacePlus
        {
            // The stored plus-side material is returned only when the edge has a right face
            // holding a Solid; with no shape, no right face or no solid there, the result is null.
            get
            {
                if (RelatedShape == null) return null;
                var faceRight = ((Edge)RelatedShape).GetRightFace();
                if (faceRight == null || !faceRight.ContainsFeature(typeof(Solid))) return null;
                return _InterfacePlus;
            }
            set { _InterfacePlus = value; }
        }

        [LocalizedCategory("Cat_InterfacePlus", "26~")]
        [LocalizedDisplayName("Nme_StrengthReduction", "")]
        [Reportable(false)]
        public double StrengthPlus { get; set; }
        
        [LocalizedCategory("Cat_InterfaceMinus", "27~")]
        [LocalizedDisplayName("Material", "")]
        [Reportable(false)]
        public Material InterfaceMinus
        {
            // This mirrors the plus side but uses the left face, so the minus interface is visible
            // only while a solid lies to the left of the edge.
            get
            {
                if (RelatedShape == null) return null;
                var faceLeft = ((Edge)RelatedShape).GetLeftFace();
                if (faceLeft == null || !faceLeft.ContainsFeature(typeof(Solid))) return null;
                return _InterfaceMinus;
            }
            set { _InterfaceMinus = value; }
        }

        [LocalizedCategory("Cat_InterfaceMinus", "27~")]
        [LocalizedDisplayName("Nme_StrengthReduction", "")]
        [Reportable(false)]
        public double StrengthMinus { get; set; }

        /// <summary>
        /// Both reduction factors start at 1. For each side whose face holds a Solid, that solid's
        /// material becomes the interface material unless its type name is "Rigid", in which case
        /// the interface is set to null.
        /// </summary>
        public GeoGrid(SynevanShape relatedShape, SynevanFeature oldGeoGrid = null)
        {
            RelatedShape = relatedShape;
            StrengthMinus = 1;
            StrengthPlus = 1;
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
        /// The interface materials are compared through their getters, so values hidden by a
        /// missing solid count as null on both geogrids.
        /// </summary>
        public override bool Equals(object geogrid)
        {
            var other = geogrid as GeoGrid;
            if (other == null) return false;
            return (MaterialCategory == other.MaterialCategory) && Material == other.Material && StrengthPlus.Equals(other.StrengthPlus) && StrengthMinus.Equals(other.StrengthMinus) && 
                InterfacePlus == other.InterfacePlus && InterfaceMinus == other.InterfaceMinus;
        }

        /// <summary>
        /// Only the two strength factors are added to the base hash, using the unchecked 397
        /// multiply-and-XOR steps.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ StrengthPlus.GetHashCode();
                hashCode = (hashCode * 397) ^ StrengthMinus.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// The backing fields are checked here, so a material counts as used even while its side
        /// has no solid.
        /// </summary>
        public override bool ContainsMaterial(Material material)
        {
            return _InterfaceMinus == material || _InterfacePlus == material || Material == material;
        }

        /// <summary>
        /// The backing fields are copied because the clone has no shape, and its getters would
        /// return null until a shape is attached.
        /// </summary>
        public override object Clone()
        {
            return new GeoGrid(null)
            {
                Material = Material,
                InterfacePlus = _InterfacePlus,
                StrengthPlus = StrengthPlus,
                InterfaceMinus = _InterfaceMinus,
                StrengthMinus = StrengthMinus
            };
        }

        /// <summary>
        /// The field order is main material ID, minus ID, StrengthMinus, plus ID, StrengthPlus; for
        /// example "12,4,0.8,0,1" gives material 12, minus interface 4 at factor 0.8 and plus
        /// interface ID 0 at factor 1.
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
            
        }

        /// <summary>
        /// The interfaces are written through their getters, so a side whose face has no solid is
        /// saved as ID 0.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4}",
                Material == null ? 0 : Material.ID,
                InterfaceMinus == null ? 0 : InterfaceMinus.ID, StrengthMinus,
                InterfacePlus == null ? 0 : InterfacePlus.ID, StrengthPlus));
        }

        /// <summary>
        /// The swap uses the getter values, so a side that is hidden at this moment passes null to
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
