/*
 * Holds one process-wide handler that any code may set or invoke.
 */
using System;

namespace Synevan.Numeric
{
    public static class Hook
    {
        public static EventHandler<object> Trigger;
    }
}
