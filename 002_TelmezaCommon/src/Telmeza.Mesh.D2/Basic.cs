using System.Threading;
using System.Windows;
using Synevan.Parameters;
using Synevan.Shapes;
using Synevan.Data;
using Synevan.Mesh;
using Telmeza.Extensions;
using System.Diagnostics;
using Synevan.Localize;
using Timer = System.Diagnostics.Stopwatch;

namespace Telmeza.Mesh.D2
{
  /// <summary>
  /// Container class to store the mesh related underlying operations and variables
  /// </summary>
  public static class Para
  {
    /// <summary>
    /// The dimensions of the problem. For a two dimensional problem, this should be 2.
    /// </summary>
    public const int n = 2;
    /// <summary>
    /// The bond between a node and a node
    /// </summary>
    public const double FctNodNod = 0.36;
    /// <summary>
    /// The bond between a node and a front
    /// </summary>
    public const double FctNodFrt = 2;
    /// <summary>
    /// These are const values, so each one is copied into every assembly that uses it when that
    /// assembly is compiled. A change takes effect there only after that assembly is rebuilt.
    /// </summary>
    public const double MaxCosChk = 0.866;
    public const double TotSuiAdj = 0.0001;
    public const double SuiAdjFct = 0.8;
    public const double MinAngChk = 0.5;
    public const double MaxRto = 2;
    public const double AngFct = 1.25;
  }
}
