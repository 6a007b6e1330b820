using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Synevan.Localize;
using Synevan.Parameters;
using Synevan.Shapes;
using Synevan.Shared.Extensions;

namespace Synevan.Data
{
    /// <summary>
    /// A material of the project: its type, category, colour and the values of the parameters of its type.
    /// </summary>
    public class Material : IXmlSerializable, ICloneable
    {
        #region Properties

        /// <summary>Gets or sets the ID by which features refer to the material in a project file.</summary>
        [Browsable(false)]
        public int ID { get; set; }

        /// <summary>Gets or sets the name of the material.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the category of the material.</summary>
        [Browsable(false)]
        public EMaterialCategory Category { get; set; }

        /// <summary>Gets or sets the material type (model) of the material; a change of type gives the material the category and the parameters (with their defaults) of the new type.</summary>
        [LocalizedDisplayName("Nme_MaterialType", ""), TypeConverter(typeof(MaterialTypeConverter))]
        public MaterialType MaterialTypeName
        {
            get { return materialType; }
            set
            {
                // Only a change from an existing type resets Category and Parameters to those of
                // the new type. The first assignment, as on a new material in Clone or ReadXml,
                // keeps the values already set.
                if (materialType != null && value != materialType)
                {
                    Category = value.Category;
                    Parameters.LoadParametersFromTypeDescriptor(value.Parameters, true);
                }
                materialType = value;
            }
        }
        private MaterialType materialType;

        /// <summary>Gets or sets the colour the material is drawn with.</summary>
        [LocalizedDisplayName("Nme_Color", ""), TypeConverter(typeof(ARGBConverter))]
        public ARGB MaterialColor { get; set; }

        /// <summary>Gets or sets the parameter values of the material.</summary>
        public SynevanParameters Parameters { get; set; }

        /// <summary>
        /// Gets whether water cannot flow through the material: its "Permeable" parameter is false,
        /// or it has none and is not a solid or fluid material.
        /// </summary>
        [Browsable(false)]
        public bool IsImpermeable
        {
            get
            {
                var permeable = Parameters != null ? Parameters.GetProperty("Permeable") : null;
                // A Permeable value that is not a bool counts as impermeable, as does false.
                if (permeable != null)
                    return !(permeable.GetValue(permeable) is bool) || !(bool)permeable.GetValue(permeable);
                // Without the parameter, solids and fluids count as permeable and every other
                // category as impermeable.
                return Category != EMaterialCategory.Solids && Category != EMaterialCategory.Fluids;
            }
        }

        #endregion

        public Material()
        {
            Name = string.Empty;
            Category = EMaterialCategory.Solids;
            MaterialColor = new ARGB(211, 211, 211);
            Parameters = new SynevanParameters();
        }

        /// <summary>
        /// Returns the material read from the current project file with the given ID, or null (ID 0 means no material).
        /// </summary>
        /// <param name="id">The ID written in the file.</param>
        public static Material GetDeserializedMaterial(int id)
        {
            // 0 is also what ReadXml gives a material whose ID attribute is missing.
            if (id == 0)
                return null;
            return SerializationContext.Get(typeof(Material), id) as Material;
        }

        /// <summary>
        /// Creates a copy of the material with its own parameter values; the copy has no ID.
        /// </summary>
        public object Clone()
        {
            // The new material has no type yet, so assigning MaterialTypeName here leaves the
            // copied Category and Parameters alone. The type object is shared, and the parameters
            // are cloned so that edits on the copy leave the original unchanged.
            return new Material
            {
                Name = Name,
                Category = Category,
                MaterialTypeName = MaterialTypeName,
                MaterialColor = MaterialColor,
                Parameters = Parameters != null ? (SynevanParameters)Parameters.Clone() : null
            };
        }

        public override string ToString()
        {
            return Name;
        }

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the material from its element; the reader is left on the end tag (or on the empty element).
        /// The parameter descriptors come from the registered material type.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            var rootName = reader.Name;
            // A missing ID becomes 0, which GetDeserializedMaterial treats as no material. A
            // non-numeric ID throws FormatException.
            ID = int.Parse(reader.GetAttribute("ID") ?? "0", CultureInfo.InvariantCulture);
            Name = reader.GetAttribute("Name") ?? string.Empty;
            var typeName = reader.GetAttribute("Type") ?? string.Empty;
            MaterialType type;
            // An unregistered or missing type name still loads, as a Solids type of that name with
            // no parameter descriptors. That type is not added to Registered.
            if (!MaterialType.Registered.TryGetValue(typeName, out type))
                type = new MaterialType(typeName, EMaterialCategory.Solids);
            MaterialTypeName = type;
            var category = reader.GetAttribute("Category");
            // A Category attribute overrides the type's category. Enum.Parse is case-sensitive
            // here and throws ArgumentException on an unknown name. WriteXml writes the enum name,
            // which this reads back.
            Category = category != null ? (EMaterialCategory)Enum.Parse(typeof(EMaterialCategory), category) : type.Category;
            MaterialColor = ARGB.Parse(reader.GetAttribute("Color"));
            // The parameters start as the type's defaults, and values found in a Parameters child
            // then replace them. A parameter absent from the file keeps its default.
            Parameters = new SynevanParameters();
            Parameters.LoadParametersFromTypeDescriptor(type.Parameters, true);

            // The material is registered before the empty-element return, so an empty element can
            // also be found by its ID.
            SerializationContext.Add(typeof(Material), ID, this);

            // An empty element has no end tag, so the reader stays on it.
            if (reader.IsEmptyElement)
                return;

            // Elements other than Parameters are passed over, and the loop stops on the end tag
            // named like the opening one.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Parameters")
                    Parameters.ReadXml(reader);
                else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == rootName)
                    break;
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("ID", ID.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Name", Name ?? string.Empty);
            writer.WriteAttributeString("Type", MaterialTypeName != null ? MaterialTypeName.Name : string.Empty);
            writer.WriteAttributeString("Category", Category.ToString());
            writer.WriteAttributeString("Color", MaterialColor.ToString());
            // With no parameters nothing is written, and reading the material back gives the
            // type's defaults.
            if (Parameters != null)
            {
                writer.WriteStartElement("Parameters");
                Parameters.WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        #endregion
    }

    /// <summary>
    /// A material type (model, e.g. Mohr-Coulomb): its name, category and the descriptors of its parameters.
    /// </summary>
    public class MaterialType
    {
        /// <summary>Material types known to the program, by name.</summary>
        public static readonly Dictionary<string, MaterialType> Registered = new Dictionary<string, MaterialType>();

        /// <summary>Gets the name of the type.</summary>
        public string Name { get; private set; }

        /// <summary>Gets the category of the materials of this type.</summary>
        public EMaterialCategory Category { get; private set; }

        /// <summary>Gets the parameter descriptors of the type.</summary>
        public SynevanParameters Parameters { get; private set; }

        public MaterialType(string name, EMaterialCategory category)
        {
            Name = name;
            Category = category;
            Parameters = new SynevanParameters();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Converts a material type from and to its name (a registered type), for the property grid.
    /// </summary>
    public class MaterialTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // A name not in Registered throws KeyNotFoundException. Converting back to text falls
            // to the base converter, which uses ToString, the name.
            return MaterialType.Registered[(string)value];
        }
    }

    /// <summary>
    /// Converts a colour from and to its text (#RRGGBB or #AARRGGBB), for the property grid.
    /// </summary>
    public class ARGBConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return ARGB.Parse((string)value);
        }
    }

    /// <summary>
    /// Describes a material parameter as it is offered for result plots.
    /// </summary>
    public class MaterialParameterInfo
    {
        /// <summary>Gets the name of the material type the parameter belongs to.</summary>
        public string MaterialType { get; private set; }

        /// <summary>Gets the (property) name of the parameter.</summary>
        public string Name { get; private set; }

        /// <summary>Gets the display name of the parameter.</summary>
        public string DisplayName { get; private set; }

        /// <summary>Gets the display name without formatting and without its unit postfix.</summary>
        public string FilteredDisplayName { get; private set; }

        /// <summary>Gets the category of the parameter.</summary>
        public string Category { get; private set; }

        public MaterialParameterInfo(string materialType, PropertyDescriptor property)
        {
            MaterialType = materialType;
            Name = property.Name;
            DisplayName = property.DisplayName;
            Category = property.Category;
            var filtered = (property.DisplayName ?? string.Empty).Trimmed();
            // Everything from the first '(' on is dropped, e.g. "Cohesion (kPa)" gives "Cohesion".
            if (filtered.Contains('('))
                filtered = filtered.Substring(0, filtered.IndexOf('(')).Trim();
            FilteredDisplayName = filtered;
        }

        /// <summary>
        /// Returns the parameters of the material that are shown for its current values:
        /// browsable, every <see cref="ShowWhenAttribute"/> condition met and no <see cref="HideWhenAttribute"/> condition met.
        /// </summary>
        public static IEnumerable<MaterialParameterInfo> GetVisibleParameters(Material material)
        {
            var infos = new List<MaterialParameterInfo>();
            // A null material or null parameters give an empty list, not null.
            if (material == null || material.Parameters == null)
                return infos;

            var typeName = material.MaterialTypeName != null ? material.MaterialTypeName.Name : string.Empty;
            foreach (PropertyDescriptor property in material.Parameters.Properties)
            {
                if (!property.IsBrowsable)
                    continue;
                var attributes = property.Attributes.OfType<ConditionalAttribute>().ToList();
                // Every ShowWhen condition must hold, and a single met HideWhen hides the
                // parameter. A parameter with neither is shown.
                if (attributes.OfType<ShowWhenAttribute>().Any(a => !IsMet(a, material.Parameters)))
                    continue;
                if (attributes.OfType<HideWhenAttribute>().Any(a => IsMet(a, material.Parameters)))
                    continue;
                infos.Add(new MaterialParameterInfo(typeName, property));
            }
            return infos;
        }

        // True when the tested parameter currently holds the value named by the condition.
        private static bool IsMet(ConditionalAttribute condition, SynevanParameters parameters)
        {
            var tested = parameters.GetProperty(condition.PropertyName);
            // A condition on a parameter that does not exist is never met, so a ShowWhen on it
            // hides the parameter and a HideWhen on it does not.
            if (tested == null)
                return false;
            var value = tested.GetValue(tested);
            // A null value meets only a condition whose value is null.
            if (value == null)
                return condition.PropertyValue == null;
            var type = value.GetType();
            // Enum values are compared by parsed name, case-sensitively. A name that does not
            // parse, or a null one, counts as not met instead of throwing.
            if (type.IsEnum)
            {
                try
                {
                    return value.Equals(Enum.Parse(type, condition.PropertyValue));
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
            // Other values compare as invariant text, ordinally. A bool must be written "True" or
            // "False", and a double as, e.g., "0.5".
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), condition.PropertyValue, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Extensions of <see cref="SynevanShape"/> for materials.
    /// </summary>
    public static class ShapeMaterialExtensions
    {
        /// <summary>
        /// Returns the material of a shape: that of its <see cref="Solid"/>, else that of its first structural feature, else null.
        /// </summary>
        public static Material GetMaterial(this SynevanShape shape)
        {
            if (shape == null)
                return null;
            // A Solid's material wins over that of any structural feature.
            if (shape.ContainsFeature(typeof(Solid)))
                return shape.FeatureOfType<Solid>().Material;
            var structural = shape.Features.Values.OfType<Structural>().FirstOrDefault();
            return structural != null ? structural.Material : null;
        }
    }
}
