using Telmeza.Extensions;
using Synevan;

namespace Telmeza.Conic
{
  /// <summary>
  /// Describes the types of second order cones accepted by the Mosek API
  /// </summary>
  public enum ECone
  {
    F = 0,
    L,
    Q,
    R,
    S,
    /// <summary>
    /// Aliases share values with the letter names, so Zero, F and Cone1 are one key.
    /// </summary>
    Zero = F,
    Linear = L,
    QuadraticVector = Q,
    RotatedQuadraticVector = R,
    Matrix3x3 = S,
    Cone1 = F,
    Cone3 = Q,
    Cone4 = R
  }
}
