namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of system of equation types.
    /// </summary>
    public enum ESystemToSolve
    {
        /// <summary>Full system.</summary>
        Full = 0,

        /// <summary>Normalized system.</summary>
        Normalized = 1
    }
}
