using System;
using System.Windows;

namespace Synevan.Shapes
{
  /// <summary>
  /// Attribute that should be place above an enum property wishing to contain the type of Feature to be added to
  /// an SynevanShape. If adding a new Feature, such that it should exist in the dropdown combobox that appears in the
  /// PropertyGrid for the feature property, you should use this attribute to label the Feature property.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
  public class FeatureTypeEnumAttribute : Attribute
  {

  }
}
