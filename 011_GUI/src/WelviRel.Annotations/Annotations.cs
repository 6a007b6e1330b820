using System;

namespace WelviRel.Annotations
{
    #region Enums

    /// <summary>
    /// Assertion condition type
    /// </summary>
    public enum AssertionConditionType
    {
      /// <summary>
      /// Indicates that the marked parameter should be evaluated to true.
      /// </summary>
      IS_TRUE = 0,

      /// <summary>
      /// Indicates that the marked parameter should be evaluated to false.
      /// </summary>
      IS_FALSE = 1,

      /// <summary>
      /// Indicates that the marked parameter should be evaluated to null value.
      /// </summary>
      IS_NULL = 2,

      /// <summary>
      /// Indicates that the marked parameter should be evaluated to not null value.
      /// </summary>
      IS_NOT_NULL = 3,
    }

    /// <summary>
    /// Specifies types of a collection item modification.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
      /// <summary>
      /// Method does not use or modifies content of the collection.
      /// </summary>
      None = 0,

      /// <summary>
      /// Method only reads content of the collection but does not modify it.
      /// </summary>
      Read = 1,

      /// <summary>
      /// Method can change content of the collection but does not add new elements.
      /// </summary>
      ModifyExistingContent = 2,

      /// <summary>
      /// Method can add new elements to the collection.
      /// </summary>
      UpdatedContent = ModifyExistingContent | 4
    }

    /// <summary>
    /// Specifies the kind of implicit usage of a symbol.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
      /// <summary>
      /// Default is 1 | 2 | 4 = 7. It leaves out InstantiatedNoFixedConstructorSignature (8). An
      /// enum member may refer to members declared after it, so this line can come first.
      /// </summary>
      Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
      /// <summary>Only entity marked with attribute considered used</summary>
      Access = 1,
      /// <summary>Indicates implicit assignment to a member</summary>
      Assign = 2,
      /// <summary>
      /// Indicates implicit instantiation of a type with fixed constructor signature.
      /// That means any unused constructor parameters won't be reported as such.
      /// </summary>
      InstantiatedWithFixedConstructorSignature = 4,
      /// <summary>Indicates implicit instantiation of a type</summary>
      InstantiatedNoFixedConstructorSignature = 8
    }

    /// <summary>
    /// Same as <see cref="ImplicitUseKindFlags"/>, 
    /// but used to specify categories of elements affected by implicit use.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
      /// <summary>
      /// Default and Itself share the value 1. Which name Enum.ToString returns for 1 is not
      /// defined, so code should compare values, not names.
      /// </summary>
      Default= Itself,
      /// <summary>
      /// WithMembers below is Itself | Members = 1 | 2 = 3. Keep these as distinct bits so the
      /// combination stays meaningful.
      /// </summary>
      Itself=1,
      /// <summary>Members of entity marked with attribute are considered used (default)</summary>
      Members=2,
      /// <summary>Entity marked with attribute and all its members considered used</summary>
      WithMembers = Itself | Members
    }
    #endregion
}
