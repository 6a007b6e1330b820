/*
 * Supplies the current run's session id, its startup time and app metadata.
 */
using System;

namespace Synevan.Shared
{
    public interface IAppContext
    {
        Guid SessionId { get; }
        DateTime StartupDate { get; }
        IAppInfo AppInfo { get; }
    }
}
