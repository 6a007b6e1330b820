namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of random field representations.
    /// </summary>
    public enum ERandomField
    {
		/// <summary>Using KL expansion with eigenvalues to represent random field.</summary>
        [LocalizedDescription("Enm_KarhunenLoeve")]
        KarhunenLoeve = 1,
        /// <summary>
        /// This is 2. No member is 0, so default(ERandomField) names no representation.
        /// </summary>
        [Hidden] NemethPowerSpectrum
    }
}
