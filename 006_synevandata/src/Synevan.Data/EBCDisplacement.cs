namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;
    /// <summary>
    /// Enumeration used to identify prescribed displacement as Fixed or Free.
    /// </summary>	
    public enum EBCDisplacement
    {
        /// <summary>Constrained Boundary.</summary>
        [LocalizedDescription("Enm_Fixed")] //Fixed
        Fixed,
        /// <summary>Free Boundary.</summary>
        [LocalizedDescription("Enm_Free")] //Free
        Free,
        /// <summary>
        /// Fixed is 0 and Free is 1, so Disabled and Enabled map to those same numbers.
        /// </summary>
        [Hidden] Disabled = Fixed,
        [Hidden] Enabled = Free
    }
}
