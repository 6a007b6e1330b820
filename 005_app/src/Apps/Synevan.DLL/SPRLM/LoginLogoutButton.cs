using System.Windows;
using Synevan.Shared;

namespace Synevan.Licensing
{
    /// <summary>
    /// A control that logs in (checks out a licence) while no valid licence is held and logs out otherwise;
    /// derived classes show the text ("Login" or "Logout") on the control.
    /// </summary>
    public abstract class LoginLogoutButton
    {
        protected LoginLogoutButton(FrameworkElement element, License license)
        {
            Element = element;
            License = license;
        }

        /// <summary>The control.</summary>
        protected FrameworkElement Element { get; private set; }

        /// <summary>The licence held, as last known to the button.</summary>
        protected License License { get; private set; }

        /// <summary>
        /// Logs in when no valid licence is held, else logs out; reports a failure and updates the text.
        /// </summary>
        public void Trigger()
        {
            try
            {
                if (License != null && License.IsValid)
                    Boot.Logout();
                else
                    Boot.Login();
            }
            catch (LicenseException ex)
            {
                Window owner = Application.Current != null ? Application.Current.MainWindow : null;
                if (owner != null)
                    MessageBox.Show(owner, ex.Message, Localizer.Tr("Login"), MessageBoxButton.OK, MessageBoxImage.Error);
                else
                    MessageBox.Show(ex.Message, Localizer.Tr("Login"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            License = Boot.License;
            Load();
        }

        /// <summary>Updates the text (and the tool tip, the licence's title) from the licence state.</summary>
        public void Load()
        {
            bool valid = License != null && License.IsValid;
            if (Element != null)
                Element.ToolTip = License != null ? License.LicenseTitle : null;
            UpdateText(valid ? "Logout" : "Login");
        }

        /// <summary>Shows the text (untranslated: "Login" or "Logout") on the control.</summary>
        protected abstract void UpdateText(string text);
    }
}
