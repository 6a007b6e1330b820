// Stand-in for the contents of AvalonDock 1.x (ManagedContent, DocumentContent, DockableContent),
// outside code that no registry serves. It holds only the members the project calls: a content is
// a tab of its pane, documents are tabs of a DocumentPane, tool panes are tabs of a DockablePane.
using System;
using System.Windows;
using System.Windows.Controls;

namespace AvalonDock
{
    /// <summary>A tab held by a Pane; its Title is shown as the tab header.</summary>
    public abstract class ManagedContent : TabItem
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(ManagedContent), new FrameworkPropertyMetadata(null, OnTitleChanged));

        /// <summary>Raised when this content becomes, or stops being, the selected content of its pane.</summary>
        public event EventHandler IsActiveContentChanged;

        internal DockingManager LastManager;

        protected ManagedContent()
        {
            Loaded += (s, e) => FindManager();
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>The pane that holds this content, or null.</summary>
        public Pane ContainerPane
        {
            get { return ItemsControl.ItemsControlFromItemContainer(this) as Pane; }
        }

        /// <summary>Selects this content in its pane and gives it the focus.</summary>
        public void Activate()
        {
            var pane = ContainerPane;
            if (pane != null)
            {
                pane.SelectedItem = this;
            }
            Focus();
        }

        /// <summary>The DockingManager this content is (or was last) under.</summary>
        internal DockingManager FindManager()
        {
            DependencyObject node = this;
            while (node != null)
            {
                var manager = node as DockingManager;
                var floating = node as FloatingWindow;
                if (floating != null)
                {
                    manager = floating.Manager;
                }
                if (manager != null)
                {
                    LastManager = manager;
                    break;
                }
                node = LogicalTreeHelper.GetParent(node);
            }
            return LastManager;
        }

        internal void RaiseIsActiveContentChanged()
        {
            var handler = IsActiveContentChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ManagedContent)d).Header = e.NewValue;
        }
    }

    /// <summary>A document: a tab of a DocumentPane.</summary>
    public class DocumentContent : ManagedContent
    {
    }

    /// <summary>A tool content: a tab of a DockablePane, which can also float in its own window.</summary>
    public class DockableContent : ManagedContent
    {
        /// <summary>
        /// Takes this content out of its pane and shows it in a floating window. Closing the window puts
        /// it back into the pane it came from (or the manager's first DockablePane).
        /// </summary>
        public void ShowAsFloatingWindow(bool dockableWindow)
        {
            var pane = ContainerPane;
            var current = pane != null ? LogicalTreeHelper.GetParent(pane) as FloatingWindow : null;
            if (current != null)
            {
                current.Activate();
                return;
            }
            var manager = FindManager();
            int index = -1;
            if (pane != null)
            {
                index = pane.Items.IndexOf(this);
                pane.Items.Remove(this);
            }
            var window = new FloatingWindow(manager, this, pane, index, dockableWindow);
            window.Show();
        }
    }
}
