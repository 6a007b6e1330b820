namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Lists the Unfavourable and Favourable options for the load factors set in the design approach.
    /// </summary>
    public enum EDALoadType
    {
		/// <summary>Unfavourable type.</summary>
        [LocalizedDescription("Enm_Unfavourable")]
        Unfavourable = 0,
        
		/// <summary>Favourable type.</summary>
        [LocalizedDescription("Enm_Favourable")]
        Favourable = 1,
        /// <summary>
        /// Cohesion, Friction, Load and Stress take 2 to 5; only 0 and 1 carry a description.
        /// </summary>
        [Hidden] Cohesion,
        [Hidden] Friction,
        [Hidden] Load,
        [Hidden] Stress
    }
}
