/*
 * Adds XElement helpers that create and append a child in one call, and read or write attributes
 * by name.
 */
namespace Synevan.Common.Extensions {
using System.Xml.Linq;
  public static class XElementExtensions{
    public static XElement AddElement(this XElement me,string name){
      var e = new XElement(name);
      me.Add(e);
      return e;
    }
    public static XElement AddElement(this XElement me,string name,object content){
      var e = new XElement(name,content);
      me.Add(e);
      return e;
    }
    public static string Attr(this XElement me,string name){
      // Yields null, not an exception, when the attribute is missing.
      return me.Attribute(name)?.Value;
    }
    public static void Attr(this XElement me,string name,object value){
      // A null value removes the attribute.
      me.SetAttributeValue(name,value);
    }
  }
}
