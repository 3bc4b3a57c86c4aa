/*
 * Shows one device parameter as a tile with the device name, a caption and the parameter's current
 * text. A dispatcher timer re-reads that text, and it runs only while the control is loaded.
 */
using SMLoggerFree.Data;
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SMLoggerFree
{
  /// <summary>
  /// A dashboard tile: one parameter of a device with its last value, or the device's header.
  /// </summary>
  public partial class BasicWidget : UserControl
  {
    private readonly DispatcherTimer timer = new DispatcherTimer();

    public BasicWidget(ModBusDevice device, ModBusParameter parameter, int updateInterval)
      : this(device, parameter, parameter.name, updateInterval)
    {
      // Shows the current value at once rather than waiting for the first tick.
      lblValue.Content = parameter.stringValue;
      timer.Interval = TimeSpan.FromMilliseconds(updateInterval);
      timer.Tick += (sender, e) => lblValue.Content = parameter.stringValue;
      Loaded += (sender, e) => timer.Start();
      Unloaded += (sender, e) => timer.Stop();
    }

    /// <summary>
    /// Called on its own, this sets only the two captions and starts no timer, so the value label
    /// keeps whatever the markup gives it.
    /// </summary>
    public BasicWidget(ModBusDevice device, ModBusParameter parameter, string text, int updateInterval)
    {
      InitializeComponent();
      lblDeviceName.Content = device.name;
      lblParameterName.Content = text;
    }
  }
}
