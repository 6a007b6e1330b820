using System;
using Synevan.Localize;

namespace Synevan.Parameters
{
    /// <summary>
    /// Provides a custom attribute for indicating when a field in an editor should be hidden based on the value selected in another field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class HideWhenAttribute : ConditionalAttribute
    {
        #region constructors
        /// <summary>
        /// Creates an new instance of the <see cref="HideWhenAttribute"/> type.
        /// </summary>
        /// <param name="name">The name of the property that will be hidden.</param>
        /// <param name="value">The value that to whether or not to hide the references property.</param>
        /// <param name="category">An optional localization key that can be applied to the hidden property.</param>
        public HideWhenAttribute(string name, string value, string category = null)
        {
            PropertyName = name;
            PropertyValue = value;
            // A non-null category is a localization key resolved once, when the attribute is
            // built. A key missing from the resources yields null.
            Category = category != null ? Resources.Dat.ResourceManager.GetString(category) : category;
        }
        #endregion
    }
}
