/*
 * Dump flattens an exception chain into text, outermost first, writing each message, full type
 * name and stack trace.
 */
using System;
using System.Text;

namespace Telmeza.Extensions
{
  public static class FrameworkExtensions
  {
    public static string Dump(this Exception ex)
    {
      StringBuilder Ans = new StringBuilder();

      for (; ex != null; ex = ex.InnerException)
      {
        Ans.AppendLine(ex.Message);
        Ans.AppendLine(ex.GetType().FullName);
        Ans.AppendLine(ex.StackTrace);
      }

      return Ans.ToString();
    }
  }
}
