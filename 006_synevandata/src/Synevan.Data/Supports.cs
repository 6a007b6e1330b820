/*
 * Describes a support condition on an edge, made of a support type and an optional relaxation
 * factor. It gives the local coordinate matrix at a point and a vector of values per component
 * that depends on which directions the type fixes. The type and relaxation settings are saved to
 * XML as three comma-separated fields.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Xml;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Parameters;
using Synevan.Shapes;

namespace Synevan.Data
{
    [AssociatedResType(EResType.None)]
    [AssociatedShape(typeof(Edge))]
    [AssociatedColor("Support")]
    [LocalizedDescription("Des_Support", "70~")]
    [LocalizedCategory("Cat_Support", "")]
    public class Support : SynevanFeature
    {
        [LocalizedCategory("Cat_Support", "71~")]
        [LocalizedDisplayName("Nme_Support", "1~")]
        [FeatureTypeEnum]
        public ESupportType Type { get; set; }

        [LocalizedCategory("Cat_Support", "71~")]
        [LocalizedDisplayName("Nme_Relaxation", "2~")]
        public EYesNo UseRelaxation { get; set; }

        [LocalizedCategory("Cat_Support", "71~")]
        [LocalizedDisplayName("Nme_RelaxationFactor", "3~")]
        [ShowWhen("UseRelaxation", "Yes")]
        public double RelaxationFactor { get; set; }

        /// <summary>
        /// Relaxation starts off, with a factor of 0.5 ready for when it is turned on.
        /// </summary>
        public Support(SynevanShape relatedShape, SynevanFeature oldSupport = null)
        {
            UseRelaxation = EYesNo.No;
            RelaxationFactor = 0.5;
            RelatedShape = relatedShape;
        }

        public Support(ESupportType type, SynevanShape relatedShape, SynevanFeature oldSupport = null)
        {
            Type = type;
            UseRelaxation = EYesNo.No;
            RelaxationFactor = 0.5;
            RelatedShape = relatedShape;
        }

        /// <summary>
        /// A support on an Edge passes the work to the edge, with true as the third argument.
        /// Otherwise it builds a dim-by-dim matrix and fills the top-left 2x2 block with
        /// [[0,1],[-1,0]].
        /// </summary>
        public double[][] FormLCS(int dim, Point pnt, bool chkSde = false)
        {
            if (RelatedShape is Edge) return ((Edge)RelatedShape).FormLCS(dim, pnt, true, chkSde);
            
            double[][] LCSMatrix = Jag.NewDoubleJagged(dim, dim);

            LCSMatrix[0][0] = 0;
            LCSMatrix[0][1] = 1;
            LCSMatrix[1][0] = -1;
            LCSMatrix[1][1] = 0;

            return LCSMatrix;
        }

        /// <summary>
        /// Vec.Init sets every entry to double.MaxValue first, and the switch then sets the fixed
        /// direction to 0. With two components, NormalFixed gives [0, MaxValue] and TangentialFixed
        /// gives [MaxValue, 0]; types not listed keep every entry at MaxValue.
        /// </summary>
        public double[] GetValue(double[] point)
        {
            var strength = Vec.Init(new double[point.Length], double.MaxValue);

            switch (Type)
            {
                case ESupportType.NormalFixed:
                    strength[0] = 0;
                    break;
                    

                case ESupportType.TangentialFixed:
                    strength[1] = 0;
                    break;

                // NoneFixed sets every entry to 0 in place.
                case ESupportType.NoneFixed:
                    Vec.Init(strength, 0);
                    break;
            }

            return strength;
        }

        public override bool Equals(object support)
        {
            var other = support as Support;
            if (other == null) return false;
            return (Type == other.Type) && (UseRelaxation == other.UseRelaxation) && RelaxationFactor.Equals(other.RelaxationFactor);
        }

        /// <summary>
        /// Only the type is multiplied by 397; the relaxation flag and the factor scaled by 1000
        /// and cut to an int are then XOR-ed in.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ (int)Type;
                hashCode = hashCode ^ (int)UseRelaxation;
                hashCode = hashCode ^ ((int)(RelaxationFactor * 1000));
                return hashCode;
            }
        }

        public override object Clone()
        {
            return new Support((SynevanShape)null)
            {
                Type = Type,
                UseRelaxation = UseRelaxation,
                RelaxationFactor = RelaxationFactor,
            };
        }

        /// <summary>
        /// The relaxation fields are read only when there are exactly three fields; otherwise they
        /// keep their current values, which for a new instance are No and 0.5.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            var data = reader.Value.Split(',');
            
            Type = (ESupportType)Enum.Parse(typeof(ESupportType), data[0]);

            if (data.Length == 3)
            {
                UseRelaxation = (EYesNo)Enum.Parse(typeof(EYesNo), data[1]);
                RelaxationFactor = double.Parse(data[2], NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Enums are written by name and the factor in invariant culture, for example
        /// "NormalFixed,No,0.5".
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", Type, UseRelaxation, RelaxationFactor));
        }
    }
}
