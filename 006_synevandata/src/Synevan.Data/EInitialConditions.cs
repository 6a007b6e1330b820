namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration used to identify initial settings on displacement can be free or fixed.
    /// </summary>
    public enum EInitialConditions
    {
		/// <summary>Settings is based on K0-procedure.</summary>
        [LocalizedDescription("Enm_K0Analysis")]
        K0 = 1,

		/// <summary>Settings is based on gravity loading.</summary>
        [LocalizedDescription("Enm_GravityLoading")]
        Elastic,
        /// <summary>
        /// COEFF equals K0 (1) and EINPUT equals Elastic (2); no member is 0, the default value.
        /// </summary>
        [Hidden] COEFF = K0,
        [Hidden] EINPUT = Elastic
    }
}
