using System;

namespace Synevan.Licensing
{
    /// <summary>
    /// A licence could not be checked out, checked in or read.
    /// </summary>
    public class LicenseException : Exception
    {
        public LicenseException(string message)
            : base(message)
        {
        }
    }
}
