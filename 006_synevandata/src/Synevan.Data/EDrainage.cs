namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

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
        /// <summary>
        /// Undrained and Z continue the count as 3 and 4.
        /// </summary>
        [Hidden] Undrained,
        [Hidden] Z,
        /// <summary>
        /// Drained, D and Free all equal AlwaysDrained (0), which is also the default value.
        /// </summary>
        [LocalizedDescription("Enm_AlwaysDrained")]
        [Hidden] Drained = AlwaysDrained,
        [LocalizedDescription("Enm_AlwaysDrained")]
        [Hidden] D = AlwaysDrained,
        [LocalizedDescription("Enm_AlwaysDrained")]
        [Hidden] Free = AlwaysDrained,
        /// <summary>
        /// U equals Undrained (3) and, like it, has no description.
        /// </summary>
        [Hidden] U = Undrained
    }
}
