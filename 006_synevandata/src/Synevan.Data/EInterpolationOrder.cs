namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of interpolation orders to be used in finite elements.
    /// </summary>
    public enum EInterpolationOrder
    {
        /// <summary>Linear interpolation order using 3-node element formulation.</summary>
        [LocalizedDescription("Enm_3node")]
        Linear = 1,

        /// <summary>Quadratic interpolation order using 6-node element formulation.</summary>
        [LocalizedDescription("Enm_6node")]
        Quadratic,

        /// <summary>Cubic interpolation order using 10-node element formulation.</summary>
        [LocalizedDescription("Enm_10node")]
        Cubic,

        /// <summary>Quartic interpolation order using 15-node element formulation</summary>
        [LocalizedDescription("Enm_15node")]
        Quartic
    }
}
