/*
 * Edge feature marking a results section, with a thickness mode and a maximum thickness. The grid
 * shows the thickness only when the mode is User. Instances compare and hash by both values and
 * clone without a shape. After the base feature's output they are written as
 * "Thickness,SetThickness" text and read back from it.
 */
using System;
using System.Xml;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Parameters;
using Synevan.Shapes;

namespace Synevan.Data
{
    [AssociatedResType(EResType.Sections)]
    [AssociatedShape(typeof(Edge))]
    [AssociatedColor("ResultSection")]
    [AssociatedTool("ResultSection")]
    [LocalizedDescription("Des_ResultSection", "86~")]
    public class ResultSection : SynevanFeature
    {
        [LocalizedCategory("Cat_ResultSection", ".."), LocalizedDisplayName("Nme_ThicknessOption", "1~")]
        public EAutoUser SetThickness { get; set; }

        [LocalizedCategory("Cat_ResultSection", ".."), LocalizedDisplayName("Nme_MaxThickness", "2~"), ShowWhen("SetThickness", "User")]
        public double Thickness { get; set; }

        public ResultSection(SynevanShape relatedShape, SynevanFeature oldResSection = null)
        {
            RelatedShape = relatedShape;

            SetThickness = EAutoUser.Auto;
            Thickness = 0.0;
        }

        public override bool Equals(object resultSection)
        {
            var other = resultSection as ResultSection;
            if (other == null)
                return false;

            // Equal only when both the mode and the thickness match.
            return SetThickness.Equals(other.SetThickness) ? Thickness.Equals(other.Thickness) : false;
        }

        public override int GetHashCode()
        {
            return SetThickness.GetHashCode() ^ Thickness.GetHashCode();
        }

        public override object Clone()
        {
            // The copy has no related shape.
            return new ResultSection(null)
            {
                SetThickness = this.SetThickness,
                Thickness = this.Thickness
            };
        }

        public override void ReadXml(XmlReader reader)
        {
            string[] features = reader.Value.Split(',');
            // "0.25,Auto" gives a thickness of 0.25 and mode Auto. A single field such as "0.25"
            // sets the mode to User, not to the constructor's Auto. The mode name must match the
            // enum name, including case.
            Thickness = double.Parse(features[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            SetThickness = features.Length > 1 ? (EAutoUser)Enum.Parse(typeof(EAutoUser), features[1]) : EAutoUser.User;
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            // Thickness uses the invariant culture and the mode its enum name, in the order
            // ReadXml expects.
            writer.WriteString(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", Thickness, SetThickness));
        }
    }
}
