namespace Synevan.Data
{
    /// <summary>Enumeration used to identify relevant solver file format for external solvers.</summary>
    public enum EExport
    {
        /// <summary>No external solver file is exported. This option is not available for external solvers, but used to identify a nonvalid file format option.</summary>
        None = 0,
        /// <summary>SeDuMi solver file format.</summary>
        SeDuMi = 1,
        /// <summary>MOSEK solver file format.</summary>
        MOSEK = 2,
        /// <summary>SDPA solver file format.</summary>
        SDPA = 3
    }
}
