using System.ComponentModel;

namespace GateKeeper.Client.Windows.ViewModels
{
    /// <summary>
    /// Base of the client's view models: announces a changed property to the bound views.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
