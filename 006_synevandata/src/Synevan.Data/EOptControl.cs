namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of choices in option settings for process control of the optimization solver.
    /// </summary>
    public enum EOptControl
    {
        /// <summary>Lagrange: Lmin.</summary>
        Lmin = 1,

        /// <summary>Lagrange: Lmax.</summary>
        Lmax = 2,

        /// <summary>Lagrange: Lfct.</summary>
        Lfct = 3,

        /// <summary>Weights: Wfct.</summary>
        Wfct = 4,

        /// <summary>Weights: Cfct.</summary>
        Cfct = 5,

        /// <summary>Multipliers: Mmin.</summary>
        Mmin = 6,

        /// <summary>Multipliers: Mmax.</summary>
        Mmax = 7,

        /// <summary>Monitor.</summary>
        Umax = 8,

        /// <summary>Monitor: Mstar.</summary>
        Mstar = 9,

        /// <summary>Monitor: Ustar.</summary>
        Ustar = 10,

        /// <summary>Monitor: Wstar.</summary>
        Wstar = 11,

        /// <summary>Scaling: Pscl.</summary>
        Pscl = 12,

        /// <summary>Scaling: Wscl.</summary>
        Wscl = 13,

        /// <summary>Scaling: Mscl.</summary>
        Mscl = 14,

        /// <summary>Scaling: cscl.</summary>
        cscl = 15,

        /// <summary>Scaling: Cscl.</summary>
        Cscl = 16,

        /// <summary>Scaling: Rscl.</summary>
        Rscl = 17,

        /// <summary>Starting: ParA.</summary>
        ParA = 18,

        /// <summary>Starting: Wini.</summary>
        Wini = 19,
        /// <summary>
        /// From here the values run on from Wini (19): ConeScale is 20, up to totalEtasInv at 36.
        /// None is set explicitly, so inserting one renumbers all that follow. No member is 0.
        /// </summary>
        ConeScale,
        OptMinimize,
        StepLength,
        AccelMax_AccAll,
        ArcLength,
        Hardening,
        LoadIncrement,
        MultiplierMin,
        OptCeiling,
        Parameter0,
        Parameter1,
        WorkDone,
        /// <summary>
        /// lLm is 32 and lUm is 33; these are separate values, not aliases.
        /// </summary>
        lLm,
        lUm,
        maxeta,
        totalEtas,
        totalEtasInv
    }
}
