namespace Synevan.Data
{
    using Synevan.Localize;

    /// <summary>
    /// Enumeration of used solver.
    /// </summary>
    public enum ESolver
    {
		/// <summary>Parallel Pardiso solver for the linear system of equations.</summary>
        [LocalizedDescription("Enm_SonicParallel")]
        Pardiso = 0,

		/// <summary>Serial synevan solver for the linear system of equations.</summary>
        [LocalizedDescription("Enm_SonicSerial")]
        SynevanSLE = 1,

		/// <summary>Parallel external MOSEK solver for the conic problem.</summary>
        [LocalizedDescription("Enm_Mosek")]
        Mosek = 2,
        /// <summary>
        /// Classic and Dense continue as 3 and 4 and, unlike the members above, carry no
        /// description.
        /// </summary>
        Classic,
        Dense
    }
}
