/*
 * Abstracts user dialogs: messages, a confirmation that returns the user's choice, and file
 * pickers that return the chosen path. Titles are optional; ShowCustomWarn has a fixed default
 * title.
 */
namespace Synevan.Shared
{
    public interface IDialogSystem
    {
        void ShowError(string message, string title = null);
        void ShowWarn(string message, string title = null);
        bool ShowConfirm(string message, string title = null);
        void ShowSuccess(string message, string title = null);
        void ShowCustomWarn(string message, string title = "Synevan");
        void ShowLicenseRestriction(string denyReason);
        string SelectFile(string filter = null);
        string SaveFile(string fileName, string filter = null);
    }
}
