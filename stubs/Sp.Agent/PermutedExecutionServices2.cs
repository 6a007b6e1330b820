// Stand-in for the Software Potential licence agent (Sp.Agent, outside code that no registry serves).
// It holds only what the project calls. As a licence stand-in it always refuses: no protected
// method body runs, whatever the arguments, settings or date.
using System;

namespace Sp.Agent.Core.Execution
{
    /// <summary>Runs a licence-protected method body; here no licence is ever available.</summary>
    public static class PermutedExecutionServices2
    {
        public static object ExecuteMethod(object instance, string methodToken, string permutationId, object[] arguments, Type[] genericTypeArguments, Type[] genericMethodArguments)
        {
            throw new UnauthorizedAccessException("No licence is available for this product: the protected method " + methodToken + " cannot run.");
        }

        public static object ExecuteMethod(object instance, string methodToken, string permutationId, params object[] arguments)
        {
            return ExecuteMethod(instance, methodToken, permutationId, arguments, null, null);
        }
    }
}
