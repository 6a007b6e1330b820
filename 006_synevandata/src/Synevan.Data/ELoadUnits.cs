namespace Synevan.Data
{
    using Synevan.Localize;
    using Synevan.Shared.Attributes;

    /// <summary>
    /// Enumeration of type of unit systems supported in input assistance tool.
    /// </summary>
    public enum ELoadUnits
    {
        /// <summary>Force.</summary>
        [LocalizedDescription("Enm_Force")]
        Force = 0,

        /// <summary>Acceleration.</summary>
        [LocalizedDescription("Enm_Acceleration")]
        Acceleration = 1,
        /// <summary>
        /// KiloNewton, Nominal and SI all equal Force (0); none of them is Acceleration.
        /// </summary>
        [Hidden] KiloNewton = Force,
        [Hidden] Nominal = Force,
        [Hidden] SI = Force
    }
}
