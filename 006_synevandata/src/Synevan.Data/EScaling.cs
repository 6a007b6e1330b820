namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of possibilities of scaling approaches.
    /// </summary>
    public enum EScaling
    {
		/// <summary>No scaling.</summary>
        [LocalizedDescription("Enm_None")]
        Unit = 0,

		/// <summary>Scheme 1 scaling approach.</summary>
        [LocalizedDescription("Enm_Scheme1")]
        Scheme1 = 1,

		/// <summary>Scheme 2 scaling approach.</summary>
        [LocalizedDescription("Enm_Scheme2")]
        Scheme2 = 2,

		/// <summary>Automatic detemining of appropriate scaling approach.</summary>
        [LocalizedDescription("Enm_Auto")]
        Auto = 3,
        /// <summary>
        /// ToMeters and ToMillimetres continue after Auto as 4 and 5.
        /// </summary>
        [Hidden] ToMeters,
        [Hidden] ToMillimetres,
        /// <summary>
        /// Each alias repeats the description of the member whose value it shares (Auto 3, Unit 0).
        /// Turning such a value into text may give either name.
        /// </summary>
        [LocalizedDescription("Enm_Auto")]
        [Hidden] AutomaticOptimal = Auto,
        [LocalizedDescription("Enm_None")]
        [Hidden] LeaveUntouched = Unit
    }
}
