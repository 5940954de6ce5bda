using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Docker.WPF
{
    /// <summary>
    /// A view model that tells its views when a property changes.
    /// </summary>
    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
