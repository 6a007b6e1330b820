namespace Synevan.Data
{
    /// <summary> Enumeration used for tab index identification of combined tab items in solver form </summary>
    [System.CLSCompliant(true)]
    public enum EProgressPage
    {
        /// <summary> Index of progress log tab.</summary>
        Log = 0,
        /// <summary> Index of message tab.</summary>
        Messages = 1,
        /// <summary> Index of progress solver tab.</summary>
        Solver = 2,
        /// <summary>
        /// Log2 is 2, the Solver tab, and Solve is 1, the Messages tab. Analyze and Plot are both
        /// 2.
        /// </summary>
        Log1 = Log,
        Log2 = Solver,
        Analysis = Log,
        Progress = Log,
        AnalysisInfo = Log,
        Problems = Messages,
        Solve = Messages,
        Analyze = Solver,
        Plot = Solver
    }
}
