namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of FE joint types.
    /// </summary>
    public enum EFEJointType
    {
        /// <summary>Geometry face does not have any interface FE formulation assigned.</summary>
        NoInterface = -1,
        /// <summary>Solid-solid interface formulation without interface.</summary>
        SolidSolidNoInterface = 0,
        /// <summary>Solid-solid interface formulation with interface.</summary>
        SolidSolidInterface = 1,
        /// <summary>Solid-structure interface formulation without interface for non-linear materials.</summary>
        SolidStrucNoInterface = 2,
        /// <summary>Solid-structure interface formulation with interface for linear and non-linear materials.</summary>
        SolidStrucInterface = 3,
        /// <summary>
        /// FEJoint to Undefined take 4 to 7. Undefined is not the default: an unset field holds 0,
        /// SolidSolidNoInterface.
        /// </summary>
        FEJoint,
        ShearJoint,
        Strengthless,
        Undefined
    }
}
