namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of interpolation method for material model parameters.
    /// </summary>
    public enum EMaterialParameterType
    {
        /// <summary>Constant parameter over evaluated point.</summary>
        [LocalizedDescription("Enm_Constant")]
        Constant = 0,

        /// <summary>Linear (gradient) interpolation of parameters over evaluated point.</summary>
        [LocalizedDescription("Enm_Gradient")]
        Gradient = 1,

        /// <summary>Profile interpolation of parameters over evaluated point.</summary>
        [LocalizedDescription("Enm_Profile")]
        Profile = 2,

        /// <summary>Exact mapping of parameter from parent object.</summary>
        [LocalizedDescription("Enm_Map")]
        Map = 3,

        /// <summary>Normal distribution (N(mean, stdev)) of random parameter.</summary>
        [LocalizedDescription("Enm_Normal")]
        Normal = 4,

        /// <summary>Log-normal distribution (LN(mean, stdev)) of random parameter.</summary>
        [LocalizedDescription("Enm_LogNormal")]
        LogNormal = 5,
        /// <summary>
        /// Const and Value equal Constant (0) and repeat its description.
        /// </summary>
        [LocalizedDescription("Enm_Constant")]
        Const = Constant,
        [LocalizedDescription("Enm_Constant")]
        Value = Constant,
        /// <summary>
        /// Permeability is 3, the same as Map, so it selects exact mapping from the parent object.
        /// </summary>
        [LocalizedDescription("Enm_Map")]
        Permeability = Map,
        /// <summary>
        /// Statistical equals Normal (4) and Distribution equals LogNormal (5); the two are
        /// different values.
        /// </summary>
        [LocalizedDescription("Enm_Normal")]
        Statistical = Normal,
        [LocalizedDescription("Enm_LogNormal")]
        Distribution = LogNormal
    }
}
