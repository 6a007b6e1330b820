namespace Synevan.Shared
{
	using System.Windows;
	using Microsoft.Win32;

	/// <summary>
	/// Class DialogSystem.
	/// </summary>
	public class DialogSystem : IDialogSystem
	{
		#region Constructors and Destructors

		/// <summary>
		/// Initializes a new instance of the <see cref="DialogSystem" /> class.
		/// </summary>
		public DialogSystem()
		{
			// Translated once, when this instance is created, and handed to MessageBoxManager.
			MessageBoxManager.OK = Localizer.Tr("OK");
			MessageBoxManager.Cancel = Localizer.Tr("Cancel");
		}

		#endregion

		#region Public Methods and Operators

		/// <summary>
		/// Shows the error.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="title">The title.</param>
		public void ShowError(string message, string title = null)
		{
			// A null title falls back to a translated default. The main window owns the box.
			MessageBox.Show(
				Application.Current.MainWindow,
				message, title ?? Localizer.Tr("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
		}

		
		/// <summary>
		/// Shows the warning.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="title">The title.</param>
		public void ShowWarn(string message, string title = null)
		{
			MessageBox.Show(
				Application.Current.MainWindow,
				message, title ?? Localizer.Tr("Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
		}

		/// <summary>
		/// Shows the confirmation.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="title">The title.</param>
		/// <returns><c>true</c> if OK, <c>false</c> if Cancelled.</returns>
		public bool ShowConfirm(string message, string title = null)
		{
			// Only OK returns true. Cancel and Escape return false.
			return MessageBox.Show(
				Application.Current.MainWindow,
				message, title ?? Localizer.Tr("Confirm"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
		}

		/// <summary>
		/// Shows the success message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="title">The title.</param>
		public void ShowSuccess(string message, string title = null)
		{
			MessageBox.Show(
				Application.Current.MainWindow,
				message, title ?? Localizer.Tr("Success"), MessageBoxButton.OK, MessageBoxImage.Information);
		}


		public void ShowCustomWarn(string message, string title = "Synevan")
		{
			// Shows the checkbox, but its state is not returned to the caller.
			CustomMessageBox.ShowWarn(message, title);
		}

		public void ShowLicenseRestriction(string denyReason)
		{
			// The "do not show again" checkbox is hidden and the return value is ignored.
			CustomMessageBox.ShowWarn(denyReason, Localizer.Tr("License restriction"), false);
		}


		public string SelectFile(string filter = null)
		{
			var dlg = new OpenFileDialog { Filter = filter };

			// Null when no file is chosen.
			return dlg.ShowDialog(Application.Current.MainWindow) == true ? dlg.FileName : null;
		}

		public string SaveFile(string fileName, string filter = null)
		{
			var dlg = new SaveFileDialog { Filter = filter, FileName = fileName };

			return dlg.ShowDialog(Application.Current.MainWindow) == true ? dlg.FileName : null;
		}

		#endregion
	}
}
