using System;
using System.Linq;

namespace Sp.Agent
{
  /// <summary>Constants for products from this vendor.</summary>
  internal static class SpProduct
  {
    /// <summary>The SP code by which licenses are assigned.</summary>
    public const String Vendor = "synevanCE";
    /// <summary>The SP code by which licenses are assigned.</summary>
    public const String Name = "WelviRel";
    /// <summary>The version part of the SP code by which licenses are assigned.</summary>
    public const String Version = "1.0";
  }
}


namespace Sp.Agent.Permutation19820
{
  /// <summary>Constants for this particular program.</summary>
  internal static class Identifiers
  {
    /// <summary>
    /// The licence declaration code for this program.
    /// </summary>
    public const String ShortCode = "19820";
  }
}
