using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Synevan.Shared
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the calling property.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
