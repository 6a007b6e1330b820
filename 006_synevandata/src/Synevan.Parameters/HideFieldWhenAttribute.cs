using System;
using Synevan.Localize;

namespace Synevan.Parameters
{
    /// <summary>
    /// Provides a custom attribute for indicating when one field (sub-property) of a property should be hidden based on the value selected in another field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class HideFieldWhenAttribute : ConditionalAttribute
    {
        /// <summary>
        /// Gets the name of the field that is hidden.
        /// </summary>
        public string Field { get; private set; }

        /// <summary>
        /// Creates an new instance of the <see cref="HideFieldWhenAttribute"/> type.
        /// </summary>
        /// <param name="field">The name of the field that is hidden.</param>
        /// <param name="name">The name of the property whose value is tested.</param>
        /// <param name="value">The value for which the field is hidden.</param>
        /// <param name="category">An optional localization key that can be applied to the field.</param>
        public HideFieldWhenAttribute(string field, string name, string value, string category = null)
        {
            Field = field;
            PropertyName = name;
            PropertyValue = value;
            // The key is looked up once, when the attribute is built, so Category holds text in
            // the UI culture current at that time. A key with no resource gives null, the same as
            // passing no key.
            Category = category != null ? Resources.Dat.ResourceManager.GetString(category) : category;
        }
    }
}
