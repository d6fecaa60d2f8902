/*
 * Code-behind for the main window. It takes the view model that the XAML assigns as DataContext
 * and appends the application version to the title. It also forwards DataGrid row selection
 * changes, so each reader's Selected flag follows the rows the user has picked.
 */
using BluetoothReaderManagementTool.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace BluetoothReaderManagementTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel vm;
        public MainWindow()
        {
            InitializeComponent();
            // The cast expects the XAML to set a MainViewModel as DataContext, which is applied
            // during InitializeComponent; any other type makes the constructor throw.
            vm = (MainViewModel)this.DataContext;
            this.Title += " - " + vm.AppVersion;
        }

        private void DataGridRow_Selected(object sender, RoutedEventArgs e)
        {
            var row = (DataGridRow)sender;
            // row.Item is the BTReader bound to the row, and SetSelected casts it back to that
            // type.
            vm.SetSelected(row.Item, true);
        }

        private void DataGridRow_Unselected(object sender, RoutedEventArgs e)
        {
            var row = (DataGridRow)sender;
            vm.SetSelected(row.Item, false);
        }
    }
}
