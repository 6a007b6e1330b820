// Stand-in for the panes, floating windows and DockingManager of AvalonDock 1.x, outside code that no
// registry serves. It holds only the members the project calls: panes are tab controls, and the
// manager finds them by walking its logical content tree.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AvalonDock
{
    /// <summary>A tab control of ManagedContent items; SelectedItem is the selected content.</summary>
    public abstract class Pane : TabControl
    {
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            foreach (var content in e.RemovedItems.OfType<ManagedContent>().Concat(e.AddedItems.OfType<ManagedContent>()))
            {
                content.RaiseIsActiveContentChanged();
            }
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            if (e.NewItems != null)
            {
                foreach (var content in e.NewItems.OfType<ManagedContent>())
                {
                    content.FindManager();
                }
            }
        }
    }

    /// <summary>The pane that holds the documents.</summary>
    public class DocumentPane : Pane
    {
    }

    /// <summary>A pane of tool contents, tabs at the bottom.</summary>
    public class DockablePane : Pane
    {
        public DockablePane()
        {
            TabStripPlacement = Dock.Bottom;
        }
    }

    /// <summary>A window that shows one DockableContent outside the main window.</summary>
    public class FloatingWindow : Window
    {
        private readonly ManagedContent content;
        private readonly Pane homePane;
        private readonly int homeIndex;

        internal FloatingWindow(DockingManager manager, DockableContent content, Pane homePane, int homeIndex, bool dockableWindow)
        {
            Manager = manager;
            this.content = content;
            this.homePane = homePane;
            this.homeIndex = homeIndex;
            Title = content.Title;
            WindowStyle = dockableWindow ? WindowStyle.ToolWindow : WindowStyle.SingleBorderWindow;
            ShowInTaskbar = false;
            Width = 300;
            Height = 400;
            Pane = new DockablePane();
            Pane.Items.Add(content);
            Content = Pane;
            if (manager != null)
            {
                var owner = Window.GetWindow(manager);
                if (owner != null && PresentationSource.FromVisual(owner) != null)
                {
                    Owner = owner;
                }
                manager.floatingWindows.Add(this);
            }
        }

        /// <summary>The DockingManager that lists this window.</summary>
        public DockingManager Manager { get; private set; }

        /// <summary>The pane inside this window.</summary>
        public DockablePane Pane { get; private set; }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Pane.Items.Remove(content);
            Content = null;
            Pane target = homePane;
            if (target == null || (Manager != null && !Manager.Panes().Contains(target)))
            {
                target = Manager != null ? Manager.Panes().OfType<DockablePane>().FirstOrDefault() : null;
            }
            if (target != null)
            {
                target.Items.Insert(Math.Max(0, Math.Min(homeIndex, target.Items.Count)), content);
                target.SelectedItem = content;
            }
            if (Manager != null)
            {
                Manager.floatingWindows.Remove(this);
            }
        }
    }

    /// <summary>The root of the docking layout; its Content holds ResizingPanels and panes.</summary>
    public class DockingManager : ContentControl
    {
        internal readonly List<FloatingWindow> floatingWindows = new List<FloatingWindow>();

        /// <summary>All documents of all DocumentPanes under this manager.</summary>
        public IEnumerable<DocumentContent> Documents
        {
            get { return Panes().OfType<DocumentPane>().SelectMany(p => p.Items.OfType<DocumentContent>()).ToList(); }
        }

        /// <summary>The selected document of the first DocumentPane that has one; null if none.</summary>
        public DocumentContent ActiveDocument
        {
            get { return Panes().OfType<DocumentPane>().Select(p => p.SelectedItem as DocumentContent).FirstOrDefault(d => d != null); }
        }

        /// <summary>All DockableContents, docked or floating.</summary>
        public IEnumerable<DockableContent> DockableContents
        {
            get
            {
                var panes = Panes().Concat(floatingWindows.Select(w => (Pane)w.Pane));
                return panes.SelectMany(p => p.Items.OfType<DockableContent>()).ToList();
            }
        }

        /// <summary>The open floating windows.</summary>
        public IEnumerable<FloatingWindow> FloatingWindows
        {
            get { return floatingWindows.ToList(); }
        }

        /// <summary>The panes docked under this manager, found in its logical tree (not inside panes).</summary>
        internal List<Pane> Panes()
        {
            var found = new List<Pane>();
            var pending = new Stack<DependencyObject>();
            pending.Push(this);
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                var pane = node as Pane;
                if (pane != null)
                {
                    found.Add(pane);
                    continue;
                }
                var children = LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>().ToList();
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    pending.Push(children[i]);
                }
            }
            return found;
        }
    }
}
