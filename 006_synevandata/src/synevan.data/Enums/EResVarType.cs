namespace Synevan.Data
{
    /// <summary>Enumeration of result variable types.</summary>
    public enum EResVarType
    {
        /// <summary>Scalar values.</summary>
        Scalar = 0,
        /// <summary>Vector values.</summary>
        Vector = 1,
        /// <summary>Tensor values.</summary>
        Tensor = 2,
        /// <summary>References to other values.</summary>
        Reference = 3
    }
}
