// Stand-in for ResizingPanel and Resizer of AvalonDock 1.x, outside code that no registry serves.
// It holds only the members the project calls: a panel that lays out its children side by side,
// sized by the attached ResizeWidth/ResizeHeight, with a draggable Resizer between each two of them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AvalonDock
{
    /// <summary>The draggable bar that a ResizingPanel keeps between two neighbouring children.</summary>
    public class Resizer : Thumb
    {
        internal const double Thickness = 6;

        private static readonly ControlTemplate FlatTemplate = MakeTemplate();

        public Resizer()
        {
            Template = FlatTemplate;
            Background = System.Windows.Media.Brushes.Transparent;
            Focusable = false;
        }

        private static ControlTemplate MakeTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            var template = new ControlTemplate(typeof(Resizer)) { VisualTree = border };
            template.Seal();
            return template;
        }
    }

    /// <summary>Lays out its non-Resizer children side by side along Orientation.</summary>
    public class ResizingPanel : Panel
    {
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
            "Orientation", typeof(Orientation), typeof(ResizingPanel),
            new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsMeasure, OnOrientationChanged));

        public static readonly DependencyProperty ResizeWidthProperty = DependencyProperty.RegisterAttached(
            "ResizeWidth", typeof(GridLength), typeof(ResizingPanel),
            new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        public static readonly DependencyProperty ResizeHeightProperty = DependencyProperty.RegisterAttached(
            "ResizeHeight", typeof(GridLength), typeof(ResizingPanel),
            new FrameworkPropertyMetadata(new GridLength(1, GridUnitType.Star), FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        private bool updatingResizers;

        public ResizingPanel()
        {
            AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(OnResizerDragDelta));
        }

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public static GridLength GetResizeWidth(DependencyObject element)
        {
            return (GridLength)element.GetValue(ResizeWidthProperty);
        }

        public static void SetResizeWidth(DependencyObject element, GridLength value)
        {
            element.SetValue(ResizeWidthProperty, value);
        }

        public static GridLength GetResizeHeight(DependencyObject element)
        {
            return (GridLength)element.GetValue(ResizeHeightProperty);
        }

        public static void SetResizeHeight(DependencyObject element, GridLength value)
        {
            element.SetValue(ResizeHeightProperty, value);
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            UpdateResizers();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            UpdateResizers();
            bool horizontal = Orientation == Orientation.Horizontal;
            double along = horizontal ? availableSize.Width : availableSize.Height;
            double cross = horizontal ? availableSize.Height : availableSize.Width;
            var sizes = Allocate(along);
            double total = 0, maxCross = 0;
            for (int i = 0; i < Children.Count; i++)
            {
                var child = Children[i];
                double size = double.IsNaN(sizes[i]) ? double.PositiveInfinity : sizes[i];
                child.Measure(horizontal ? new Size(size, cross) : new Size(cross, size));
                double desiredAlong = horizontal ? child.DesiredSize.Width : child.DesiredSize.Height;
                total += double.IsNaN(sizes[i]) ? desiredAlong : sizes[i];
                maxCross = Math.Max(maxCross, horizontal ? child.DesiredSize.Height : child.DesiredSize.Width);
            }
            if (!double.IsInfinity(along))
            {
                total = Math.Min(total, along);
            }
            return horizontal ? new Size(total, maxCross) : new Size(maxCross, total);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            bool horizontal = Orientation == Orientation.Horizontal;
            var sizes = Allocate(horizontal ? finalSize.Width : finalSize.Height);
            double offset = 0;
            for (int i = 0; i < Children.Count; i++)
            {
                var child = Children[i];
                double size = double.IsNaN(sizes[i]) ? (horizontal ? child.DesiredSize.Width : child.DesiredSize.Height) : sizes[i];
                child.Arrange(horizontal ? new Rect(offset, 0, size, finalSize.Height) : new Rect(0, offset, finalSize.Width, size));
                offset += size;
            }
            return finalSize;
        }

        /// <summary>
        /// The size of each child along Orientation: Resizers get their thickness, absolute lengths their
        /// value, star (and auto) lengths share the rest by weight; no child gets less than its minimum.
        /// NaN means "as desired" (stars when the space is unbounded).
        /// </summary>
        private double[] Allocate(double along)
        {
            int count = Children.Count;
            var sizes = new double[count];
            var stars = new List<int>();
            double used = 0;
            for (int i = 0; i < count; i++)
            {
                var child = Children[i];
                if (child.Visibility == Visibility.Collapsed)
                {
                    sizes[i] = 0;
                    continue;
                }
                if (child is Resizer)
                {
                    sizes[i] = Resizer.Thickness;
                }
                else
                {
                    var length = LengthOf(child);
                    if (length.IsAbsolute)
                    {
                        sizes[i] = Math.Max(length.Value, MinOf(child));
                    }
                    else
                    {
                        stars.Add(i);
                        continue;
                    }
                }
                used += sizes[i];
            }
            if (double.IsInfinity(along))
            {
                foreach (int i in stars)
                {
                    sizes[i] = double.NaN;
                }
                return sizes;
            }
            // share the rest by weight; a star child below its minimum gets the minimum and leaves the pool
            double rest = Math.Max(0, along - used);
            bool changed = true;
            while (changed && stars.Count > 0)
            {
                changed = false;
                double weights = stars.Sum(i => Weight(Children[i]));
                foreach (int i in stars.ToList())
                {
                    double share = weights > 0 ? rest * Weight(Children[i]) / weights : 0;
                    double min = MinOf(Children[i]);
                    if (share < min)
                    {
                        sizes[i] = min;
                        rest = Math.Max(0, rest - min);
                        stars.Remove(i);
                        changed = true;
                        break;
                    }
                    sizes[i] = share;
                }
            }
            return sizes;
        }

        private GridLength LengthOf(UIElement child)
        {
            return Orientation == Orientation.Horizontal ? GetResizeWidth(child) : GetResizeHeight(child);
        }

        private void SetLengthOf(UIElement child, GridLength value)
        {
            if (Orientation == Orientation.Horizontal)
            {
                SetResizeWidth(child, value);
            }
            else
            {
                SetResizeHeight(child, value);
            }
        }

        private double Weight(UIElement child)
        {
            var length = LengthOf(child);
            return length.IsStar ? length.Value : 1;
        }

        private double MinOf(UIElement child)
        {
            var element = child as FrameworkElement;
            if (element == null)
            {
                return 0;
            }
            return Orientation == Orientation.Horizontal ? element.MinWidth : element.MinHeight;
        }

        private double ActualAlong(UIElement child)
        {
            return Orientation == Orientation.Horizontal ? child.RenderSize.Width : child.RenderSize.Height;
        }

        /// <summary>Moving a Resizer grows one neighbour and shrinks the other, within their minimums.</summary>
        private void OnResizerDragDelta(object sender, DragDeltaEventArgs e)
        {
            var resizer = e.OriginalSource as Resizer;
            int index = resizer != null ? Children.IndexOf(resizer) : -1;
            if (index <= 0 || index >= Children.Count - 1)
            {
                return;
            }
            e.Handled = true;
            var before = Children[index - 1];
            var after = Children[index + 1];
            double sizeBefore = ActualAlong(before), sizeAfter = ActualAlong(after);
            double delta = Orientation == Orientation.Horizontal ? e.HorizontalChange : e.VerticalChange;
            delta = Math.Max(delta, MinOf(before) - sizeBefore);
            delta = Math.Min(delta, sizeAfter - MinOf(after));
            if (delta == 0)
            {
                return;
            }
            Resize(before, sizeBefore, sizeBefore + delta);
            Resize(after, sizeAfter, sizeAfter - delta);
        }

        private void Resize(UIElement child, double oldSize, double newSize)
        {
            var length = LengthOf(child);
            if (length.IsAbsolute)
            {
                SetLengthOf(child, new GridLength(newSize));
            }
            else if (oldSize > 0)
            {
                double weight = length.IsStar ? length.Value : 1;
                SetLengthOf(child, new GridLength(Math.Max(0, weight * newSize / oldSize), GridUnitType.Star));
            }
        }

        /// <summary>Keeps exactly one Resizer between each two neighbouring children, none at the ends.</summary>
        private void UpdateResizers()
        {
            if (updatingResizers)
            {
                return;
            }
            updatingResizers = true;
            try
            {
                for (int i = Children.Count - 1; i >= 0; i--)
                {
                    if (Children[i] is Resizer && (i == 0 || i == Children.Count - 1 || Children[i - 1] is Resizer))
                    {
                        Children.RemoveAt(i);
                    }
                }
                for (int i = Children.Count - 1; i > 0; i--)
                {
                    if (!(Children[i] is Resizer) && !(Children[i - 1] is Resizer))
                    {
                        Children.Insert(i, new Resizer { Cursor = CursorFor(Orientation) });
                    }
                }
            }
            finally
            {
                updatingResizers = false;
            }
        }

        private static Cursor CursorFor(Orientation orientation)
        {
            return orientation == Orientation.Horizontal ? Cursors.SizeWE : Cursors.SizeNS;
        }

        private static void OnOrientationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (ResizingPanel)d;
            foreach (var resizer in panel.Children.OfType<Resizer>())
            {
                resizer.Cursor = CursorFor(panel.Orientation);
            }
        }
    }
}
