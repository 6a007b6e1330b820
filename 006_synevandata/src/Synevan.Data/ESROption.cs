namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enmuration of possible strength reduction options.
    /// </summary>
    public enum ESROption
    {
		/// <summary>Nothing to be reduced.</summary>
        [LocalizedDescription("Enm_None")]
        None = 0,

		/// <summary>Solid elements to be reduced.</summary>    
        [LocalizedDescription("Enm_Solids")]
        Solids,

		/// <summary>Structural elements to be reduced.</summary>
        [LocalizedDescription("Enm_Structs")]
        Structs
    }
}
