using Microsoft.Win32;

namespace Synevan.Shared
{
	using System.Windows;

	using System.Windows.Input;

	using System.Windows.Media;

	using System.Windows.Media.Imaging;

	using System.ComponentModel;

	public partial class Dialog
	{
		#region Enumerations

		/// <summary>
		/// Enum Icons
		/// </summary>
		public enum Icons
		{
			/// <summary>
			/// The none
			/// </summary>
			None, 

			/// <summary>
			/// The information
			/// </summary>
			Information, 

			/// <summary>
			/// The question
			/// </summary>
			Question, 

			/// <summary>
			/// The warning
			/// </summary>
			Warning, 

			/// <summary>
			/// The error
			/// </summary>
			Error
		}

		/// <summary>
		/// Enum Result
		/// </summary>
		public enum Result
		{
			/// <summary>
			/// The cancel
			/// </summary>
			Cancel = 0, 

			/// <summary>
			/// The yes
			/// </summary>
			Yes = 1, 

			/// <summary>
			/// The no
			/// </summary>
			No = 2
		}

		#endregion

		#region Fields

		/// <summary>
		/// The information image
		/// </summary>
		public static readonly BitmapSource InfoImage;

		/// <summary>
		/// The warning image
		/// </summary>
		public static readonly BitmapSource WarningImage;

		/// <summary>
		/// The error image
		/// </summary>
		public static readonly BitmapSource ErrorImage;

		/// <summary>
		/// The question image
		/// </summary>
		public static readonly BitmapSource QuestionImage;

		#endregion

		private DialogWindowDataContext context;

		#region Constructors and Destructors

		/// <summary>
		/// Initializes static members of the <see cref="Dialog" /> class.
		/// </summary>
		static Dialog()
		{
			BitmapImage bitmapImage = new BitmapImage(new System.Uri("pack://application:,,,/WelviRel;component/Resources/Icons/MessageIcons.png"));

			InfoImage = new CroppedBitmap(bitmapImage, new System.Windows.Int32Rect(0, 0, 32, 32));
			WarningImage = new CroppedBitmap(bitmapImage, new System.Windows.Int32Rect(32, 0, 32, 32));
			ErrorImage = new CroppedBitmap(bitmapImage, new System.Windows.Int32Rect(64, 0, 32, 32));
			QuestionImage = new CroppedBitmap(bitmapImage, new System.Windows.Int32Rect(96, 0, 32, 32));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Dialog" /> class.
		/// </summary>
		public Dialog()
		{
			this.InitializeComponent();

			// The context holds the texts, visibilities and Result that the window binds to. Its
			// commands close this window.
			this.DataContext = context = new DialogWindowDataContext(this);
		
			// At design time the owner is left unset. At run time the main window owns the dialog.
			if(DesignerProperties.GetIsInDesignMode(this))
				return;
			
			this.Owner = Application.Current.MainWindow;
		}

		#endregion

		#region Public Methods and Operators

		/// <summary>
		/// Sets yes and no button visible only.
		/// </summary>
		/// <returns>Result.</returns>
		public Dialog.Result ShowYesNo()
		{
			// The preset Result is returned when the window closes without a button, for example
			// through its close box. Here that counts as No.
			context.Result = Result.No;
			context.YesVisibility = Visibility.Visible;
			context.NoVisibility = Visibility.Visible;
			context.CancelVisibility = Visibility.Collapsed;

			// Blocks until the window closes. A button command overwrites Result before closing.
			ShowDialog();
			return context.Result;
		}

		/// <summary>
		/// Sets yes button visible only.
		/// </summary>
		/// <returns>Result.</returns>
		public Dialog.Result ShowYes()
		{
			// Closing without a button counts as Yes.
			context.Result = Result.Yes;
			context.YesVisibility = Visibility.Visible;
			context.NoVisibility = Visibility.Collapsed;
			context.CancelVisibility = Visibility.Collapsed;

			ShowDialog();
			return context.Result;
		}

		/// <summary>
		/// Sets cancel button visible only.
		/// </summary>
		/// <returns>Result.</returns>
		public Dialog.Result ShowCancel()
		{
			// Closing without a button counts as Cancel.
			context.Result = Result.Cancel;
			context.YesVisibility = Visibility.Collapsed;
			context.NoVisibility = Visibility.Collapsed;
			context.CancelVisibility = Visibility.Visible;

			ShowDialog();
			return context.Result;
		}

		/// <summary>
		/// Sets no button visible only.
		/// </summary>
		/// <returns>Result.</returns>
		public Dialog.Result ShowNo()
		{
			// Closing without a button counts as No.
			context.Result = Result.No;
			context.YesVisibility = Visibility.Collapsed;
			context.NoVisibility = Visibility.Visible;
			context.CancelVisibility = Visibility.Collapsed;

			ShowDialog();
			return context.Result;
		}

		/// <summary>
		/// Sets yes, no, cancel buttons visible.
		/// </summary>
		/// <returns>Result.</returns>
		public Dialog.Result ShowYesNoCancel()
		{
			// Closing without a button counts as Cancel.
			context.Result = Result.Cancel;
			context.YesVisibility = Visibility.Visible;
			context.NoVisibility = Visibility.Visible;
			context.CancelVisibility = Visibility.Visible;

			ShowDialog();
			return context.Result;
		}

		/// <summary>
		/// Sets the text of Yes button.
		/// </summary>
		/// <param name="value">The text.</param>
		/// <returns>Dialog.</returns>
		public Dialog SetYesText(string value)
		{
			// Setters return the dialog for chaining. They must be called before a Show method,
			// because Show blocks.
			context.YesText = value;
			return this;
		}

		/// <summary>
		/// Sets the text of No button.
		/// </summary>
		/// <param name="value">The text.</param>
		/// <returns>Dialog.</returns>
		public Dialog SetNoText(string value)
		{
			context.NoText = value;
			return this;
		}

		/// <summary>
		/// Sets the text of Cancel button.
		/// </summary>
		/// <param name="value">The text.</param>
		/// <returns>Dialog.</returns>
		public Dialog SetCancelText(string value)
		{
			context.CancelText = value;
			return this;
		}

		/// <summary>
		/// Sets the message.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>Dialog.</returns>
		public Dialog SetMessage(string value)
		{
			context.Message = value;
			return this;
		}

		/// <summary>
		/// Sets the message title.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>Dialog.</returns>
		public Dialog SetTitle(string value)
		{
			context.Title = value;
			return this;
		}

		/// <summary>
		/// Sets the icon of dialog.
		/// </summary>
		/// <param name="ico">The ico.</param>
		/// <returns>Dialog.</returns>
		public Dialog SetIcon(Icons ico)
		{
			// An Icons value outside these cases leaves the current icon unchanged.
			switch (ico)
			{
				case Icons.None:
					context.Icon = null;
					break;
				case Icons.Information:
					context.Icon = InfoImage;
					break;
				case Icons.Warning:
					context.Icon = WarningImage;
					break;
				case Icons.Error:
					context.Icon = ErrorImage;
					break;
				case Icons.Question:
					context.Icon = QuestionImage;
					break;
			}

			return this;
		}

		/// <summary>
		/// Shows the error.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="title">The title.</param>
		public static void ShowError(string message, string title = "Error")
		{
			// Uses the Cancel button relabelled "OK". The result is not used.
			new Dialog().SetCancelText("OK").SetIcon(Icons.Error).SetMessage(message).SetTitle(title).ShowCancel();
		}

		/// <summary>
		/// Shows the warning.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="richText">if set to <c>true</c> [supports rich text].</param>
		/// <param name="title">The title.</param>
		public static void ShowWarning(string message, bool richText = false, string title = "Warn")
		{

			// Rich text goes to CustomMessageBox, which turns URLs into links; there the title is
			// translated and the checkbox is hidden. The plain path passes the title untranslated.
			if (richText)
				CustomMessageBox.ShowWarn(message, Localizer.Tr(title), false);
			else
				new Dialog().SetTitle(title).SetCancelText("OK").SetIcon(Icons.Warning).SetMessage(message).ShowCancel();
		
		}

		/// <summary>
		/// Shows the infomation.
		/// </summary>
		/// <param name="message">The message.</param>
		public static void ShowInfomation(string message)
		{
			// No title is set, so the context's default title is shown.
			new Dialog().SetCancelText("OK").SetIcon(Icons.Information).SetMessage(message).ShowCancel();
		}

		/// <summary>
		/// Shows the confirmation.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="title">The title.</param>
		/// <returns><c>true</c> if [is yes], <c>false</c> otherwise [is no].</returns>
		public static bool ShowConfirmation(string message, string title = "Confirm")
		{
			// Only Yes returns true. Closing the window yields No and so false.
			return new Dialog().SetTitle(title).SetYesText("Yes").SetNoText("No").SetMessage(message).ShowYesNo() ==
				   Result.Yes;
		}

		public static string SelectFile(string filter = null)
		{
			var dlg = new OpenFileDialog { Filter = filter };

			// ShowDialog returns bool?, so comparing with true treats null as cancelled. The
			// method returns null when no file is chosen.
			return dlg.ShowDialog(Application.Current.MainWindow) == true ? dlg.FileName : null;
		}

		public static string SaveFile(string fileName, string filter = null)
		{
			var dlg = new SaveFileDialog { Filter = filter, FileName = fileName };

			// Returns null when cancelled. fileName only seeds the suggested name.
			return dlg.ShowDialog(Application.Current.MainWindow) == true ? dlg.FileName : null;
		}

		#endregion
	}

	/// <summary>
	/// Class DialogWindowDataContext.
	/// Implements the <see cref="ViewModel" />
	/// </summary>
	/// <seealso cref="ViewModel" />
	internal class DialogWindowDataContext : ViewModel
	{
		#region Fields

		/// <summary>
		/// The cancel visibility
		/// </summary>
		private Visibility cancelVisibility;

		/// <summary>
		/// The message
		/// </summary>
		private string message;

		/// <summary>
		/// The icon
		/// </summary>
		private ImageSource icon;

		/// <summary>
		/// The window
		/// </summary>
		private readonly Dialog win;

		/// <summary>
		/// The yes text
		/// </summary>
		private string yesText = Localizer.Tr("Yes");

		/// <summary>
		/// The no text
		/// </summary>
		private string noText = Localizer.Tr("No");

		/// <summary>
		/// The cancel text
		/// </summary>
		private string cancelText = Localizer.Tr("Cancel");

		/// <summary>
		/// The yes visibility
		/// </summary>
		private Visibility yesVisibility = Visibility.Collapsed;

		/// <summary>
		/// The no visibility
		/// </summary>
		private Visibility noVisibility = Visibility.Collapsed;

		/// <summary>
		/// The title
		/// </summary>
		private string title = "SYNEVAN CE";

		#endregion

		#region Constructors and Destructors

		/// <summary>
		/// Initializes a new instance of the <see cref="DialogWindowDataContext" /> class.
		/// </summary>
		/// <param name="win">The window.</param>
		public DialogWindowDataContext(Dialog win)
		{
			this.win = win;

			// Each command stores its Result first and then closes. A caller reading Result after
			// ShowDialog therefore sees the clicked button.
			this.YesCommand = new RelayCommand(
				() =>
				{
					this.Result = Dialog.Result.Yes;
					this.win.Close();
				});

			this.NoCommand = new RelayCommand(
				() =>
				{
					this.Result = Dialog.Result.No;
					this.win.Close();
				});

			this.CancelCommand = new RelayCommand(
				() =>
				{
					this.Result = Dialog.Result.Cancel;
					this.win.Close();
				});
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets or sets the result.
		/// </summary>
		/// <value>The result.</value>
		public Dialog.Result Result { get; set; }

		/// <summary>
		/// Gets or sets the yes text.
		/// </summary>
		/// <value>The yes text.</value>
		public string YesText
		{
			get
			{
				// The defaults are translated when the context is created. Without a localizer,
				// the keys themselves are used.
				return this.yesText;
			}

			set
			{
				this.yesText = value;
				// The change notification lets the bound window pick up values set after it was
				// built.
				this.RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the no text.
		/// </summary>
		/// <value>The no text.</value>
		public string NoText
		{
			get
			{
				return this.noText;
			}

			set
			{
				this.noText = value;
				this.RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the cancel text.
		/// </summary>
		/// <value>The cancel text.</value>
		public string CancelText
		{
			get
			{
				return this.cancelText;
			}

			set
			{
				this.cancelText = value;
				this.RaisePropertyChanged();
			}
		}
		
		/// <summary>
		/// Gets or sets the yes visibility.
		/// </summary>
		/// <value>The yes visibility.</value>
		public Visibility YesVisibility
		{
			get
			{
				return this.yesVisibility;
			}

			set
			{
				this.yesVisibility = value;
				this.RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the no visibility.
		/// </summary>
		/// <value>The no visibility.</value>
		public Visibility NoVisibility
		{
			get
			{
				return this.noVisibility;
			}

			set
			{
				this.noVisibility = value;
				this.RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the cancel visibility.
		/// </summary>
		/// <value>The cancel visibility.</value>
		public Visibility CancelVisibility
		{
			get
			{
				// Starts as Visible, the enum's zero value, while Yes and No start collapsed.
				// Every Show method sets all three.
				return this.cancelVisibility;
			}

			set
			{
				this.cancelVisibility = value;
				this.RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		/// <value>The message.</value>
		public string Message
		{
			get
			{
				return this.message;
			}

			set
			{
				this.message = value;
				this.RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the icon.
		/// </summary>
		/// <value>The icon.</value>
		public ImageSource Icon
		{
			get
			{
				return this.icon;
			}

			set
			{
				this.icon = value;
				this.RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Gets or sets the title.
		/// </summary>
		/// <value>The title.</value>
		public string Title
		{
			get
			{
				return this.title;
			}

			set
			{
				this.title = value;
				this.RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Gets the yes command.
		/// </summary>
		/// <value>The yes command.</value>
		public ICommand YesCommand { get; private set; }

		/// <summary>
		/// Gets the no command.
		/// </summary>
		/// <value>The no command.</value>
		public ICommand NoCommand { get; private set; }

		/// <summary>
		/// Gets the cancel command.
		/// </summary>
		/// <value>The cancel command.</value>
		public ICommand CancelCommand { get; private set; }

		#endregion
	}
}
