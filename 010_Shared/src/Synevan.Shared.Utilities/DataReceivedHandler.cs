/*
 * Event delegate that carries the process-output event arguments from System.Diagnostics.
 */
using System.Diagnostics;
namespace Synevan.Shared.Utilities
{
  public delegate void DataReceivedHandler(object sender, DataReceivedEventArgs e);
}
