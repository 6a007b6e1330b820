/*
 * Describes the installed application: its name, version, installation id and installation date.
 */
using System;

namespace Synevan.Shared
{
  public interface IAppInfo
  {
    string AppName { get; }
    string Version { get; }
    Guid InstallationId { get; }
    DateTime InstallationDate { get; }
  }
}
