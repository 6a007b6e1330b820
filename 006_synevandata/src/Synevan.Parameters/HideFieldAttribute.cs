using System;

namespace Synevan.Parameters
{
    /// <summary>
    /// Provides a custom attribute for hiding one field (sub-property) of a property in an editor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class HideFieldAttribute : Attribute
    {
        /// <summary>
        /// Gets the name of the hidden field.
        /// </summary>
        public string Field { get; private set; }

        /// <summary>
        /// Creates an new instance of the <see cref="HideFieldAttribute"/> type.
        /// </summary>
        /// <param name="field">The name of the hidden field.</param>
        public HideFieldAttribute(string field)
        {
            // A property can carry several of these attributes, one for each field name it hides.
            Field = field;
        }
    }
}
