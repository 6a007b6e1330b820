/*
 * Trace severity levels. Their implicit values run from 0 for Info to 3 for Error.
 */
namespace Synevan.Shared.Trace
{
    public enum Severity {
        Info,
        Trace,
        Warn,
        Error
    }
}
