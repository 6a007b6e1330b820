namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of the kinds of value typed in the cursor entry.
    /// </summary>
    public enum EInputType
    {
        /// <summary>Absolute position.</summary>
        Absolute,

        /// <summary>Position relative to the reference point.</summary>
        Relative,

        /// <summary>Distance (radius) from the reference point.</summary>
        Radius,

        /// <summary>Scale factor.</summary>
        Scale,

        /// <summary>Rotation angle.</summary>
        Rotation,

        /// <summary>
        /// Delta and ReferenceOffset equal Relative (1), Distance equals Radius (2) and Angle
        /// equals Rotation (4).
        /// </summary>
        Delta = Relative,
        ReferenceOffset = Relative,
        Distance = Radius,
        Angle = Rotation
    }
}
