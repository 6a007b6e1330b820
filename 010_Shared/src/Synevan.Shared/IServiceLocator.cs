/*
 * Resolves services by type and optional key, and registers factories that create them.
 */
using System;

namespace Synevan.Shared
{
    public interface IServiceLocator
    {
        T Resolve<T>(object key=null);
        void Register<T>(Func<T> createFunc);
    }
}
