// Stand-in for the Reprise RLM licence client (Reprise.RLM) and its wrapper
// Synevan.LicensingRLM.RLMHelper, outside code that no registry serves. It holds only the members the
// project calls. There is no licence server: no licence handle ever exists, every accessor of a
// licence gives IntPtr.Zero or 0, no host id is found, and nothing ever reports a valid licence.
using System;
using System.Runtime.InteropServices;

namespace Reprise
{
    public static class RLM
    {
        /// <summary>The text of a C string returned by RLM; null for IntPtr.Zero.</summary>
        public static string marshalToString(IntPtr text)
        {
            return text == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(text);
        }

        // Every licence attribute: there is no licence behind any handle.
        public static int rlm_license_detached_demo(IntPtr license) { return 0; }
        public static IntPtr rlm_license_akey(IntPtr license) { return IntPtr.Zero; }
        public static IntPtr rlm_license_customer(IntPtr license) { return IntPtr.Zero; }
        public static IntPtr rlm_license_exp(IntPtr license) { return IntPtr.Zero; }
        public static int rlm_license_exp_days(IntPtr license) { return 0; }
        public static IntPtr rlm_license_line_item(IntPtr license) { return IntPtr.Zero; }
        public static IntPtr rlm_license_issuer(IntPtr license) { return IntPtr.Zero; }
        public static IntPtr rlm_license_hostid(IntPtr license) { return IntPtr.Zero; }
        public static IntPtr rlm_license_options(IntPtr license) { return IntPtr.Zero; }
        public static IntPtr rlm_license_platforms(IntPtr license) { return IntPtr.Zero; }
        public static IntPtr rlm_license_product(IntPtr license) { return IntPtr.Zero; }
        public static IntPtr rlm_license_server(IntPtr license) { return IntPtr.Zero; }
        public static int rlm_license_type(IntPtr license) { return 0; }
        public static int rlm_license_uncounted(IntPtr license) { return 0; }
        public static IntPtr rlm_license_host_based(IntPtr license) { return IntPtr.Zero; }
        public static int rlm_license_roaming(IntPtr license) { return 0; }
    }
}

namespace Synevan.LicensingRLM
{
    /// <summary>The project's wrapper around the RLM client (singleton).</summary>
    public class RLMHelper
    {
        private static readonly RLMHelper instance = new RLMHelper();

        private RLMHelper()
        {
        }

        public static RLMHelper Instance
        {
            get { return instance; }
        }

        /// <summary>The host id of the given RLM host id type; null, as no licence server can supply one.</summary>
        public string GetHostId(int type)
        {
            return null;
        }

        public static string ErrorToString(IntPtr handle, IntPtr license)
        {
            return "No licence server is available: this RLM client has no server to check out a licence from"
                + (license == IntPtr.Zero ? " (no licence handle)." : ".");
        }

        public static string ErrorToString(int code)
        {
            return "No licence server is available: this RLM client has no server to check out a licence from (RLM status " + code + ").";
        }
    }
}
