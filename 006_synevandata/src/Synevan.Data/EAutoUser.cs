namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration used to identify different modes.
    /// </summary>
    public enum EAutoUser
    {
		/// <summary>Automatically mode.</summary>
        [LocalizedDescription("Enm_Auto")]
        Auto = 1,

		/// <summary>User defined mode.</summary>
        [LocalizedDescription("Enm_UserDefined")]
        User = 2,
        [Hidden] Automatic = Auto,
        [Hidden] UserDefined = User,
        /// <summary>
        /// _default_ equals Auto (1), yet default(EAutoUser) is 0, which has no name here.
        /// </summary>
        [Hidden] _default_ = Auto
    }
}
