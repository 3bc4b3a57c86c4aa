/*
 * Holds the report data of one device for binding: six event journals, each a list of records with
 * two timestamps and three values, and six limit values. Each setter stores the value and raises
 * PropertyChanged with the property's name without comparing it to the old value. So replacing a
 * whole list refreshes its binding, while adding to a list in place raises nothing. ModBusDevice
 * fills the journals and limits from the device's registers on its polling thread, and it writes
 * the limits back to the device from here when asked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SMLoggerFree.Data
{
  /// <summary>
  /// One record of a device's event journal: when the event started and ended, and three values.
  /// </summary>
  public class JournalRecord
  {
    /// <summary>
    /// Both dates arrive from the device as Unix seconds and are converted to local time.
    /// </summary>
    public DateTime FirstDate { get; set; }
    public DateTime SecondDate { get; set; }
    public float FirstValue { get; set; }
    public float SecondValue { get; set; }
    public float ThirdValue { get; set; }
  }

  /// <summary>
  /// The event journal and the journal limits of the device chosen for reports. The six journals
  /// and the six limits follow the order of ReportTypesList.
  /// </summary>
  public class CommonConfig : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The journal and limit properties follow this order of six report types, which is also the
    /// order in which ModBusDevice reads them from the device.
    /// </summary>
    public List<string> ReportTypesList { get; } = new List<string>
    {
      "Превышение напряжения",
      "Понижение напряжения",
      "Превышение тока",
      "Понижение тока",
      "Превышение мощности",
      "Понижение мощности",
    };

    private string selectedDeviceForReports;
    public string SelectedDeviceForReports { get => selectedDeviceForReports; set => Set(ref selectedDeviceForReports, value); }

    private List<JournalRecord> overVoltageData = new List<JournalRecord>();
    public List<JournalRecord> OverVoltageData { get => overVoltageData; set => Set(ref overVoltageData, value); }
    private List<JournalRecord> lowVoltageData = new List<JournalRecord>();
    public List<JournalRecord> LowVoltageData { get => lowVoltageData; set => Set(ref lowVoltageData, value); }
    private List<JournalRecord> overStrenghtData = new List<JournalRecord>();
    public List<JournalRecord> OverStrenghtData { get => overStrenghtData; set => Set(ref overStrenghtData, value); }
    private List<JournalRecord> lowStrenghtData = new List<JournalRecord>();
    public List<JournalRecord> LowStrenghtData { get => lowStrenghtData; set => Set(ref lowStrenghtData, value); }
    private List<JournalRecord> overPowerData = new List<JournalRecord>();
    public List<JournalRecord> OverPowerData { get => overPowerData; set => Set(ref overPowerData, value); }
    private List<JournalRecord> lowPowerData = new List<JournalRecord>();
    public List<JournalRecord> LowPowerData { get => lowPowerData; set => Set(ref lowPowerData, value); }

    private float overVoltageLimit;
    public float OverVoltageLimit { get => overVoltageLimit; set => Set(ref overVoltageLimit, value); }
    private float lowVoltageLimit;
    public float LowVoltageLimit { get => lowVoltageLimit; set => Set(ref lowVoltageLimit, value); }
    private float overStrenghtLimit;
    public float OverStrenghtLimit { get => overStrenghtLimit; set => Set(ref overStrenghtLimit, value); }
    private float lowStrenghtLimit;
    public float LowStrenghtLimit { get => lowStrenghtLimit; set => Set(ref lowStrenghtLimit, value); }
    private float overPowerLimit;
    public float OverPowerLimit { get => overPowerLimit; set => Set(ref overPowerLimit, value); }
    private float lowPowerLimit;
    public float LowPowerLimit { get => lowPowerLimit; set => Set(ref lowPowerLimit, value); }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the setters pass no string.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
      field = value;
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
