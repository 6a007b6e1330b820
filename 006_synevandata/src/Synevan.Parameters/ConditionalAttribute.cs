using System;

namespace Synevan.Parameters
{
    /// <summary>
    /// Base of the attributes that show or hide a field in an editor depending on the value selected in another field.
    /// </summary>
    public abstract class ConditionalAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the name of the property whose value is tested.
        /// </summary>
        public string PropertyName { get; protected set; }

        /// <summary>
        /// Gets or sets the value (as written in the descriptor) that the tested property is compared to.
        /// </summary>
        public string PropertyValue { get; protected set; }

        /// <summary>
        /// Gets or sets the localized category that the conditional property is placed in, or null.
        /// </summary>
        public string Category { get; protected set; }
    }
}
