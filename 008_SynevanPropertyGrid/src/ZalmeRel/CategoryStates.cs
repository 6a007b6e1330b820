using System.Collections.Generic;
using System.Xml;

namespace ZalmeRel
{
	/// <summary>
	/// The expanded or collapsed state of the categories of a property grid, by category (display) name.
	/// Categories that are not listed are expanded.
	/// </summary>
	public class CategoryStates
	{
		private readonly Dictionary<string, bool> states = new Dictionary<string, bool>();

		/// <summary>Returns whether the category is expanded.</summary>
		public bool IsExpanded( string category )
		{
			bool expanded;
			// A category that was never recorded counts as expanded. A null category is keyed as
			// an empty string in both IsExpanded and SetExpanded.
			return !states.TryGetValue( category ?? string.Empty, out expanded ) || expanded;
		}

		/// <summary>Records whether the category is expanded.</summary>
		public void SetExpanded( string category, bool expanded )
		{
			states[ category ?? string.Empty ] = expanded;
		}

		/// <summary>
		/// Reads the states from the children (&lt;Category Name="..." Expanded="false" /&gt;) of the element the
		/// reader is on; leaves the reader on the end tag of that element, or on the element itself if it is empty.
		/// </summary>
		public void ReadXml( XmlReader reader )
		{
			if( reader.NodeType != XmlNodeType.Element || reader.IsEmptyElement )
				return;

			int depth = reader.Depth;
			// The depth check ends the loop only at the end tag of the starting element, so end
			// tags of nested elements do not stop it early.
			while( reader.Read() && !( reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth ) )
			{
				// Only direct Category children are read; deeper elements are passed over.
				if( reader.NodeType != XmlNodeType.Element || reader.Depth != depth + 1 || reader.Name != "Category" )
					continue;
				string name = reader.GetAttribute( "Name" );
				// A missing Expanded attribute means expanded. Text that bool.TryParse rejects
				// counts as expanded unless it is "0", e.g. "1" gives true and "0" gives false.
				string text = ( reader.GetAttribute( "Expanded" ) ?? "true" ).Trim();
				bool expanded;
				// Entries without a Name are skipped.
				if( name != null )
					states[ name ] = bool.TryParse( text, out expanded ) ? expanded : text != "0";
			}
		}

		/// <summary>
		/// Writes the states as &lt;Category Name="..." Expanded="true|false" /&gt; elements; the caller writes the enclosing element.
		/// </summary>
		public void WriteXml( XmlWriter writer )
		{
			foreach( var state in states )
			{
				writer.WriteStartElement( "Category" );
				writer.WriteAttributeString( "Name", state.Key );
				// XmlConvert writes "true" or "false", which bool.TryParse accepts when reading
				// back.
				writer.WriteAttributeString( "Expanded", XmlConvert.ToString( state.Value ) );
				writer.WriteEndElement();
			}
		}
	}
}
