/*
 * InvokePropertyChanged raises PropertyChanged for the given property name; with no handler
 * subscribed it does nothing.
 */
using System.ComponentModel;

namespace Apm
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void InvokePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
