/*
 * Exposes one compile-time constant holding this permutation's short code.
 */
using System.Reflection;

namespace Sp.Agent.Permutation19820
{
    [Obfuscation(Exclude=true)]
    internal static class Identifiers
    {
        public const string ShortCode = "19820";
    }
}
