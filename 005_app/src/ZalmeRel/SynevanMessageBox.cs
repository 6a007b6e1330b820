using System;
using System.Windows;
using Synevan.App;

namespace ZalmeRel
{
    /// <summary>
    /// Message box of the program: titled with the program's name and owned by its main window.
    /// </summary>
    public static class SynevanMessageBox
    {
        /// <summary>Shows a message with an OK button.</summary>
        public static MessageBoxResult Show(MessageBoxImage image, string message)
        {
            return Show(image, MessageBoxButton.OK, message);
        }

        /// <summary>Shows a predefined message with an OK button.</summary>
        public static MessageBoxResult Show(MessageBoxImage image, EMessage message)
        {
            return Show(image, MessageBoxButton.OK, GetText(message));
        }

        /// <summary>
        /// Shows a message with the given buttons and returns the one clicked. Without a caption the program's
        /// name is the title; without an owner the main window (if any) owns the box.
        /// </summary>
        public static MessageBoxResult Show(MessageBoxImage image, MessageBoxButton buttons, string message,
            MessageBoxResult defaultResult = MessageBoxResult.None, string caption = null, Window owner = null)
        {
            // There is no owner without a WPF application or before it has a main window; the
            // ownerless overload is then used.
            if (owner == null && Application.Current != null)
                owner = Application.Current.MainWindow;

            // The caption is never null: it falls back to an empty string while the program name
            // is unset.
            caption = caption ?? SynevanAppContext.AppDisplayName ?? string.Empty;

            // An owned box stays modal to its window, in front of it.
            return owner != null
                ? MessageBox.Show(owner, message, caption, buttons, image, defaultResult)
                : MessageBox.Show(message, caption, buttons, image, defaultResult);
        }

        /// <summary>The localised text of a predefined message.</summary>
        public static string GetText(EMessage message)
        {
            switch (message)
            {
                case EMessage.BatchInProgress:
                    return Synevan.Localize.Resources.Dat.Enm_BatchRunStarted;
                default:
                    // Only BatchInProgress has a text; any other member throws.
                    throw new ArgumentOutOfRangeException(nameof(message), message, null);
            }
        }
    }
}
