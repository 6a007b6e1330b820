using System;

namespace Synevan.Data
{
    /// <summary>
    /// Attribute that associates the FeatureType with a ShapeType
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class AssociatedShapeAttribute : Attribute
    {
        /// <summary>
        /// AllowMultiple lets one target name several shape types, with one attribute for each.
        /// </summary>
        public Type ShapeType { get; set; }

        public AssociatedShapeAttribute(Type shapeType)
        {
            ShapeType = shapeType;
        }
    }
}
