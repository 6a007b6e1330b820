namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration used to identify load and deformation control in strength reduction analysis.
    /// </summary>
    public enum ELoadControl
    {
        /// <summary>Force control.</summary>
        [LocalizedDescription("Enm_Load")]
        Load = 0,
        /// <summary>Displacement control.</summary>
        [LocalizedDescription("Enm_Displacement")]
        Displacement = 1,
        /// <summary>
        /// Parameterized is 2. DISPLACEMENT and LOAD differ only by case from Displacement and Load
        /// and share their values, 1 and 0.
        /// </summary>
        Parameterized,
        DISPLACEMENT = Displacement,
        LOAD = Load
    }
}
