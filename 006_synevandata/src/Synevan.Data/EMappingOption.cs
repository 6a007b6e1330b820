namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of possibilities of mapping of object into none, adapted or based on other geometry.
    /// </summary>
    public enum EMappingOption
    {
        /// <summary> Objects are independent.</summary>
        None = 0,
        /// <summary> Object is based on an object on source geometry.</summary>
        From = 1,
        /// <summary> Object on user geometry is adapted by object on source geometry.</summary>
        Adapt = 2,
        /// <summary>
        /// DISPLACEMENT is 3, BANDWIDTH 4 and Remap 5.
        /// </summary>
        DISPLACEMENT,
        BANDWIDTH,
        Remap,
        /// <summary>
        /// NONE equals None (0) and Auto equals From (1).
        /// </summary>
        NONE = None,
        Auto = From
    }
}
