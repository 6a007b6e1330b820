/*
 * Describes one parameter whose type, display metadata, value and extra attributes come from XML
 * or code rather than from a compiled member, so property grids can show it. ReadPropertyFromXml
 * resolves the type name through a cached lookup and builds a template from child elements. Load
 * and Clone copy that template for a concrete owner and seed the value from the default string, a
 * type default or the existing value. Setting a value stores it on the descriptor and re-evaluates
 * the expressions of properties registered as affected, writing the results through the owner's
 * SynevanParameters. LoadUserTypes and RegisterAssembly must run before the types they supply are
 * first resolved, because lookups are cached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml;
using Synevan.Common.Extensions;
using Synevan.Data;
using Synevan.Localize.Resources;
using Synevan.Shapes;
using Synevan.Shared.Attributes;
using EExpression = Synevan.Parameters.ExpressionParser.Expression;
using Synevan.Shared;

namespace Synevan.Parameters
{
    public class SynevanProperty : PropertyDescriptor
    {
        /// <summary>
        /// Maps full name to type for public types outside the System and Microsoft namespaces,
        /// filled by LoadUserTypes. A later assembly overwrites an earlier one that has a type with
        /// the same full name.
        /// </summary>
        private static readonly Dictionary<string, Type> localTypes = new Dictionary<string, Type>();

        private readonly Type propertyType;

        private readonly object owner;

        /// <summary>
        /// Attributes added from XML or through AddAttribute. AttributeArray merges them with the
        /// base descriptor's attributes.
        /// </summary>
        private List<Attribute> customAttributes = new List<Attribute>();

        /// <summary>
        /// Properties whose Expression is evaluated again each time this property gets a value.
        /// </summary>
        private HashSet<SynevanProperty> affectedProperties;

        /// <summary>
        /// Current value held by the descriptor itself. While it is null, GetValue reads a
        /// same-named property from the component instead.
        /// </summary>
        public object value;

        /// <summary>
        /// Formula over other parameter names. It is evaluated when a property that lists this one
        /// as affected receives a new value.
        /// </summary>
        public EExpression Expression { get; private set; }

        public string setCategory;
        public string setDescription;
        public bool setIsBrowsable;
        public bool setIsReadOnly;
        public string setDefaultValue;
        public string setMinimumValue;
        public string setMaximumValue;
        public string setDisplayName;
        public TypeConverter setConverter;
        /// <summary>
        /// Assemblies that ResolveType searches last, in registration order.
        /// </summary>
        private static List<Assembly> _lookupAssemblies = new List<Assembly>();
        /// <summary>
        /// ResolveType results by name, including null for names that could not be resolved.
        /// </summary>
        private static readonly Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();
       

        public bool HasAffectedProperties { get { return affectedProperties.Count > 0; } }

        public HashSet<SynevanProperty> AffectedProperties { get { return affectedProperties; } }

        /// <summary>
        /// Starts browsable, writable and in the general category, with the name as display name,
        /// no converter and no base attributes.
        /// </summary>
        public SynevanProperty(string name, Type type, object ownerObj)
            : base(name, null)
        {
            owner = ownerObj;
            propertyType = type;
            setIsReadOnly = false;
            setDisplayName = name;
            setIsBrowsable = true;
            setCategory = Synevan.Localize.Resources.Dat.Cat_General;
            affectedProperties = new HashSet<SynevanProperty>();
            setConverter = null;
        }

        public static string FilterDisplayName(string displayName)
        {
            return Synevan.Shared.Extensions.PropertyExtensions.Trimmed(displayName);
        }

        public void AddAttribute(Attribute attr)
        {
            customAttributes.Add(attr);
        }

        public void RemoveAttributes<T>() where T : Attribute
        {
            customAttributes.RemoveAll(attr => attr is T);
        }

        /// <summary>
        /// An assembly whose GetTypes throws, for example because a dependency cannot load, adds
        /// nothing, and the loop moves on to the next assembly.
        /// </summary>
        public static void LoadUserTypes(IEnumerable<Assembly> allAssemblies)
        {
            foreach (var assembly in allAssemblies)
            {
                try
                {
                    foreach (var type in assembly.GetTypes())
                    {
                        if (type.IsPublic && !type.FullName.StartsWith("System.") && !type.FullName.StartsWith("Microsoft."))
                        {
                            localTypes[type.FullName] = type;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        public static void RegisterAssembly(Assembly assembly)
        {
            _lookupAssemblies.Add(assembly);
        }

        /// <summary>
        /// Looks up a name in this order: the cache, Type.GetType, the types from LoadUserTypes,
        /// then each registered assembly until one knows the name. The result is cached even when
        /// it is null, so a name looked up before its assembly was registered keeps resolving to
        /// null.
        /// </summary>
        private static Type ResolveType(string typeName)
        {
            if (_typeCache.ContainsKey(typeName)) return _typeCache[typeName];

            Type type = Type.GetType(typeName);
            if (type == null)
            {
                if (localTypes.ContainsKey(typeName)) type = localTypes[typeName];
            }
            if (type == null)
            {
                type = _lookupAssemblies.Select(a => new { a, t = a.GetType(typeName) }).Where(a => a.t != null).Select(a=>a.t).FirstOrDefault();
            }
            _typeCache[typeName] = type;
            return type;
        }

        /// <summary>
        /// Expects Name and Type attributes plus element children. A missing attribute, non-boolean
        /// flag text or any other exception makes the whole call return null, and so does a type
        /// name that ResolveType cannot resolve.
        /// </summary>
        public static SynevanProperty ReadPropertyFromXml(XmlElement node, object owner)
        {
            try
            {
                var name = node.Attributes["Name"].Value;
                var type = ResolveType(node.Attributes["Type"].Value);
                if (type == null) return null;

                var property = new SynevanProperty(name, type, owner);
                foreach (XmlNode propertyNode in node.ChildNodes)
                {
                    // Only element nodes have an attribute collection, so text and comment
                    // children are skipped. Element names not listed below fall through the switch
                    // unchanged.
                    if (propertyNode.Attributes == null) continue;
                    switch (propertyNode.Name)
                    {
                        case "DisplayName":
                            property.setDisplayName = propertyNode.InnerText;
                            break;
                        case "Category":
                            property.setCategory = propertyNode.InnerText;
                            break;
                        // The VariableName element fills the description shown in the grid.
                        case "VariableName":
                            property.setDescription = propertyNode.InnerText;
                            break;
                        case "IsBrowsable":
                            property.setIsBrowsable = bool.Parse(propertyNode.InnerText);
                            break;
                        case "IsReadOnly":
                            property.setIsReadOnly = bool.Parse(propertyNode.InnerText);
                            break;
                        case "DefaultValue":
                            property.setDefaultValue = propertyNode.InnerText;
                            break;
                        case "MinimumValue":
                            property.setMinimumValue = propertyNode.InnerText;
                            break;
                        case "MaximumValue":
                            property.setMaximumValue = propertyNode.InnerText;
                            break;
                        case "IsReportable":
                            property.customAttributes.Add(new ReportableAttribute(bool.Parse(propertyNode.InnerText)));
                            break;
                        case "Expression":
                            property.Expression = ExpressionParser.Parse(propertyNode.InnerText);
                            break;
                        // The Property and Value attributes are required. Category is optional and
                        // is passed as null when absent; the same holds for the other conditional
                        // elements below.
                        case "ShowWhen":
                            property.customAttributes.Add(new ShowWhenAttribute(
                                    propertyNode.Attributes["Property"].InnerText,
                                    propertyNode.Attributes["Value"].InnerText,
                                    propertyNode.Attributes["Category"] == null ? null : propertyNode.Attributes["Category"].InnerText
                                )
                            );
                            break;
                        case "HideWhen":
                            property.customAttributes.Add(new HideWhenAttribute(
                                    propertyNode.Attributes["Property"].InnerText,
                                    propertyNode.Attributes["Value"].InnerText,
                                    propertyNode.Attributes["Category"] == null ? null : propertyNode.Attributes["Category"].InnerText
                                )
                            );
                            break;
                        case "HideField":
                            property.customAttributes.Add(new HideFieldAttribute(propertyNode.Attributes["Field"].InnerText));
                            break;
                        case "ShowFieldWhen":
                            property.customAttributes.Add(
                                new ShowFieldWhenAttribute(
                                    propertyNode.Attributes["Field"].InnerText,
                                    propertyNode.Attributes["Property"].InnerText,
                                    propertyNode.Attributes["Value"].InnerText,
                                    propertyNode.Attributes["Category"] == null ? null : propertyNode.Attributes["Category"].InnerText
                                ));
                            break;
                        case "Hidden":
                            property.customAttributes.Add(new HiddenAttribute(null));
                            break;
                        case "HideFieldWhen":
                            property.customAttributes.Add(
                                new HideFieldWhenAttribute(
                                    propertyNode.Attributes["Field"].InnerText,
                                    propertyNode.Attributes["Property"].InnerText,
                                    propertyNode.Attributes["Value"].InnerText,
                                    propertyNode.Attributes["Category"] == null ? null : propertyNode.Attributes["Category"].InnerText
                                ));
                            break;
                    }
                }
                return property;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a fresh instance of this template for a new owner. Metadata and the attribute
        /// list are copied into new collections, while the affected set still holds the same
        /// SynevanProperty objects. The value is not copied: it comes from the default string, else
        /// an empty string for string properties, else a default-constructed instance.
        /// </summary>
        public SynevanProperty Load(object ownerObj)
        {
            var cloned = new SynevanProperty(Name, propertyType, ownerObj)
            {
                setCategory = this.setCategory,
                setDescription = this.setDescription,
                setDisplayName = this.setDisplayName,
                setIsBrowsable = this.setIsBrowsable,
                setIsReadOnly = this.setIsReadOnly,
                setDefaultValue = this.setDefaultValue,
                setMinimumValue = this.setMinimumValue,
                setMaximumValue = this.setMaximumValue,
                setConverter = this.setConverter,
                customAttributes = new List<Attribute>(customAttributes),
                affectedProperties = new HashSet<SynevanProperty>(affectedProperties)
            };

            if (Expression != null)
            {
                // Each copy gets its own expression object instead of sharing the template's.
                cloned.Expression = Expression.Clone() as EExpression;
            }
            if (!string.IsNullOrEmpty(setDefaultValue))
            {
                // Because cloned is passed as the component, this also re-evaluates affected
                // expressions against the new owner's parameters.
                cloned.SetValueFromString(setDefaultValue);
            }
            else if (PropertyType == typeof(string))
            {
                cloned.SetValue(cloned, "");
            }
            else
            {
                // Types without a public parameterless constructor throw here. The exception is
                // swallowed and the value stays null.
                try
                {
                    cloned.SetValue(cloned, Activator.CreateInstance(PropertyType));
                }
                catch (Exception e)
                {

                }
            }

            return cloned;
        }

        /// <summary>
        /// Works like Load but keeps the current value when there is one. With neither a value nor
        /// a default string, a non-string property is left null instead of being
        /// default-constructed.
        /// </summary>
        public SynevanProperty Clone(object ownerObj)
        {
            var cloned = new SynevanProperty(Name, propertyType, ownerObj)
            {
                setCategory = this.setCategory,
                setDescription = this.setDescription,
                setDisplayName = this.setDisplayName,
                setIsBrowsable = this.setIsBrowsable,
                setIsReadOnly = this.setIsReadOnly,
                setDefaultValue = this.setDefaultValue,
                setMinimumValue = this.setMinimumValue,
                setMaximumValue = this.setMaximumValue,
                setConverter = setConverter,
                customAttributes = new List<Attribute>(customAttributes),
                affectedProperties = new HashSet<SynevanProperty>(affectedProperties)
            };

            if (Expression != null)
            {
                cloned.Expression = Expression.Clone() as EExpression;
            }
            if (value != null)
            {
                // SetValue stores the value before running affected expressions, so the copy keeps
                // the value even if an expression fails and the exception is swallowed.
                try
                {
                    cloned.SetValue(cloned, value);
                }
                catch (Exception e) { }
            }
            else if (!string.IsNullOrEmpty(setDefaultValue))
            {
                cloned.SetValueFromString(setDefaultValue);
            }
            else if (PropertyType == typeof(string))
            {
                cloned.SetValue(cloned, "");
            }
            return cloned;
        }

        /// <summary>
        /// Converts text to the property type: strings as they are, enums by name, primitives with
        /// the invariant culture, and other types through their TypeConverter. For example, "2.5"
        /// gives 2.5 for a double whatever the current culture. Any failure outside the enum branch
        /// leaves the value unchanged.
        /// </summary>
        public void SetValueFromString(string valueStr)
        {
            try
            {
                if (PropertyType == typeof(String))
                {
                    SetValue(this, valueStr);
                }
                else if (PropertyType.IsEnum)
                {
                    try
                    {
                        SetValue(this, Enum.Parse(PropertyType, valueStr));
                    }
                    catch (Exception e)
                    {
                        // Text that is not a valid name or number for the enum falls back to the
                        // first value GetEnumValues returns.
                        SetValue(this, propertyType.GetEnumValues().GetValue(0));
                    }
                }
                else if (PropertyType.IsPrimitive)
                {
                    SetValue(this, Convert.ChangeType(valueStr, PropertyType, System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    var converter = TypeDescriptor.GetConverter(PropertyType);
                    // Types whose converter cannot read strings keep their current value.
                    if (converter.CanConvertFrom(typeof(string)))
                    {
                        // A converter result of null is stored as an empty string.
                        SetValue(this, converter.ConvertFrom(valueStr) ?? string.Empty);
                    }
                }
            }
            catch
            {
            }
        }

        public override string ToString()
        {
            // Gives just the name, or the name and value such as "Width: 3".
            return Name + ((value == null) ? "" : ": " + value.ToString());
        }

        public void AddAffectedProperty(SynevanProperty property)
        {
            affectedProperties.Add(property);
        }

        public void ChangeDisplayName(string displayName)
        {
            setDisplayName = displayName;
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        /// <summary>
        /// While value is null, the component must have a public property named Name. GetProperty
        /// returns null otherwise and the read throws.
        /// </summary>
        public override object GetValue(object component)
        {
            if (value == null)
            {
                var properties = component.GetType();
                var property = properties.GetProperty(Name);
                var pv = property.GetValue(component, null);
                return pv;
            }

            return value;
        }

        /// <summary>
        /// Enums go to the first value of Enum.GetValues and other value types to their default.
        /// Reference types keep their value. CanResetValue still reports false.
        /// </summary>
        public override void ResetValue(object component)
        {
            if (propertyType.IsEnum)
            {
                SetValue(component, Enum.GetValues(propertyType).GetValue(0));
            }
            else if (propertyType.IsValueType)
            {
                SetValue(component, Activator.CreateInstance(propertyType));
            }
        }

        /// <summary>
        /// Stores the value on this descriptor, using component only to find parameters. Then, for
        /// each affected property that has an expression, it fills a variable table and writes the
        /// evaluated result back under that property's name. HashSet iteration order is not
        /// defined, so affected properties are updated in no guaranteed order.
        /// </summary>
        public override void SetValue(object component, object newValue)
        {
            value = newValue;

            foreach(var relatedProperty in affectedProperties)
            {
                if(relatedProperty.Expression != null)
                {
                    var var = relatedProperty.Expression.GetVariablesNames();

                    Dictionary<string, double> dict_var = new Dictionary<string, double>();
                    dict_var.Add("PI", Math.PI);
                    SynevanParameters owner_params;
                    // Parameters come from the owner of a SynevanProperty component (as in Load
                    // and Clone), from a SynevanParameters component itself, or else from the
                    // component's public Parameters property.
                    if (component is SynevanProperty) owner_params = (component as SynevanProperty).owner as SynevanParameters;
                    else if (component is SynevanParameters) owner_params = component as SynevanParameters;
                    else owner_params = component.GetType().GetProperty("Parameters").GetValue(component, null) as SynevanParameters;

                    // Without a parameters object the expression is not evaluated.
                    if(owner_params != null)
                    {
                        foreach(var v in var)
                        {
                            // PI is preset to Math.PI, so a parameter named PI is never read.
                            // Every other variable is fetched from the parameters and cast to
                            // double.
                            if (!dict_var.ContainsKey(v)) dict_var[v] = (double)owner_params.GetValue(v);
                        }
                        owner_params.SetValue(relatedProperty.Name, relatedProperty.Expression.Evaluate(dict_var));
                    }
                }
            }
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }

        public override Type ComponentType
        {
            // Reports the owner's runtime type, so owner must be non-null when this is read.
            get { return owner.GetType(); }
        }

        public override bool IsReadOnly
        {
            get { return setIsReadOnly; }
        }

        public override Type PropertyType
        {
            get { return propertyType; }
        }

        public override string DisplayName
        {
            get { return setDisplayName; }
        }

        public override string Category
        {
            get
            {
                return setCategory;
            }
        }

        public override string Description
        {
            get { return setDescription; }
        }

        public override bool IsBrowsable
        {
            get { return setIsBrowsable; }
        }

        /// <summary>
        /// Returns setConverter as it is, which is null unless assigned, instead of the default
        /// converter lookup for the property type.
        /// </summary>
        public override TypeConverter Converter
        {
            get
            {
                return setConverter;
            }
        }

        /// <summary>
        /// When the base array is empty, returns the custom list, or the empty base array if both
        /// are empty. Otherwise returns a Union of both with duplicates removed.
        /// </summary>
        protected override Attribute[] AttributeArray
        {
            get
            {
                if (base.AttributeArray.Length == 0)
                {
                    if(customAttributes.Count == 0)
                    {
                        return base.AttributeArray;
                    }
                    return customAttributes.ToArray();
                }
                return base.AttributeArray.Union(customAttributes).ToArray();
            }
            set
            {
                base.AttributeArray = value;
            }
        }

        /// <summary>
        /// Builds a new collection on each read, so later AddAttribute and RemoveAttributes calls
        /// show up.
        /// </summary>
        public override AttributeCollection Attributes
        {
            get
            {
                return new AttributeCollection(AttributeArray);
            }
        }
    }
}
