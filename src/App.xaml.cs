using System.Windows;

namespace BluetoothReaderManagementTool
{
    public partial class App : Application
    {
    }
}
