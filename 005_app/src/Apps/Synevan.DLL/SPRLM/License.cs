using System;
using System.Linq;

namespace Synevan.Licensing
{
    /// <summary>
    /// A licence the program holds: the attributes the licence server issued with it. Without a product
    /// it is no licence at all, and grants nothing.
    /// </summary>
    public class License
    {
        private static readonly char[] OptionSeparators = { ' ', ',', ';', '\t' };

        public string Customer { get; private set; }
        public string Options { get; private set; }
        public string Product { get; private set; }

        /// <summary>No licence: every attribute empty.</summary>
        public License()
        {
        }

        /// <summary>A copy of another licence.</summary>
        public License(License other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            Customer = other.Customer;
            Options = other.Options;
            Product = other.Product;
        }

        /// <summary>True if this is a licence of a product (the no-licence one has none).</summary>
        public virtual bool IsValid
        {
            get { return !string.IsNullOrEmpty(Product); }
        }

        /// <summary>A readable title: the product and customer, or "No licence".</summary>
        public virtual string LicenseTitle
        {
            get
            {
                if (!IsValid)
                    return "No licence";
                return string.IsNullOrEmpty(Customer) ? Product : Product + " - " + Customer;
            }
        }

        /// <summary>
        /// True only if this is a valid licence whose options grant the feature (options are names
        /// separated by blanks, commas or semicolons; compared ignoring case).
        /// </summary>
        public virtual bool FeatureValid(string feature)
        {
            if (!IsValid || string.IsNullOrEmpty(feature) || string.IsNullOrEmpty(Options))
                return false;

            return Options.Split(OptionSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Any(option => string.Equals(option, feature, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Sets the attributes as the licence server issued them (those the program reads: customer, options, product).</summary>
        protected void Init(int detachedDemo, string akey, string customer, string exp, int expDays, string lineItem,
            string issuer, string hostid, string options, string platforms, string product, string server, int type,
            int uncounted, string hostBased, bool roaming)
        {
            Customer = customer;
            Options = options;
            Product = product;
        }
    }
}
