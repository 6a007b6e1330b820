using System;

namespace Synevan.Data
{
    /// <summary>
    /// Refers to a feature type (and sub type) that a tool of the application applies to shapes.
    /// </summary>
    public class FeatureReference
    {
        /// <summary>Gets or sets the type of the feature.</summary>
        public Type TypeOfFeature { get; set; }

        /// <summary>Gets or sets the sub type (e.g. the support type) the feature is created with, or null.</summary>
        public object SubType { get; set; }

        /// <summary>Gets or sets the name shown for the feature.</summary>
        public string DisplayName { get; set; }

        /// <summary>Gets or sets the tool that applies the feature.</summary>
        public object AssociatedTool { get; set; }

        /// <summary>
        /// Controls that show an object through ToString, such as lists, display this name. It
        /// returns null while DisplayName is unset.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }
}
