using System;

namespace Synevan.Shared.Controls
{
    /// <summary>
    /// Carries one value to handlers. It is set once in the constructor and read-only afterwards.
    /// </summary>
    public class EvtArgs<T> : EventArgs
    {
        public T Value { get; private set; }
        public EvtArgs(T value)
        {
            this.Value = value;
        }
    }
}
