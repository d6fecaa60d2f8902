/*
 * Lets derived view models raise PropertyChanged for one named property; with no subscriber the
 * null-conditional call raises nothing.
 */
using System.ComponentModel;

namespace BluetoothReaderManagementTool.ViewModel
{
    public class BaseClassPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
