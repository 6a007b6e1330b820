namespace Synevan.Data
{
    /// <summary>Enumeration describing activation status of analysis.</summary>
    public enum ERunFlag
    {
        /// <summary>Analysis has not been started.</summary>
        Blank = 0,
        /// <summary>Analysis is currently running.</summary>
        Arrow = 1,
        /// <summary>Analysis has finished with no errors or warnings.</summary>
        Green = 2,
        /// <summary>Analysis has finished with one or more warnings.</summary>
        Yellow = 3,
        /// <summary>Analysis has finished with one or more errors.</summary>
        Red = 4,
        /// <summary>
        /// ReRun is 5, Ignore 6, ForceAbort 7 and ForceDeprecate 8.
        /// </summary>
        ReRun,
        Ignore,
        ForceAbort,
        ForceDeprecate,
        ToRun = Arrow,
        Run = Arrow,
        None = Blank,
        /// <summary>
        /// FailedToRun and FAILURE equal Red (4); STOPCRITERIA equals Yellow (3), the warnings
        /// state.
        /// </summary>
        FailedToRun = Red,
        FAILURE = Red,
        STOPCRITERIA = Yellow,
        Hold = Ignore
    }
}
