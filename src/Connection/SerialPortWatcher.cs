using SMLoggerFree.ViewModels;
using System.Management;

namespace SMLoggerFree.Connection
{
  /// <summary>
  /// Refreshes the devices' port lists at once and then whenever a device arrives or is removed.
  /// </summary>
  public class SerialPortWatcher
  {
    private readonly ManagementEventWatcher watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3"));

    public SerialPortWatcher(SMLoggerViewModel viewModel)
    {
      viewModel.SetComPort();
      watcher.EventArrived += (sender, e) => viewModel.SetComPort();
      watcher.Start();
    }
  }
}
