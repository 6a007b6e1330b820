namespace Synevan.Data
{
    /// <summary>
    /// Enumeration of the quantity a mesh adaptivity control is based on.
    /// </summary>
    public enum EAdaptivityOption
    {
        /// <summary>No adaptivity.</summary>
        None,

        /// <summary>Adapt on the value of the control variable.</summary>
        Value,

        /// <summary>Adapt on the gradient of the control variable.</summary>
        Gradient,

        /// <summary>Adapt on the Hessian of the control variable.</summary>
        Hessian,

        /// <summary>Adapt on the element average of the control variable.</summary>
        Average
    }
}
