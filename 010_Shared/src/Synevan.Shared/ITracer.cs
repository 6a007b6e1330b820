/*
 * Tracing contract covering titled data, named content, state snapshots and categorized
 * exceptions. Sync appears to push out whatever has been collected.
 */
using System;

namespace Synevan.Shared
{
  public interface ITracer
  {
    void Trace(string title, object data);
    void Trace(object data);
    void TraceContent(string contentId, string content);
    void TraceState(string stateId, string state);
    void TraceError(string errorCategoryId, string context, Exception ex);
    void Sync();
  }
}
