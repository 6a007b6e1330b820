/*
 * Application identity and installation details that the trace uploader sends when it registers.
 */
using System;

namespace Synevan.Shared.Trace
{

    public interface IAppInfo
    {
        string AppName { get; }
        string Version { get; }
        Guid InstallationId { get; }
        DateTime InstallationDate { get; }
    }
}
