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
    S
  }
}
