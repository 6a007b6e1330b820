/*
 * Shows cursor data in a panel that ignores mouse hits: a label and two text boxes that show an
 * absolute point, a point relative to an optional reference, or one scalar for radius, scale or
 * rotation. InputType and EnforceAbsolute choose the mode, and their change callbacks run
 * UpdateLabels. UpdateLabels sets the caption and the visibility of TextY, then calls UpdateFields
 * to write the numbers. DontUpdateTexts guards those writes, so only typing raises the bubbling
 * TextChanged event. Key handling on both boxes keeps Tab between them and lets Space switch
 * between absolute and relative entry.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Synevan.Localize.Resources;
using Synevan.Numeric;
using Synevan.Data;

namespace ZalmeRel
{
    /// <summary>
    /// Interaction logic for CursorControl.xaml
    /// </summary>
    public sealed partial class CursorControl : UserControl
    {

        #region Dependency Properties

        /// <summary>
        /// Defaults to Absolute. The callback refreshes the label and fields and records the last
        /// absolute or relative choice.
        /// </summary>
        public static readonly DependencyProperty InputTypeProperty = DependencyProperty.Register("InputType",
                                                                                                  typeof (EInputType),
                                                                                                  typeof (CursorControl),
                                                                                                  new PropertyMetadata
                                                                                                      (EInputType.
                                                                                                           Absolute,
                                                                                                       OnInputTypeChanged));

        /// <summary>
        /// Defaults to true, so the control shows absolute coordinates until a Reference is set,
        /// whatever InputType says.
        /// </summary>
        public static readonly DependencyProperty EnforceAbsoluteProperty =
            DependencyProperty.Register("EnforceAbsolute",
                                        typeof (bool),
                                        typeof (CursorControl),
                                        new PropertyMetadata(true,
                                                             OnEnforceAbsoluteChanged));

        /// <summary>
        /// Has no change callback, so setting it does not refresh the label or fields.
        /// </summary>
        public static readonly DependencyProperty ToolDescriptionProperty =
            DependencyProperty.Register("ToolDescription",
                                        typeof (String),
                                        typeof (CursorControl),
                                        new PropertyMetadata(null));

        /// <summary>
        /// Bubbles, so ancestors can handle it. Text_TextChanged raises it only when
        /// DontUpdateTexts is false.
        /// </summary>
        public static readonly RoutedEvent TextChangedEvent = EventManager.RegisterRoutedEvent("TextChanged",
                                                                                               RoutingStrategy.
                                                                                                   Bubble,
                                                                                               typeof (
                                                                                                       RoutedEventHandler
                                                                                                   ),
                                                                                               typeof (CursorControl));

        #endregion

        #region Fields

        /// <summary>
        /// A Point struct field, which lets UpdateAbsolutePosition change X and Y in place.
        /// </summary>
        private Point _AbsolutePosition;

        private double _scalar;
        /// <summary>
        /// True only while UpdateFields writes the text boxes.
        /// </summary>
        private bool DontUpdateTexts;
        /// <summary>
        /// Null means there is no reference, and relative mode then falls back to absolute display.
        /// </summary>
        private Point? _Reference;

        #endregion

        #region Ctor

        public CursorControl()
        {
            InitializeComponent();
            // Mouse hits pass through to the elements beneath. The text boxes get focus only
            // through FocusX and FocusY.
            IsHitTestVisible = false;
            // Starts as Relative while InputType defaults to Absolute. The callback does not run
            // for the default value, so this holds until InputType is first set to Absolute or
            // Relative.
            LastAbsoluteOrRelative = EInputType.Relative;
            TextX.TextChanged += Text_TextChanged;
            TextY.TextChanged += Text_TextChanged;
            // PreviewKeyDown catches Tab, Space and Escape before the TextBox acts on them, so a
            // Space is never typed into a box.
            TextX.PreviewKeyDown += Text_KeyDown;
            TextY.PreviewKeyDown += Text_KeyDown;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Selects everything first so the next keystroke replaces the whole value.
        /// </summary>
        public void FocusX()
        {
            TextX.SelectAll();
            TextX.Focus();
        }

        public void FocusY()
        {
            TextY.SelectAll();
            TextY.Focus();
        }

        /// <summary>
        /// Sets the field without calling UpdateFields. Unlike the AbsolutePosition setter, the
        /// text boxes keep their old numbers until a later refresh.
        /// </summary>
        public void UpdateAbsolutePosition(double x, double y)
        {
            _AbsolutePosition.X = x;
            _AbsolutePosition.Y = y;
        }

        /// <summary>
        /// Like UpdateAbsolutePosition, this stores the value without refreshing the text; the
        /// Scalar setter does refresh.
        /// </summary>
        public void UpdateScalar(double s)
        {
            _scalar = s;
        }

        public event RoutedEventHandler TextChanged
        {
            add { AddHandler(TextChangedEvent, value); }
            remove { RemoveHandler(TextChangedEvent, value); }
        }

        void OnTextChanged()
        {
            RaiseEvent(new RoutedEventArgs(TextChangedEvent, this));
        }

        private void UpdateLabels()
        {
            // Works out the mode to show. For example, InputType Relative with EnforceAbsolute
            // false and Reference null gives Absolute. UpdateFields repeats the same test, so the
            // caption and the numbers agree.
            var type = (EnforceAbsolute || (InputType == EInputType.Relative && !Reference.HasValue))
                            ? EInputType.Absolute
                            : InputType;

            switch (type)
            {
                case EInputType.Absolute:
                    Label.Text = Apl.Cur_Position;
                    TextY.Visibility = Visibility.Visible;
                    break;
                case EInputType.Relative:
                    Label.Text = Apl.Cur_RelativePosition;
                    TextY.Visibility = Visibility.Visible;
                    break;
                case EInputType.Radius:
                    Label.Text = Apl.Cur_Radius;
                    // Hidden keeps the box's layout space, so switching modes does not resize the
                    // control.
                    TextY.Visibility = Visibility.Hidden;
                    break;
                case EInputType.Scale:
                    Label.Text = Apl.Cur_Scale;
                    TextY.Visibility = Visibility.Hidden;
                    break;
                case EInputType.Rotation:
                    Label.Text = Apl.Cur_Angle;
                    TextY.Visibility = Visibility.Hidden;
                    break;
            }
            UpdateFields();
        }

        private void UpdateFields()
        {
            // Setting Text raises TextChanged at once, and this flag makes Text_TextChanged return
            // before raising the routed event.
            DontUpdateTexts = true;
            // Read before Text is replaced, because replacing the text changes the selection.
            var xSel = TextX.SelectionLength;
            var ySel = TextY.SelectionLength;

            var type = (EnforceAbsolute || (InputType == EInputType.Relative && !Reference.HasValue))
                            ? EInputType.Absolute
                            : InputType;
            switch (type)
            {
                case EInputType.Absolute:
                    TextX.Text = _AbsolutePosition.X.ToRoundedString();
                    TextY.Text = _AbsolutePosition.Y.ToRoundedString();
                    break;
                case EInputType.Relative:
                    TextX.Text = RelativePosition.X.ToRoundedString();
                    TextY.Text = RelativePosition.Y.ToRoundedString();
                    break;
                case EInputType.Radius:
                case EInputType.Scale:
                case EInputType.Rotation:
                    // Writes only the X box, for example 1.5 as "1.50". TextY keeps its old text
                    // but is hidden by UpdateLabels.
                    TextX.Text = Scalar.ToString("F2");
                    break;
            }

            // A selection of two or more characters, such as the select-all from FocusX, comes
            // back as select-all, so typing still overwrites. A caret or one selected character is
            // not restored.
            if (xSel > 1)
                TextX.SelectAll();
            if (ySel > 1)
                TextY.SelectAll();

            DontUpdateTexts = false;
        }

        void Text_KeyDown(object sender, KeyEventArgs e)
        {
            // Marks the key handled up front. The default branch clears this so ordinary keys
            // still reach the TextBox.
            e.Handled = true;
            switch (e.Key)
            {
                case Key.Tab:
                    // In scalar modes only X is visible, so Tab keeps returning to X. In
                    // coordinate modes it alternates X, Y, X. This tests the raw InputType, not
                    // the mode shown.
                    if (TextY.IsKeyboardFocused ||
                        InputType == EInputType.Radius ||
                        InputType == EInputType.Scale ||
                        InputType == EInputType.Rotation)
                        FocusX();
                    else if (TextX.IsKeyboardFocused)
                        FocusY();
                    break;
                case Key.Space:
                    // Tests the raw InputType, so with EnforceAbsolute true, Space still flips
                    // InputType while the display stays absolute.
                    if (InputType == EInputType.Absolute || InputType == EInputType.Relative)
                    {
                        // The setter runs OnInputTypeChanged, which refreshes labels and fields
                        // and updates LastAbsoluteOrRelative before the next call writes the
                        // fields again.
                        InputType = InputType == EInputType.Absolute ? EInputType.Relative : EInputType.Absolute;
                        UpdateFields();
                    }
                    break;
                // Returns to X with the text selected.
                case Key.Escape:
                    FocusX();
                    break;
                default:
                    e.Handled = false;
                    break;
            }
        }

        void Text_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DontUpdateTexts) 
                return;
            OnTextChanged();
        }

        #endregion

        #region Properties

        public EInputType InputType
        {
            get { return (EInputType)GetValue(InputTypeProperty); }
            set { SetValue(InputTypeProperty, value); }
        }

        public bool EnforceAbsolute
        {
            get { return (bool)GetValue(EnforceAbsoluteProperty); }
            set { SetValue(EnforceAbsoluteProperty, value); }
        }

        public String ToolDescription
        {
            get { return (String) GetValue(ToolDescriptionProperty); }
            set { SetValue(ToolDescriptionProperty, value); }
        }

        public Point AbsolutePosition
        {
            get { return _AbsolutePosition; }
            set
            {
                _AbsolutePosition = value;
                UpdateFields();
            }
        }

        public Point RelativePosition
        {
            get
            {
                if (Reference.HasValue)
                {
                    // Point minus Point gives a Vector, which is copied back into a Point. For
                    // example, (10,5) minus (4,7) is (6,-2).
                    var rel = _AbsolutePosition - Reference.Value;
                    return new Point(rel.X, rel.Y);
                }
                // Gives (0,0) when there is no reference.
                return new Point();
            }
        }

        public double Scalar
        {
            get { return _scalar; }
            set
            {
                _scalar = value;
                UpdateFields();
            }
        }

        public Point? Reference
        {
            get { return _Reference; }
            set
            {
                _Reference = value;
                // Clearing EnforceAbsolute refreshes labels only if it was true, since the
                // callback runs only on a real change. Setting null leaves EnforceAbsolute as it
                // is and does not refresh the display.
                if (value.HasValue)
                    EnforceAbsolute = false;
            }
        }

        /// <summary>
        /// Holds the last Absolute or Relative value given to InputType. It does not change while
        /// InputType is Radius, Scale or Rotation.
        /// </summary>
        public EInputType LastAbsoluteOrRelative { get; private set; }

        #endregion

        #region Callbacks

        private static void OnInputTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (CursorControl)d;
            c.UpdateLabels();
            // NewValue is a boxed enum, and Equals compares it by value with the named members.
            if (e.NewValue.Equals(EInputType.Absolute) || e.NewValue.Equals(EInputType.Relative))
                c.LastAbsoluteOrRelative = (EInputType)e.NewValue;
        }

        /// <summary>
        /// Runs only when the value really changes. A real change refreshes both the caption and
        /// the numbers for the new mode.
        /// </summary>
        private static void OnEnforceAbsoluteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (CursorControl)d;
            c.UpdateLabels();
        }

        #endregion

    }
}
