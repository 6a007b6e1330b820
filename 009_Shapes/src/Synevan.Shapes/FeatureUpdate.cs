using System;

namespace Synevan.Shapes
{
  /// <summary>
  /// Class that contains all information about an SynevanFeature, and what change is being made to the Feature.
  /// This class's utility is used for the Undo/Redo service, in order to later apply the appropriate changes
  /// when Undo, or Redo, are called.
  /// </summary>
  public class FeatureUpdate
  {
    /// <summary>
    /// The enum that states what Operation is performed on an SynevanFeature.
    /// </summary>
    public enum EOperation
    {
      Modify,
      Add,
      Remove,
      // a load swapped for one of the other option is added (the old one's removal is recorded before it)
      LoadOption = Add,
      /// <summary>
      /// Change has the same value as Modify, and the two can be used interchangeably.
      /// </summary>
      Change = Modify,
      // the GUI's undo and redo name an update by what undoing it does: undoing an Add removes the feature
      FeatureAdd = Remove,
      FeatureRemove = Add
    }

    /// <summary>
    /// The SynevanFeature that is being modified.
    /// </summary>
    public SynevanFeature Feature { get; private set; }

    /// <summary>
    /// The operation EOperation performed on the Feature.
    /// </summary>
    public EOperation Operation { get; private set; }

    /// <summary>
    /// The string of the property on the SynevanFeature, that we are modifying.
    /// </summary>
    public string Property { get; private set; }

    /// <summary>
    /// The original object that was in the state of the Operation before the SynevanFeature's change.
    /// </summary>
    public Object OldValue { get; private set; }

    /// <summary>
    /// The object that is the new state of the SynevanFeature after the operation has performed on it.
    /// </summary>
    public Object NewValue { get; private set; }

    /// <summary>
    /// Property and both values default to null, so an update can carry just the feature and the
    /// operation.
    /// </summary>
    public FeatureUpdate(SynevanFeature feature, EOperation op, string property = null, Object oldValue = null, Object newValue = null)
    {
      this.Feature = feature;
      this.Operation = op;
      this.Property = property;
      this.OldValue = oldValue;
      this.NewValue = newValue;
    }

    public override string ToString()
    {
      // Feature must be non-null here. A null OldValue or NewValue prints as empty text.
      return String.Format("Feature={0}, Operation={1}, Property={2}, OldValue={3}, NewValue={4}", 
                           Feature.GetType().Name, Operation, Property, OldValue, NewValue);
    }
  }
}
