/*
 * Shows a modal warning window whose message turns web addresses into clickable links, with an OK
 * button and an optional "Do not show this message again" check box. ShowWarn builds the window
 * and splits the message into plain runs and hyperlinks. It then calls CreateButtons, which fills
 * ButtonStack with the buttons and the check box, blocks on ShowDialog and finally reads
 * IsChecked. The four icons are cut once, in the static constructor, from one shared image strip.
 */
namespace Synevan.Shared
{
	using System;
	using System.Linq;
	using System.Text.RegularExpressions;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media.Imaging;
	using System.Diagnostics;
	using System.Windows.Documents;
	using System.Windows.Input;

	/// <summary>
	/// Interaction logic for CustomMessageBox.xaml
	/// </summary>
	public partial class CustomMessageBox : Window
	{
		#region Static Fields

		public static readonly BitmapSource InfoImage;

		public static readonly BitmapSource WarningImage;

		public static readonly BitmapSource ErrorImage;

		public static readonly BitmapSource QuestionImage;

		#endregion

		#region Fields

		private CheckBox Checkbox;

		/// <summary>
		/// Set by a button click; closing with Escape or the title bar leaves it at Cancel.
		/// </summary>
		private MessageBoxResult Result = MessageBoxResult.Cancel;

		#endregion

		#region Constructors and Destructors

		/// <summary>
		/// Prevents a default instance of the <see cref="CustomMessageBox" /> class from being created.
		/// </summary>
		CustomMessageBox()
		{
			// The constructor is not public, so windows are only built through ShowWarn.
			this.InitializeComponent();
		}

		/// <summary>
		/// Initializes static members of the <see cref="CustomMessageBox" /> class.
		/// </summary>
		static CustomMessageBox()
		{
			// All four icons come from this one strip image, loaded once when the type is first
			// used.
			BitmapImage bitmapImage = new BitmapImage(new Uri("pack://application:,,,/WelviRel;component/Resources/Icons/MessageIcons.png"));

			
			// Tiles are 32 pixels wide and sit side by side, so tile n starts at x = 32 * n: info
			// at 0, warning at 32, error at 64, question at 96.
			InfoImage = new CroppedBitmap(bitmapImage, new Int32Rect(0, 0, 32, 32));
			WarningImage = new CroppedBitmap(bitmapImage, new Int32Rect(32, 0, 32, 32));
			ErrorImage = new CroppedBitmap(bitmapImage, new Int32Rect(64, 0, 32, 32));
			QuestionImage = new CroppedBitmap(bitmapImage, new Int32Rect(96, 0, 32, 32));
		}

		#endregion

		public bool IsChecked
		{
			get
			{
				// Returns false when CreateButtons ran without a check box, and also when the
				// box's nullable state is null.
				if (Checkbox == null)
					return false;

				if(Checkbox.IsChecked.HasValue)
					return Checkbox.IsChecked.Value;

				return false;
			}
		}
		#region Public Methods and Operators

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			// Escape closes the window without a button click, so Result stays Cancel.
			if (e.Key == Key.Escape)
			{
				this.Close();
			}
		}

		/// <summary>
		/// Shows the warn.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="title">The title.</param>
		/// <param name="showAgainVisible"></param>
		/// <param name="owner">Dialog owner</param>
		/// <returns>
		/// True if checkbox is checked.
		/// </returns>
		public static bool ShowWarn(string message, string title = "Synevan", bool showAgainVisible = true, Window owner = null)
		{
			// Without an explicit owner, the dialog is owned by the application's main window.
			if (owner == null)
				owner = Application.Current.MainWindow;

			BitmapSource image = GetImage(MessageBoxImage.Warning);

			var win = new CustomMessageBox
			{
				MessageIcon = { Source = image },
				Owner = owner,
				Title = title,
			};

			var regex = new Regex(@"(https)?(http)?:\/\/(www\.)?[-a-zA-Z0-9@:%._\+~#=]{2,256}\.[a-z]{2,6}\b([-a-zA-Z0-9@:%_\+.~#?&//=]*)");
			var matches = regex.Matches(message);

			if (matches.Count <= 0)
			{
				win.MessageText.Text = message;
			}
			else
			{
				int index = 0;
				// Seeding with one sample element gives a list typed to the anonymous type; Clear
				// then empties it.
				var items = new[] { new { Text = "", Link = false } }.ToList();
				items.Clear();
				for (int i = 0; i < matches.Count; i++)
				{
					var match = matches[i];

					items.Add(new{Text = message.Substring(index, match.Index - index), Link = false});
					items.Add(new { Text = match.Value, Link = true });

					// The trailing text after the last match is added only once, on the final
					// pass.
					if (i == matches.Count - 1)
						items.Add(new { Text = message.Substring(match.Index + match.Length), Link = false });

					index = match.Index + match.Length;
				}

				foreach (var item in items)
				{
					// Empty pieces, as when a message starts with a link or two links touch, are
					// skipped.
					if (string.IsNullOrEmpty(item.Text))
						continue;

					if (!item.Link)
					{
						win.MessageText.Inlines.Add(new Run(item.Text));
					}
					else
					{
						var hyperlink = new Hyperlink { NavigateUri = new Uri(item.Text), Inlines = {item.Text}};
						hyperlink.Click +=
							(e, eArgs) => Process.Start(new ProcessStartInfo(hyperlink.NavigateUri.AbsoluteUri));

						win.MessageText.Inlines.Add(hyperlink);
					}
				}
			}
				

			// Only an OK button is created; its click sets Result and closes the window.
			win.CreateButtons(MessageBoxButton.OK, showAgainVisible);
			
			win.ShowDialog();

			// Read after ShowDialog returns, so it reflects the check box's final state.
			return win.IsChecked;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Creates the buttons.
		/// </summary>
		/// <param name="buttons">The buttons.</param>
		/// <param name="createCheckbox">Show CheckBox with "Do not show this message again" caption</param>
		/// <param name="defaultButton">Set default MessageBoxResult button</param>
		private void CreateButtons(MessageBoxButton buttons, bool createCheckbox = false, 
			MessageBoxResult defaultButton = MessageBoxResult.Yes)
		{
			// Every button is docked right, so the first one added sits rightmost: for OKCancel
			// the window shows OK, then Cancel, from left to right.
			switch (buttons)
			{
				case MessageBoxButton.OK:
					this.AddButton("OK", MessageBoxResult.OK, defaultButton == MessageBoxResult.OK);
					break;
				case MessageBoxButton.OKCancel:
					this.AddButton("Cancel", MessageBoxResult.Cancel, defaultButton == MessageBoxResult.Cancel);
					this.AddButton("OK", MessageBoxResult.OK, defaultButton == MessageBoxResult.OK);
					break;
				case MessageBoxButton.YesNoCancel:
					this.AddButton("Cancel", MessageBoxResult.Cancel, defaultButton == MessageBoxResult.Cancel);
					this.AddButton("No", MessageBoxResult.No, defaultButton == MessageBoxResult.No);
					this.AddButton("Yes", MessageBoxResult.Yes, defaultButton == MessageBoxResult.Yes);
					break;
				case MessageBoxButton.YesNo:
					this.AddButton("No", MessageBoxResult.No, defaultButton == MessageBoxResult.No);
					this.AddButton("Yes", MessageBoxResult.Yes, defaultButton == MessageBoxResult.Yes);
					break;
			}

			// The check box is added after the buttons, so it becomes the last child that
			// LastChildFill stretches.
			if (createCheckbox)
				AddCheckbox();
		}

		/// <summary>
		/// Adds a button to the window.
		/// </summary>
		/// <param name="content">The content.</param>
		/// <param name="result">The result.</param>
		/// <param name="isDefault"></param>
		private void AddButton(string content, MessageBoxResult result, bool isDefault = false)
		{
			var button = new Button
			{
				Width = 70,
				Margin = new Thickness(3),
				VerticalAlignment = VerticalAlignment.Center,
				Content = content,
				IsDefault = isDefault,
			};

			button.SetValue(DockPanel.DockProperty, Dock.Right);
			button.Click += (a, b) =>
			{
				this.Result = result;
				this.Close();
			};
			this.ButtonStack.Children.Add(button);
		}

		private void AddCheckbox()
		{
			Checkbox = new CheckBox
			{
				Content = "Do not show this message again",
				VerticalAlignment = VerticalAlignment.Center
			};

			// LastChildFill makes this check box, the last child, take all the width left of the
			// buttons.
			ButtonStack.LastChildFill = true;
			ButtonStack.Children.Add(Checkbox);
		}

		/// <summary>
		/// Gets the image.
		/// </summary>
		/// <param name="image">The image.</param>
		/// <returns>BitmapSource.</returns>
		private static BitmapSource GetImage(MessageBoxImage image)
		{
			// Asterisk, Exclamation and Hand share values with Information, Warning and Error, so
			// these cases cover those names too.
			switch (image)
			{
				case MessageBoxImage.Asterisk:
					return InfoImage;
				case MessageBoxImage.Question:
					return QuestionImage;
				case MessageBoxImage.Exclamation:
					return WarningImage;
				case MessageBoxImage.Hand:
					return ErrorImage;
			}

			// None, and any value not listed, gives no image.
			return null;
		}

		#endregion
	}
}
