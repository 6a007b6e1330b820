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
        Reference = 3,
        /// <summary>
        /// X is 4, Flag 5, Shape 6, PointInput 7 and PointOutput 8.
        /// </summary>
        X,
        Flag,
        Shape,
        PointInput,
        PointOutput,
        /// <summary>The values of a response (the results shown at a point): scalar values.</summary>
        Response = Scalar,
        Attribute = Reference,
        Principal = Vector,
        Numeric = Scalar,
        Real = Scalar,
        ScalarData = Scalar,
        General = Scalar,
        Data = Scalar,
        Node = Scalar,
        /// <summary>
        /// RealArray equals X (4), and Stress equals Tensor (2).
        /// </summary>
        RealArray = X,
        Stress = Tensor,
        Flow = Vector
    }
}
