// Stand-in for the Software Potential licence agent (Sp.Agent, outside code that no registry serves).
// It holds only what the project calls. As a licence stand-in it always refuses: no protected
// method body runs, whatever the arguments, settings or date.
using System;

namespace Sp.Agent.Core.Execution
{
    /// <summary>Runs a licence-protected method body; here no licence is ever available.</summary>
    public static class PermutedExecutionServices2
    {
        public static object ExecuteMethod(object instance, string methodToken, string permutationId, object[] arguments, object genericTypeArguments = null, object genericMethodArguments = null)
        {
            throw new UnauthorizedAccessException("No licence is available for this product: the protected method " + methodToken + " cannot run.");
        }
    }
}
