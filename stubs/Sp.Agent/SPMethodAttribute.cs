using System;

namespace Sp.Agent.Core.Execution
{
    /// <summary>Marks a licence-protected method (its token and permutation); it has no behaviour of its own.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property, Inherited = false)]
    public sealed class SPMethodAttribute : Attribute
    {
        public SPMethodAttribute(string token, string permutation)
        {
            Token = token;
            Permutation = permutation;
        }

        public string Token { get; }
        public string Permutation { get; }
    }
}
