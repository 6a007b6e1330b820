/*
 * Five attributes that each store a single enum or text value, so enum types, fields, properties
 * or classes can be mapped to related kinds, units and options. All of them allow repeated use on
 * one target, so a member can map to several values.
 */
using System;

namespace Synevan.Data
{
    /// <summary>
    /// The only one of the five that may be placed on properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class AssociatedFEType : Attribute
    {
        public EFEType FEType { get; set; }

        public AssociatedFEType(EFEType type)
        {
            FEType = type;
        }
    }

    /// <summary>
    /// Holds the same EResType kind as AssociatedResType, but cannot be placed on classes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field, AllowMultiple = true)]
    public class AssociatedMapType : Attribute
    {
        public EResType MapType { get; set; }

        public AssociatedMapType(EResType type)
        {
            MapType = type;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Field, AllowMultiple = true)]
    public class AssociatedResType : Attribute
    {
        public EResType ResType { get; set; }

        public AssociatedResType(EResType type)
        {
            ResType = type;
        }
    }

    /// <summary>
    /// Units are free text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field, AllowMultiple = true)]
    public class AssociatedUnits : Attribute
    {
        public string Units { get; set; }

        public AssociatedUnits(string units)
        {
            Units = units;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Field, AllowMultiple = true)]
    public class AssociatedSROption : Attribute
    {
        public ESROption SROption { get; set; }

        public AssociatedSROption(ESROption option)
        {
            SROption = option;
        }
    }
}
