/*
 * Holds the single shared device list and the serial connections the devices share by port name.
 * stopAllConnections closes every port and empties the map, so a device's next Connect creates a
 * fresh connection.
 */
using EPROQCv2.Connection;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SMLoggerFree.Data
{
  public class ModBusDevicesCollection
  {
    private static ModBusDevicesCollection instance;
    public ObservableCollection<ModBusDevice> devices { get; } = new ObservableCollection<ModBusDevice>();
    // One connection per port name, shared by the devices on that port.
    public Dictionary<string, ComPortCommunication> connections { get; } = new Dictionary<string, ComPortCommunication>();

    public static ModBusDevicesCollection getInstance()
    {
      return instance ?? (instance = new ModBusDevicesCollection());
    }

    public void stopAllConnections()
    {
      foreach (ComPortCommunication connection in connections.Values)
      {
        connection.Disconnect();
      }
      connections.Clear();
    }
  }
}
