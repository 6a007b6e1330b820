/*
 * Holds a set of SynevanProperty descriptors built at run time and presents them as the object's
 * own properties through ICustomTypeDescriptor, so TypeDescriptor-based tools see the collection
 * rather than the class members. Descriptors come from XML, from another type descriptor, or from
 * merging or cloning another instance. Values are written and read as one XML element per
 * property. Clone, MergeFrom and the loading and reading methods finish with ScanDependencies,
 * which links each property that has an Expression to the properties named in it; AddProperty and
 * CopyParametersFrom do not.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Synevan.Shared.Extensions;

namespace Synevan.Parameters
{
    public class SynevanParameters : ICustomTypeDescriptor, IXmlSerializable, ICloneable
    {
        #region private fields

        /// <summary>
        /// Created with null, which gives an empty collection that can be added to; it is the one
        /// store of descriptors, returned by Properties and by both GetProperties overloads.
        /// </summary>
        private readonly PropertyDescriptorCollection _properties = new PropertyDescriptorCollection(null);

        private readonly AttributeCollection Attributes = new AttributeCollection();

        private readonly EventDescriptorCollection EventDescriptors = new EventDescriptorCollection(null);
        #endregion

        #region public properties

        public PropertyDescriptorCollection Properties => _properties;

        #endregion

        #region ICloneable Members

        /// <summary>
        /// Activator.CreateInstance needs a public parameterless constructor on the runtime type,
        /// so a derived class without one makes Clone throw. Each property is cloned with the new
        /// owner passed in.
        /// </summary>
        public object Clone()
        {
            var res = (SynevanParameters) Activator.CreateInstance(GetType());
            foreach (SynevanProperty property in Properties)
            {
                var clone = property.Clone(res);
                res.AddProperty(clone);
            }
            res.ScanDependencies();
            return res;
        }

        #endregion

        #region public methods

        /// <summary>
        /// GetElementsByTagName searches the whole subtree, so nested Property elements are read
        /// too. Null results are skipped, and descriptors are added without AddProperty's duplicate
        /// check.
        /// </summary>
        public void ReadPropertyDescriptorsFromXml(XmlElement node)
        {
            var propertyNodes = node.GetElementsByTagName("Property");
            for (var i = 0; i < propertyNodes.Count; i++)
            {
                var property = SynevanProperty.ReadPropertyFromXml((XmlElement) propertyNodes[i], this);
                if (property != null)
                    Properties.Add(property);
            }
            ScanDependencies();
        }

        /// <summary>
        /// The first Read moves the reader onto node itself, so ReadXml sees the start element and
        /// records its name.
        /// </summary>
        public void ReadPropertyValuesFromXml(XmlElement node)
        {
            using (var xmlReader = new XmlNodeReader(node))
            {
                xmlReader.Read();
                ReadXml(xmlReader);
            }
        }

        public void AddProperty(SynevanProperty property)
        {
            if (!Properties.Contains(property))
                Properties.Add(property);
        }

        /// <summary>
        /// The name indexer returns null for an unknown name, so setting a missing property does
        /// nothing.
        /// </summary>
        public void SetValue(string name, object value)
        {
            var property = Properties[name];
            property?.SetValue(this, value);
        }

        public object GetValue(string name)
        {
            var property = Properties[name];
            return property?.GetValue(property);
        }

        /// <summary>
        /// Returns value when no property has that name. Otherwise the result is cast straight to
        /// T, so a boxed int read as long throws InvalidCastException.
        /// </summary>
        public T GetValue<T>(string name, T value = default(T))
        {
            var property = Properties[name];
            return property != null ? (T) property.GetValue(property) : value;
        }

        public SynevanProperty GetProperty(string name)
        {
            return Properties[name] as SynevanProperty;
        }

        public bool HasProperty(string name)
        {
            return GetProperty(name) != null;
        }

        /// <summary>
        /// Returns the first exact match or null. With filtered set, everything from the first
        /// opening parenthesis on is cut off, so a display name of Length (mm) matches Length.
        /// </summary>
        public SynevanProperty GetPropertyByDisplayName(string name, bool filtered = false)
        {
            foreach (SynevanProperty p in Properties)
            {
                var pName = p.DisplayName;

                if (filtered)
                {
                    pName = pName.Trimmed();
                    // countermeasure for unit postfixes if available...
                    if (pName.Contains('('))
                        pName = pName.Substring(0, pName.IndexOf('(')).Trim();
                }

                if (pName == name)
                    return p;
            }

            return null;
        }

        /// <summary>
        /// Existing properties are cleared first, so a null descriptor leaves the set empty. Each
        /// descriptor must be a SynevanProperty or the cast throws; with useDefaults false each
        /// property is reset after it is added.
        /// </summary>
        public void LoadParametersFromTypeDescriptor(ICustomTypeDescriptor typeDescriptor, bool useDefaults = true)
        {
            Properties.Clear();

            if (typeDescriptor != null)
            {
                foreach (var d in typeDescriptor.GetProperties())
                {
                    var property = ((SynevanProperty) d).Load(this);
                    AddProperty(property);
                    if (!useDefaults)
                        property.ResetValue(this);
                }
            }

            ScanDependencies();
        }

        /// <summary>
        /// Adds the other set's descriptor objects themselves, without AddProperty's duplicate
        /// check.
        /// </summary>
        public void MergeFrom(SynevanParameters synevanParameters)
        {
            foreach (PropertyDescriptor p in synevanParameters.Properties)
                Properties.Add(p);

            ScanDependencies();
        }

        /// <summary>
        /// Only names this set already has are copied. Values implementing ICloneable go through
        /// their Clone method before being set.
        /// </summary>
        public void CopyParametersFrom(SynevanParameters other)
        {
            foreach (var value in GetProperties())
            {
                var pd = (PropertyDescriptor)value;
                if (other.GetProperty(pd.Name) != null)
                {
                    var otherValue = other.Properties[pd.Name].GetValue(other);
                    if (otherValue is ICloneable)
                        otherValue = (otherValue as ICloneable).Clone();

                    SetValue(pd.Name, otherValue);
                }
            }
        }

        public override string ToString()
        {
            return $"({Properties.Count} parameters)";
        }

        #endregion

        #region ICustomTypeDescriptor Members

        public AttributeCollection GetAttributes()
        {
            return Attributes;
        }

        public string GetClassName()
        {
            return GetType().Name;
        }

        public string GetComponentName()
        {
            return null;
        }

        public TypeConverter GetConverter()
        {
            return null;
        }

        public EventDescriptor GetDefaultEvent()
        {
            return null;
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return null;
        }

        public object GetEditor(Type editorBaseType)
        {
            return null;
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return EventDescriptors;
        }

        public EventDescriptorCollection GetEvents()
        {
            return EventDescriptors;
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return Properties;
        }

        public PropertyDescriptorCollection GetProperties()
        {
            return GetProperties(null);
        }

        public object GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        #endregion

        #region XmlSerialization

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads child elements up to the end tag that matches the start element's name, giving
        /// each child's text to the property of the same name; unknown names are skipped. An empty
        /// start element returns without rescanning dependencies.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            var name = reader.Name;
            if (reader.IsEmptyElement)
                return;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    var fieldName = reader.Name;
                    var fieldValue = reader.ReadString();

                    var property = Properties[fieldName] as SynevanProperty;
                    property?.SetValueFromString(fieldValue);
                }
                else if (reader.NodeType == XmlNodeType.EndElement &&
                         reader.Name == name)
                    break;
            }
            ScanDependencies();
        }

        /// <summary>
        /// The invariant culture keeps numbers readable by ReadXml on any locale; a null value is
        /// written as an empty string.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            foreach (PropertyDescriptor property in Properties)
                writer.WriteElementString(
                    property.Name,
                    Convert.ToString(property.GetValue(property), CultureInfo.InvariantCulture));
        }
        #endregion

        #region object Members

        /// <summary>
        /// Equal means the same property count, and for every name here the other set holds a value
        /// that object.Equals accepts; order does not matter.
        /// </summary>
        public override bool Equals(object other)
        {
            if (!(other is SynevanParameters))
                return false;
            if (Properties.Count != (other as SynevanParameters).Properties.Count)
                return false;

            var thisPro = new Dictionary<string, object>();
            var otherPro = new Dictionary<string, object>();

            foreach (SynevanProperty pro in Properties)
                thisPro[pro.Name] = pro.value;

            foreach (SynevanProperty pro in (other as SynevanParameters).Properties)
                otherPro[pro.Name] = pro.value;

            return thisPro.Keys.All(key => otherPro.ContainsKey(key) && Equals(otherPro[key], thisPro[key]));
        }

        public override int GetHashCode()
        {
            return Properties?.GetHashCode() ?? 0;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Variable names are matched to properties ignoring case, so an expression {width}*2
        /// registers its property on Width; variables naming no property are ignored.
        /// </summary>
        private void ScanDependencies()
        {
            foreach (SynevanProperty property in Properties)
            {
                if (property.Expression == null)
                    continue;
                foreach (var variableName in property.Expression.GetVariablesNames())
                {
                    var p = Properties.Find(variableName, true) as SynevanProperty;
                    p?.AddAffectedProperty(property);
                }
            }
        } 
        #endregion
    }
}
