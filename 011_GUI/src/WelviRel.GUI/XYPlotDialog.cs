/*
 * Window that plots one variable against another from the current stage's stochastic result block.
 * It offers every result set that has variables, and choosing a set fills the X and Y lists. Any
 * change of X, Y or the canvas size redraws the plot from scratch. When there is nothing to plot,
 * the choices are disabled and a message is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Synevan.App;
using Synevan.Data;

namespace WelviRel.GUI
{
	/// <summary>
	///  Plots the X-Y result curves of the current stage (result block <see cref="EResType.Stochastic"/>):
	///  the user picks the plot and its X and Y variables, Y is drawn against X.
	/// </summary>
	public class XYPlotDialog : Window
	{
		#region Fields
		/// <summary>
		/// Room around the plot area for the value and axis labels. The left margin is widest
		/// because it holds the rotated Y name and the Y range values.
		/// </summary>
		private const double MarginLeft = 80, MarginRight = 20, MarginTop = 16, MarginBottom = 44;
		private readonly ComboBox plotBox = new ComboBox { MinWidth = 160, Margin = new Thickness(4, 0, 12, 0) };
		private readonly ComboBox xBox = new ComboBox { MinWidth = 140, Margin = new Thickness(4, 0, 12, 0) };
		private readonly ComboBox yBox = new ComboBox { MinWidth = 140, Margin = new Thickness(4, 0, 0, 0) };
		private readonly Canvas plot = new Canvas { ClipToBounds = true, Background = Brushes.White };
		#endregion

		#region Construction
		public XYPlotDialog()
		{
			Title = "X-Y plots";
			Width = 720;
			Height = 540;
			MinWidth = 420;
			MinHeight = 320;
			ShowInTaskbar = false;
			// The main window becomes the owner only once it is loaded, since WPF does not accept
			// an unshown window as owner.
			if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded)
				Owner = Application.Current.MainWindow;

			var choices = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
			choices.Children.Add(new TextBlock { Text = "Plot:", VerticalAlignment = VerticalAlignment.Center });
			choices.Children.Add(plotBox);
			choices.Children.Add(new TextBlock { Text = "X:", VerticalAlignment = VerticalAlignment.Center });
			choices.Children.Add(xBox);
			choices.Children.Add(new TextBlock { Text = "Y:", VerticalAlignment = VerticalAlignment.Center });
			choices.Children.Add(yBox);
			DockPanel.SetDock(choices, Dock.Top);

			var closeButton = new Button { Content = "Close", IsCancel = true, IsDefault = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
			closeButton.Click += (sender, e) => Close();
			DockPanel.SetDock(closeButton, Dock.Bottom);

			var panel = new DockPanel { Margin = new Thickness(12) };
			panel.Children.Add(choices);
			panel.Children.Add(closeButton);
			// Added last, so the bordered plot canvas fills the space between the choices and the
			// Close button.
			panel.Children.Add(new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = plot });
			Content = panel;

			plotBox.SelectionChanged += (sender, e) => FillVariables();
			xBox.SelectionChanged += (sender, e) => Draw();
			yBox.SelectionChanged += (sender, e) => Draw();
			// Resizing redraws, because Draw scales to the canvas's current ActualWidth and
			// ActualHeight.
			plot.SizeChanged += (sender, e) => Draw();

			ResultBlock block = null;
			var stage = SynevanAppContext.Current?.CurrentCanvas?.Stage;
			if (stage != null && stage.Result != null)
				stage.Result.TryGetValue(EResType.Stochastic, out block);
			var sets = block == null ? new List<ResultSet>() : block.ResultSets.Values.Where(s => s.Variables.Count > 0).ToList();
			if (sets.Count == 0)
			{
				choices.IsEnabled = false;
				plot.Children.Add(new TextBlock { Text = "There is nothing to plot: the current stage has no X-Y results.", Margin = new Thickness(12) });
				// The method returns before any ItemsSource is set, so none of the selection
				// handlers ever fire.
				return;
			}
			plotBox.ItemsSource = sets;
			// Selecting the first set raises SelectionChanged, which fills the variables and
			// draws.
			plotBox.SelectedIndex = 0;
		}
		#endregion

		#region Methods
		/// <summary>
		///  Lists the variables of the chosen plot; X is the first, Y the second (or the first when there is one).
		/// </summary>
		private void FillVariables()
		{
			var set = plotBox.SelectedItem as ResultSet;
			// Variables are ordered by their dictionary key, which fixes which variable becomes X
			// and which becomes Y.
			var variables = set == null ? new List<ResultVariable>() : set.Variables.OrderBy(v => v.Key).Select(v => v.Value).ToList();
			xBox.ItemsSource = variables;
			yBox.ItemsSource = variables;
			xBox.SelectedIndex = variables.Count > 0 ? 0 : -1;
			// With a single variable, Y is the same as X.
			yBox.SelectedIndex = variables.Count > 1 ? 1 : xBox.SelectedIndex;
			Draw();
		}

		/// <summary>
		///  Draws the axes, their ranges and names, and the chosen Y against X as a polyline; pairs with a NaN or infinite value are left out.
		/// </summary>
		private void Draw()
		{
			var xVar = xBox.SelectedItem as ResultVariable;
			var yVar = yBox.SelectedItem as ResultVariable;
			// Draw also runs while the lists are still being filled. It waits until both X and Y
			// are chosen.
			if (xVar == null || yVar == null)
				return;
			plot.Children.Clear();

			double[] xs = xVar.Values ?? new double[0], ys = yVar.Values ?? new double[0];
			// X and Y are paired by index up to the shorter array, so extra values of the longer
			// one are ignored.
			var points = Enumerable.Range(0, Math.Min(xs.Length, ys.Length)).Select(i => new Point(xs[i], ys[i]))
				.Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y)).ToList();
			double width = plot.ActualWidth - MarginLeft - MarginRight, height = plot.ActualHeight - MarginTop - MarginBottom;
			// The canvas must be larger than the margins. Before layout its ActualWidth is 0, so
			// nothing is drawn.
			if (width <= 0 || height <= 0)
				return;

			// Canvas y grows downward, so the axis origin is at the bottom-left of the plot area.
			double left = MarginLeft, bottom = MarginTop + height;
			AddLine(left, MarginTop, left, bottom, Brushes.Black);
			AddLine(left, bottom, left + width, bottom, Brushes.Black);
			AddText(Label(xVar), left + width / 2, bottom + 22, 0.5, 0, FontWeights.SemiBold);
			AddText(Label(yVar), 4, MarginTop + height / 2, 0, 0.5, FontWeights.SemiBold, new RotateTransform(-90));

			if (points.Count == 0)
			{
				AddText("No values to plot.", left + width / 2, MarginTop + height / 2, 0.5, 0.5, FontWeights.Normal);
				return;
			}

			double xMin = points.Min(p => p.X), xMax = points.Max(p => p.X), yMin = points.Min(p => p.Y), yMax = points.Max(p => p.Y);
			AddText(Format(xMin), left, bottom + 3, 0, 0, FontWeights.Normal);
			AddText(Format(xMax), left + width, bottom + 3, 1, 0, FontWeights.Normal);
			AddText(Format(yMin), left - 4, bottom, 1, 1, FontWeights.Normal);
			AddText(Format(yMax), left - 4, MarginTop, 1, 0, FontWeights.Normal);

			// A zero range is replaced by 1 to avoid dividing by zero. A constant series is then
			// drawn along the bottom or left edge.
			double xRange = xMax > xMin ? xMax - xMin : 1, yRange = yMax > yMin ? yMax - yMin : 1;
			var line = new Polyline { Stroke = Brushes.Blue, StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round };
			foreach (var p in points)
				line.Points.Add(new Point(left + (p.X - xMin) / xRange * width, bottom - (p.Y - yMin) / yRange * height));
			plot.Children.Add(line);
		}

		private void AddLine(double x1, double y1, double x2, double y2, Brush brush)
		{
			plot.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = 1 });
		}

		/// <summary>
		///  Places a text at (x, y), shifted back by alignX/alignY of its own width/height (0.5 centres it).
		/// </summary>
		private void AddText(string text, double x, double y, double alignX, double alignY, FontWeight weight, Transform layout = null)
		{
			var block = new TextBlock { Text = text, FontWeight = weight, LayoutTransform = layout ?? Transform.Identity };
			plot.Children.Add(block);
			// The block is measured first so its desired size is known. That size is then used to
			// shift it by the alignment fractions.
			block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			// The left edge is clamped at 0 so right-aligned Y values never start outside the
			// canvas.
			Canvas.SetLeft(block, Math.Max(0, x - alignX * block.DesiredSize.Width));
			Canvas.SetTop(block, y - alignY * block.DesiredSize.Height);
		}

		/// <summary>
		///  Name and units of a variable; the analysis keeps the units in <see cref="ResultVariable.Category"/> when <see cref="ResultVariable.Units"/> is empty.
		/// </summary>
		private static string Label(ResultVariable variable)
		{
			// Blank Units fall back to Category, and surrounding whitespace is trimmed.
			string units = (string.IsNullOrWhiteSpace(variable.Units) ? variable.Category : variable.Units)?.Trim();
			if (string.IsNullOrEmpty(units))
				return variable.Name;
			// Units already in brackets are kept as they are, and others are wrapped. Example:
			// "kN" gives "Force [kN]", while "(m)" gives "Depth (m)".
			return variable.Name + (units.StartsWith("(") || units.StartsWith("[") ? " " + units : " [" + units + "]");
		}

		private static string Format(double value)
		{
			// Five significant digits in invariant culture. For example, 1234567 becomes
			// "1.2346E+06" and 0.5 stays "0.5".
			return value.ToString("G5", CultureInfo.InvariantCulture);
		}
		#endregion
	}
}
