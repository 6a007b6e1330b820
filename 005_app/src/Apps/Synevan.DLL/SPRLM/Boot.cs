using System;
using Synevan.LicensingRLM;

namespace Synevan.Licensing
{
    /// <summary>
    /// The licence the program holds. There is no licence server to check one out from, so it holds the
    /// no-licence one, and logging in fails.
    /// </summary>
    public static class Boot
    {
        private static License license = new NoLicenseRLM();

        /// <summary>The licence held; never null.</summary>
        public static License License
        {
            get { return license; }
        }

        /// <summary>
        /// Checks out a licence from the licence server. This RLM client has no server to check out from, so
        /// it throws a LicenseRLMException and the program keeps the no-licence one.
        /// </summary>
        public static void Login()
        {
            throw new LicenseRLMException(IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>Releases the licence held; the program holds the no-licence one after.</summary>
        public static void Logout()
        {
            license = new NoLicenseRLM();
        }
    }
}
