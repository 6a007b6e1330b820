using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Synevan.Utils;
using System.Xml.Schema;
using System.Xml;
using System.Windows;
using System.ComponentModel;
using System.Reflection;
using System.Globalization;

namespace Synevan.Shapes
{
  /// <summary>
  /// Abstract class for defining features that can be applied to SynevanShape objects.
  /// These can agument the geometry behavior (ie. move neighbors on corner node move),
  /// or they can simple be additional information that follows the SynevanShape around (ie. Name)
  /// </summary>
  public abstract class SynevanFeature : ICloneable, IUndoRedo, IXmlSerializable
  {
    /// <summary>
    /// The related visuals the SynevanFeature may appear over the SynevanShape.
    /// </summary>
    [Browsable(false)]
    public Object[] RelatedVisuals;

    /// <summary>
    /// Gets or sets the SynevanShape to which the SynevanFeature pertains.
    /// </summary>
    [Browsable(false)]
    public SynevanShape RelatedShape { get; set; }
    
    /// <summary>
    /// Abstract call to cloning the SynevanFeature. 
    /// Each SynevanFeature subtype must implement its own deep copy.
    /// </summary>
    /// <returns>The cloned class object.</returns>
    public abstract Object Clone();

    /// <summary>
    /// Returns a boolean for whether the two SynevanFeatures are equal. If the objects are not of the same type then
    /// they are not equal. If both have a RelatedShape and these are different shapes, then they are not equal.
    /// </summary>
    /// <param name="obj">The SynevanFeature object.</param>
    /// <returns>Boolean of comparison.</returns>
    public override bool Equals(Object obj)
    {
      // A feature whose RelatedShape is null equals any feature of the same runtime type, because
      // the shape check applies only when both sides are bound. Subtype property values are not
      // compared here.
      SynevanFeature rhs = obj as SynevanFeature;
      if (rhs == null) return false;
      if (GetType() != rhs.GetType()) return false;
      if (RelatedShape != null && rhs.RelatedShape != null && !ReferenceEquals(RelatedShape, rhs.RelatedShape)) return false;
      return true;
    }

    /// <summary>
    /// HashCode is the GetType().GetHashCode(), combined with the hash code of the RelatedShape if there is one.
    /// </summary>
    /// <returns>The combined hash code.</returns>
    public override int GetHashCode()
    {
      // Hash is the runtime type's hash XOR the bound shape's hash. An unbound feature hashes on
      // its type alone.
      int a = GetType().GetHashCode();
      if (RelatedShape != null) a ^= RelatedShape.GetHashCode();
      return a;
    }

    /// <summary>
    /// Override of the WriteXml for IXmlSerializable to assign the ID of the SynevanShape related
    /// to this SynevanFeature, as well as the Type of this SynevanFeature.
    /// </summary>
    /// <param name="writer">XML Writer</param>
    public virtual void WriteXml(XmlWriter writer)
    {
      // RelatedShape must be set before writing. The ID is formatted with the invariant culture,
      // so the file reads back the same under any locale.
      writer.WriteAttributeString("ID", RelatedShape.ID.ToString(CultureInfo.InvariantCulture));
      // Only the short type name is written, not the namespace-qualified one, so readers must
      // resolve features by simple name.
      writer.WriteAttributeString("Type", GetType().Name);
    }

    /// <summary>
    ///  GetSchema is of no importance and will not be used.
    /// </summary>
    /// <returns>NULL</returns>
    public XmlSchema GetSchema() { return null; }

    /// <summary>
    /// Abstract call for reading the XML being parsed to assign itself to the SynevanShape. XML Reading becomes complicated
    /// because of the Dictionary usage on each SynevanShape. All SynevanFeatures should know what there level is in the heirarchy
    /// as well as who is above them in the Feature Heirarchy.
    /// </summary>
    /// <param name="reader">XML Reader that is parsing the .synevan or .part file.</param>
    public abstract void ReadXml(XmlReader reader);

    /// <summary>
    /// Generic function to return the SynevanFeature that is attached to an SynevanShape, AND is of the generic type
    /// being requested.
    /// </summary>
    /// <typeparam name="T">Feature Type being requested from the SynevanShape.</typeparam>
    /// <returns>The SynevanFeature that is attached to the SynevanShape, and is of the generic type requested.</returns>
    public T SiblingOfType<T>() where T : SynevanFeature
    {
      // RelatedShape must be non-null. A missing sibling yields null rather than the
      // KeyNotFoundException that FeatureOfType would raise.
      SynevanShape shape = RelatedShape;
      if (!shape.ContainsFeature(typeof(T))) return null;
      return shape.Features[typeof(T)] as T;
    }

    /// <summary>
    /// Creates an instance of an SynevanFeature on an SynevanShape, and does any deep copying required if called.
    /// </summary>
    /// <typeparam name="T">The type of SynevanFeature being created.</typeparam>
    /// <param name="type">The type of SynevanFeature being created.</param>
    /// <param name="relatedShape">The SynevanShape that the SynevanFeature is being attached to.</param>
    /// <param name="subType">The subtype of the SynevanFeature being created.</param>
    /// <param name="oldFeatures">Old features associated with the SynevanShape that might want to be cloned.</param>
    /// <returns>The newly created SynevanFeature</returns>
    public static T CreateFeature<T>(Type type, SynevanShape relatedShape, Object subType = null, IEnumerable<SynevanFeature> oldFeatures = null)
        where T : SynevanFeature
    {
      // Only the first old feature whose runtime type is exactly type is handed on; subclasses of
      // type do not match. It is null when there is none.
      SynevanFeature oldFeature = (oldFeatures != null) ? oldFeatures.FirstOrDefault(f => f.GetType() == type) : null;
      // type needs a public constructor taking (shape, old feature), or (subType, shape, old
      // feature) when subType is given. The result is null if the created object is not a T.
      return (subType == null ? Activator.CreateInstance(type, relatedShape, oldFeature) :
              Activator.CreateInstance(type, subType, relatedShape, oldFeature)) as T;
    }

    /// <summary>
    /// Undo function is used on an instantiation of a FeatureUpdate class object. This class is called from the 
    /// Undo/Redo service. Once successfully undone, the SynevanFeature will be in the state that it was prior to the 
    /// operation.
    /// </summary>
    /// <param name="obj">FeatureUpdate to Undo</param>
    public void Undo(Object obj)
    {
      if (obj is FeatureUpdate)
      {
        FeatureUpdate update = obj as FeatureUpdate;
        switch (update.Operation)
        {
          case FeatureUpdate.EOperation.Modify:
            // Update.Property must name a public settable property on this feature's runtime type.
            // Otherwise GetProperty returns null and SetValue throws.
            GetType().GetProperty(update.Property).SetValue(this, update.OldValue);
            break;
          case FeatureUpdate.EOperation.Add:
            // Add and Remove act on update.Feature's own shape, not on this instance. Features are
            // keyed by runtime type, so at most one of each type is held.
            update.Feature.RelatedShape.Features.Remove(update.Feature.GetType());
            break;
          case FeatureUpdate.EOperation.Remove:
            update.Feature.RelatedShape.Features[update.Feature.GetType()] = update.Feature;
            break;
          default:
            break;
        }
      }
    }

    /// <summary>
    /// Redo function is used on an instantiation of a FeatureUpdate class object. This class is called from the 
    /// Undo/Redo service. Once successfully redone, the SynevanFeature will be in the state that it was after to the 
    /// operation.
    /// </summary>
    /// <param name="obj">FeatureUpdate to Redo</param>
    public void Redo(Object obj)
    {
      if (obj is FeatureUpdate)
      {
        FeatureUpdate update = obj as FeatureUpdate;
        switch (update.Operation)
        {
          case FeatureUpdate.EOperation.Modify:
            // Mirrors Undo with NewValue and with the Add/Remove actions swapped.
            GetType().GetProperty(update.Property).SetValue(this, update.NewValue);
            break;
          case FeatureUpdate.EOperation.Remove:
            update.Feature.RelatedShape.Features.Remove(update.Feature.GetType());
            break;
          case FeatureUpdate.EOperation.Add:
            // The indexer is used instead of Add so that re-adding when the key already exists
            // overwrites instead of throwing.
            update.Feature.RelatedShape.Features[update.Feature.GetType()] = update.Feature;
            break;
          default:
            break;
        }
      }
    }
  }
}
