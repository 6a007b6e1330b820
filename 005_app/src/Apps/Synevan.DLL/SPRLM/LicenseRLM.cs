/*
 * Builds license objects from native RLM license handles and reports RLM failures as license
 * exceptions. A handle's attributes are read one by one through the Reprise.RLM accessors, text
 * pointers become managed strings, and everything is passed to the base Init. The exception
 * constructors turn an RLM handle pair, a numeric code or a plain message into the exception text.
 */
using System;

namespace Synevan.LicensingRLM
{
    public class LicenseRLMException : Synevan.Licensing.LicenseException
    {
        /// <summary>
        /// The message is built from both the RLM handle and the license handle, via
        /// RLMHelper.ErrorToString.
        /// </summary>
        public LicenseRLMException(IntPtr _handle, IntPtr _license) : base(RLMHelper.ErrorToString(_handle, _license)) { }
        public LicenseRLMException(Int32 code) : base(RLMHelper.ErrorToString(code)) { }
        public LicenseRLMException(string message) : base(message) { }
    }

    public class LicenseRLM : Licensing.License
    {
        public Int32 TypeRLM { get; set; }
        public string ActivationKey { get; set; }

        /// <summary>
        /// A zero pointer gives null, so unset text attributes stay null rather than being
        /// marshalled.
        /// </summary>
        private string str(IntPtr ip)
        {
            if (ip == IntPtr.Zero) return null;
            return (string)Reprise.RLM.marshalToString(ip).Clone();
        }

        public LicenseRLM() : base() { TypeRLM = 4; }
        /// <summary>
        /// Roaming becomes true only when its value is above zero.
        /// </summary>
        public LicenseRLM(IntPtr lic)
        {
            Init(
                Reprise.RLM.rlm_license_detached_demo(lic),
                str(Reprise.RLM.rlm_license_akey(lic)),
                str(Reprise.RLM.rlm_license_customer(lic)),
                str(Reprise.RLM.rlm_license_exp(lic)),
                Reprise.RLM.rlm_license_exp_days(lic),
                str(Reprise.RLM.rlm_license_line_item(lic)),
                str(Reprise.RLM.rlm_license_issuer(lic)),
                str(Reprise.RLM.rlm_license_hostid(lic)),
                str(Reprise.RLM.rlm_license_options(lic)),
                str(Reprise.RLM.rlm_license_platforms(lic)),
                str(Reprise.RLM.rlm_license_product(lic)),
                str(Reprise.RLM.rlm_license_server(lic)),
                Reprise.RLM.rlm_license_type(lic),
                Reprise.RLM.rlm_license_uncounted(lic),
                str(Reprise.RLM.rlm_license_host_based(lic)),
                (Reprise.RLM.rlm_license_roaming(lic) > 0)
                );
        }
        /// <summary>
        /// Only the base copy runs here, so TypeRLM and ActivationKey are not assigned by this
        /// constructor.
        /// </summary>
        public LicenseRLM(LicenseRLM lic) : base(lic) { }
    }

    public class NoLicenseRLM : LicenseRLM
    {
        /// <summary>
        /// This implicitly calls LicenseRLM(), so TypeRLM starts at 4.
        /// </summary>
        public NoLicenseRLM() { }
    }
}
