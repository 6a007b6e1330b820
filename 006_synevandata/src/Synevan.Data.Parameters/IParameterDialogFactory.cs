/*
 * Contract for building a WPF Window that edits a single material parameter under a
 * caller-supplied display name.
 */
using System.Windows;
namespace Synevan.Data.Parameters
{
    public interface IParameterDialogFactory
    {
        Window Create(MaterialParameter parameter, string displayName);
    }
}
