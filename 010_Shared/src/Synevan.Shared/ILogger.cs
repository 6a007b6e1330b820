/*
 * Minimal logging contract with informational, warning and error entries plus an explicit flush.
 */
using System;

namespace Synevan.Shared
{
    public interface ILogger
    {
        void Info(object data);
        void Error(Exception ex);
        void Warn(object data);
        void Flush();
    }
}
