namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration used to identify drainage conditions.
    /// </summary>
    public enum EDrainage
    {
        /// <summary>Always drained material behavior.</summary>
        [LocalizedDescription("Enm_AlwaysDrained")]
        AlwaysDrained = 0,
        /// <summary>Drained and undrained material behavior depending on if induced stress leads to secondary spring being active.</summary>
        [LocalizedDescription("Enm_DrainedUndrained")]
        DrainedUndrained = 1,
        /// <summary>Impermeable material behavior.</summary>
        [LocalizedDescription("Enm_Impermeable")]
        Impermeable = 2,
        Undrained,
        Z,
        [LocalizedDescription("Enm_AlwaysDrained")]
        Drained = AlwaysDrained,
        [LocalizedDescription("Enm_AlwaysDrained")]
        D = AlwaysDrained,
        [LocalizedDescription("Enm_AlwaysDrained")]
        Free = AlwaysDrained,
        U = Undrained
    }
}
