/*
 * Content ids for tracing. Each constant's value equals its own name through nameof, so renaming a
 * constant changes the id it sends.
 */
namespace Synevan.Shared
{
    /// <summary>
    /// Contents for trace
    /// </summary>
    public static class TraceContent
    {
        public const string LicenseKey = nameof(LicenseKey);
        public const string LicenseUri = nameof(LicenseUri);
        public const string LicenseDetails = nameof(LicenseDetails);
        public const string LicenseError = nameof(LicenseError);
        public const string LicenseDenied = nameof(LicenseDenied);
        public const string StagesXml = nameof(StagesXml);
      }
}
