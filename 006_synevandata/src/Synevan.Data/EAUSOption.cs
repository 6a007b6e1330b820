namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of the tension options of the AUS material model.
    /// </summary>
    public enum EAUSOption
    {
        /// <summary>No tension limit.</summary>
        None = 0,

        /// <summary>Tension cut-off.</summary>
        TensionCutOff = 1
    }
}
