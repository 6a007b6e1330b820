/*
 * Describes a water table marker that can be placed on an edge or a node and holds no settings of
 * its own. Every WaterTable equals every other WaterTable, its hash comes from the related shape,
 * and it saves an empty text value to XML.
 */
using Synevan.Data;
using Synevan.Localize;
using Synevan.Parameters;
using Synevan.Shapes;
using System.Xml;

namespace Synevan.Data
{
    [AssociatedResType(EResType.None)]
    [AssociatedShape(typeof(Edge))]
    [AssociatedShape(typeof(Node))]
    [AssociatedColor("WaterTable")]
    [AssociatedTool("WaterTable")]
    [LocalizedDescription("Des_WaterTable", "39~")]
    [LocalizedCategory("Cat_FlowBC", "")]
    public class WaterTable : SynevanFeature
    {
        public WaterTable(SynevanShape relatedShape, SynevanFeature oldWTable = null)
        {
            RelatedShape = relatedShape;
        }

        /// <summary>
        /// Without fields, only the type is compared, so any two water tables are equal regardless
        /// of their shapes.
        /// </summary>
        public override bool Equals(object table)
        {
            return table is WaterTable;
        }

        /// <summary>
        /// The hash is 0 when there is no related shape and is otherwise taken from the shape.
        /// </summary>
        public override int GetHashCode()
        {
            return RelatedShape == null ? 0 : RelatedShape.GetHashCode();
        }

        public override object Clone()
        {
            return new WaterTable(null);
        }

        /// <summary>
        /// There is nothing to restore, so the empty text written by WriteXml is left unread.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteString("");
        }
    }
}
