namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of the status of the results of a stage analysis.
    /// </summary>
    public enum EAnalysisStatus
    {
        /// <summary>The stage has not been analysed.</summary>
        None = 0,

        /// <summary>The analysis finished successfully; results are up to date.</summary>
        Succeeded = 1,

        /// <summary>The analysis failed.</summary>
        Failed = 2,

        /// <summary>The analysis was terminated before it finished.</summary>
        Terminated = 3,

        /// <summary>The stage changed after its analysis; results are out of date.</summary>
        Deprecated = 4,

        /// <summary>
        /// Aliases share their target's number, so ToString of 1 may give Success or UpToDate;
        /// compare by value, not by name.
        /// </summary>
        NoAnalysis = None,
        Success = Succeeded,
        UpToDate = Succeeded,
        Aborted = Terminated
    }
}
