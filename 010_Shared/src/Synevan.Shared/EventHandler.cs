/*
 * Generic delegates that return a covariant result, optionally taking one contravariant argument.
 */
namespace Synevan.Shared
{
  public delegate TOut EvtHandler<out TOut>(object sender);
  public delegate TOut EvtHandler<out TOut, in TIn>(object sender, TIn target);
}
