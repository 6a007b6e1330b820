/*
 * Switches the current thread's UI and formatting cultures to the named culture.
 */
using System.Globalization;
using System.Threading;

namespace Synevan.Shared.Helper
{
    public class CultureHelper
    {
        public static void EnforceCulture(string name)
        {
            var ci = Thread.CurrentThread.CurrentUICulture;

            if (!name.Equals(ci.Name))
            {
                ci = new CultureInfo(name);
                Thread.CurrentThread.CurrentUICulture = ci;
            }

            // When the name already matches, the existing UI culture is reused, so both cultures
            // end up as the same object.
            Thread.CurrentThread.CurrentCulture = ci;
        }
    }
}
