namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of the kinds of analysis progress shown in the log dialog.
    /// </summary>
    public enum EProgressType
    {
        /// <summary>A single analysis run.</summary>
        Analysis,

        /// <summary>Analyses run by the batch scheduler.</summary>
        BatchMode
    }
}
