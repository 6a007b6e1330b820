using System;
using Synevan.Shared.Extensions;

namespace Synevan.Shared.Data
{
  /// <summary>
  /// Base class for entities having primary key and CreateDate and UpdateDate
  /// </summary>
  public abstract class Entity
  {
    /// <summary>
    /// Primary key; this class never sets CreateDate or UpdateDate itself.
    /// </summary>
    public int Id { get; set; }
    public DateTime CreateDate { get; set; }
    public DateTime UpdateDate { get; set; }
  }
}
