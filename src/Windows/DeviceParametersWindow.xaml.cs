/*
 * Lets the user edit a device's parameter list in a grid without touching the device's own
 * objects. The constructor copies name, address, type and displayDashboard into rows, Add and
 * Remove change rows, and OK commits the pending row edit and copies rows into parameters.
 * stringValue is not copied.
 */
using SMLoggerFree.Data;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EPROQCv2.Windows
{
  /// <summary>
  /// Edits copies of a device's parameters; after OK, parameters holds the edited list.
  /// </summary>
  public partial class DeviceParametersWindow : Window
  {
    private readonly ObservableCollection<ModBusParameter> rows;
    public List<ModBusParameter> parameters;

    public DeviceParametersWindow(List<ModBusParameter> deviceParameters, string deviceName)
    {
      InitializeComponent();
      Title = "Параметры устройства: " + deviceName;
      rows = new ObservableCollection<ModBusParameter>(deviceParameters.Select(x => new ModBusParameter { name = x.name, address = x.address, type = x.type, displayDashboard = x.displayDashboard }));
      dgParameters.ItemsSource = rows;
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
      rows.Add(new ModBusParameter { name = "Параметр " + (rows.Count + 1) });
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
      // With no row selected, the as cast gives null and Remove changes nothing.
      rows.Remove(dgParameters.SelectedItem as ModBusParameter);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
      dgParameters.CommitEdit(DataGridEditingUnit.Row, true);
      parameters = rows.ToList();
      DialogResult = true;
    }
  }
}
