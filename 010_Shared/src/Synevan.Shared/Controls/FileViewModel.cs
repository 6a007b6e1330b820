using System;
using System.IO;

namespace Synevan.Shared.Controls
{
    /// <summary>
    /// An entry of the welcome window's lists: a sample, a recent file or a command. Selecting it runs its action.
    /// </summary>
    public class FileViewModel : ViewModel
    {
        private readonly Action open;
        private bool isSelected;

        public FileViewModel(string name, Action open = null, string title = null)
        {
            Name = name;
            Title = title ?? Path.GetFileNameWithoutExtension(name);
            this.open = open;
        }

        public string Name { get; private set; }
        public string Title { get; private set; }
        public bool Visible { get; set; } = true;
        public bool IsDetachable { get; set; }
        public object ImagePath { get; set; }
        public object Image => new { ByDefinition = ImagePath };

        /// <summary>A file entry whose file is gone.</summary>
        public bool Broken => open != null && Path.IsPathRooted(Name) && !File.Exists(Name);

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                RaisePropertyChanged();
                // after the click (the binding would swallow an error), unselected so that a second click runs it again
                if (value && open != null && !Broken)
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => { IsSelected = false; open(); }));
            }
        }
    }
}
