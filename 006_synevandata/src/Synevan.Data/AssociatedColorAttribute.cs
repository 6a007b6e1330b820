/*
 * Links a class or field to a color by name plus an opacity. The one-argument constructor makes it
 * fully opaque with opacity 1.0.
 */
using System;

namespace Synevan.Data
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field, AllowMultiple = false)]
    public class AssociatedColorAttribute : Attribute
    {
        public string ColorName { get; set; }
        public double Opacity { get; set; }
        public AssociatedColorAttribute(string color)
        {
            ColorName = color;
            Opacity = 1.0;
        }

        public AssociatedColorAttribute(string color, double opacity)
        {
            ColorName = color;
            Opacity = opacity;
        }
    }
}
