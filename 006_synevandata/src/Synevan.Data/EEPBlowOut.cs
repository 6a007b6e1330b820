namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration for blow-out elements in elasto-plastic analysis.
    /// </summary>
    public enum EEPBlowOut
    {
		/// <summary>Not blow-out elements.</summary>
        [LocalizedDescription("Enm_None")]
        None = 1,

		/// <summary>Blow-out elements with triangular flow rule.</summary>
        [LocalizedDescription("Enm_Linear")]
        Linear,

		/// <summary>Blow-out elements with parabolic/hyperbolic flow rule.</summary>
        [LocalizedDescription("Enm_Cone")]
        Cone,
        /// <summary>
        /// Borrow and Unbounded take 4 and 5. Elastic equals None (1); the value 0 has no name.
        /// </summary>
        [Hidden] Borrow,
        [Hidden] Unbounded,
        [Hidden] Elastic = None
    }
}
