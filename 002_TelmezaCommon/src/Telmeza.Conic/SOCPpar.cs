namespace Telmeza.Conic
{
    /// <summary>
    /// Holds solver settings only, with no defaults or range checks. Unset numbers read as zero and
    /// Scale as false, so each iteration limit and tolerance must be set explicitly before use.
    /// </summary>
    public class SOCPpar
    {
        /// <summary>
        /// Max number of iterations of main algorithm
        /// </summary>
        public int MaxItr { get; set; }

        /// <summary>
        /// Max number of iterations of pre-conditioned conjugent gradient
        /// </summary>
        public int MaxIdl { get; set; }

        /// <summary>
        /// Width of orthogonal space with inverse pre-conditioner not preserved
        /// </summary>
        public int FigTol { get; set; }

        /// <summary>
        /// Code to report what decides if the algorithm terminated
        /// </summary>
        public int ErrKod { get; set; }

        /// <summary>
        /// Tolerance for residual in rho = (b + h - As)
        /// </summary>
        public double EpsP { get; set; }

        /// <summary>
        /// Tolerance for residual in rho = As - c
        /// </summary>
        public double EpsD { get; set; }

        /// <summary>
        /// Tolerance for duality gap as
        /// </summary>
        public double EpsG { get; set; }

        /// <summary>
        /// Tolerance for duality gap x's and s'x where both has to be satisfied
        /// </summary>
        public double EpsT { get; set; }

        /// <summary>
        /// Tolerance for optimal solution in the positiv quadrant where rho does not have to be TRUE
        /// </summary>
        public double EpsQ { get; set; }

        /// <summary>
        /// Step size in centorlity step (how close to center the points will be maginary points used to find direction)
        /// </summary>
        public double Betta { get; set; }

        /// <summary>
        /// Reduction factor in step size
        /// </summary>
        public double RedFct { get; set; }

        /// <summary>
        /// Relaxation factor to incrase the step size
        /// slightly smaller than 1 to ensure inside the cone
        /// </summary>
        public double RlxFct { get; set; }

        /// <summary>
        /// Scale cones
        /// </summary>
        public bool Scale { get; set; }
    }
}
