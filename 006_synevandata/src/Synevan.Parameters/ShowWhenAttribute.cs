using System;
using Synevan.Localize;

namespace Synevan.Parameters
{
    /// <summary>
    /// Provides a custom attribute for indicating when a field in an editor should be shown based on the value selected in another field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ShowWhenAttribute : ConditionalAttribute
    {
        #region constructors
        /// <summary>
        /// Creates an new instance of the <see cref="ShowWhenAttribute"/> type.
        /// </summary>
        /// <param name="name">The name of the property whose value is tested.</param>
        /// <param name="value">The value for which the attributed property is shown.</param>
        /// <param name="category">An optional localization key that can be applied to the shown property.</param>
        public ShowWhenAttribute(string name, string value, string category = null)
        {
            PropertyName = name;
            PropertyValue = value;
            // The category is localized at construction in the current UI culture. A key missing
            // from the resources yields null, so the property keeps no category of its own.
            Category = category != null ? Resources.Dat.ResourceManager.GetString(category) : category;
        }
        #endregion
    }
}
