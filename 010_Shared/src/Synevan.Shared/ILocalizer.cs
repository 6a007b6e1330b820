/*
 * Looks up localized strings by key with an optional prefix, or translates raw text.
 */
namespace Synevan.Shared
{
    public interface ILocalizer
    {
        string String(string key, string prefix="");
        string Tr(string text);
    }
}
