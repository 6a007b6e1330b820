/*
 * Fluent helpers over LINQ to XML: each Add method creates an element, attaches it to its parent
 * and returns the new child, so a tree can be built one call per node.
 */
using System.Xml.Linq;

namespace Synevan.Common.Extensions
{
  public static class XElementExtensions
  {
    public static XElement CreateRoot(this XDocument doc, string name, object content = null)
    {
      var e = new XElement(name, content);
      doc.Add(e);
      return e;
    }

    public static XElement AddElement(this XElement me, string name)
    {
      var e = new XElement(name);
      me.Add(e);
      return e;
    }

    public static XElement AddElement(this XElement me, string name, object content)
    {
      var e = new XElement(name, content);
      me.Add(e);
      return e;
    }

    public static string Attr(this XElement me, string name)
    {
      // Returns null when the attribute is absent rather than throwing.
      return me.Attribute(name)?.Value;
    }

    public static void Attr(this XElement me, string name, object value)
    {
      // Passing a null value removes the attribute.
      me.SetAttributeValue(name, value);
    }

    /// <summary>
    /// Does the same as the Attr setter but returns the element, so several attributes can be
    /// chained.
    /// </summary>
    public static XElement SetAttr(this XElement me, string name, object value)
    {
      me.SetAttributeValue(name, value);
      return me;
    }
  }
}
