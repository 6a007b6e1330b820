/*
 * Declares a contract that returns a string for a key, with an optional prefix that defaults to
 * empty.
 */
using System;

namespace Synevan.Localize
{
    public interface ILocalizer
    {
        string String(string key, string prefix = "");
    }
}
