/*
 * Logging levels from None (0) to Error (4). This type is separate from the trace-level Severity
 * enum.
 */
namespace Synevan.Shared
{
  public enum Severity
  {
    None,
    Verbose,
    Info,
    Warn,
    Error
  }
}
