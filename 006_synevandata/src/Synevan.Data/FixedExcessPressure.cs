/*
 * Boundary condition on an edge that holds a single fixed excess pressure value, pe, starting at
 * 0. It compares and hashes by pe and clones without a shape. It writes pe as invariant-culture
 * text after whatever the base feature writes, and reads it back from the first comma-separated
 * field.
 */
using System;
using System.ComponentModel;
using System.Xml;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Parameters;
using Synevan.Shapes;

namespace Synevan.Data
{
    [AssociatedResType(EResType.None)]
    [AssociatedShape(typeof(Edge))]
    [AssociatedColor("FixedExcessPressure")]
    [LocalizedCategory("Cat_ConsolidationBC", ""), LocalizedDescription("Des_FixedExcessPressure", "75~")]
    public class FixedExcessPressure : SynevanFeature
    {
        [DefaultValue("0"), LocalizedCategory("Cat_ConsolidationBC", ""), LocalizedDisplayName("FixedExcessPressure_pe", "")]
        public double pe { get; set; }

        public FixedExcessPressure(SynevanShape relatedShape, SynevanFeature oldZEPressure = null)
        {
            RelatedShape = relatedShape;

            pe = 0.0;
        }

        /// <summary>
        /// Returns pe as a one-element array.
        /// </summary>
        public double[] GetValue()
        {
            return new[] { pe };
        }

        public override bool Equals(object epwpBC)
        {
            return epwpBC is FixedExcessPressure && pe == ((FixedExcessPressure)epwpBC).pe;
        }

        protected bool Equals(FixedExcessPressure other)
        {
            return other != null && pe == other.pe;
        }

        public override int GetHashCode()
        {
            // Multiplication binds before XOR, so the type hash times 397 is XORed with pe's hash.
            // Equal instances share a type and pe, so they hash alike.
            return typeof(FixedExcessPressure).GetHashCode() * 397 ^ pe.GetHashCode();
        }

        /// <summary>
        /// The copy has no related shape; only pe carries over.
        /// </summary>
        public override object Clone()
        {
            return new FixedExcessPressure(null)
            {
                pe = pe
            };
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", pe));
        }

        public override void ReadXml(XmlReader reader)
        {
            // Reads the first comma-separated field as an invariant-culture number, so "1.5" gives
            // pe 1.5 and "2.5,x" gives 2.5. Non-numeric text throws.
            string[] features = reader.Value.Split(',');
            pe = features != null && features.Length > 0 ? double.Parse(features[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) : 0.0;
        }
    }
}
