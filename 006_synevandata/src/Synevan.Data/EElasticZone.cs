namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of possibilities of elastic zone to be used in limit analysis.
    /// </summary>
    public enum EElasticZone
    {
		/// <summary>Elastic zone by upper bound theorem conditions.</summary>
        [LocalizedDescription("Enm_Default")]
        Default = 1,

		/// <summary>User defined elastic zone.</summary>
        [LocalizedDescription("Enm_User")]
        User,

		/// <summary>Without elastic zone (model as Drucker-Prager).</summary>
        [LocalizedDescription("Enm_None")]
        None,
        /// <summary>
        /// LargePlasticZone and Stem take 4 and 5.
        /// </summary>
        [Hidden] LargePlasticZone,
        [Hidden] Stem,
        /// <summary>
        /// No and NoElasticZone equal None (3) and Radius equals User (2); no name is 0, since
        /// Default starts at 1.
        /// </summary>
        [LocalizedDescription("Enm_None")]
        [Hidden] No = None,
        [LocalizedDescription("Enm_None")]
        [Hidden] NoElasticZone = None,
        [LocalizedDescription("Enm_User")]
        [Hidden] Radius = User
    }
}
