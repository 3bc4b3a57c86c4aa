/*
 * Models one Modbus slave and polls it on a background thread. Connect takes the shared connection
 * for comPortName from the collection or creates it, reads all parameters once and then starts
 * Poll. Each round reads the parameters, appends a CSV row, serves any report flags that are set
 * and may post the values to a server. A failed round reopens the port and retries after
 * reconnectInterval, and maxReadErrors failures in a row mark the device disconnected and end the
 * thread. XmlIgnore members are runtime state left out of XML serialisation.
 */
using EPROQCv2.Connection;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace SMLoggerFree.Data
{
  public enum ModBusDeviceConnectionStatuses
  {
    Disconnected,
    Connecting,
    Connected,
  }

  /// <summary>
  /// A Modbus RTU slave on a serial port. Once connected, it polls its parameters on a background
  /// thread, logs them to its CSV file and serves the report requests.
  /// </summary>
  public class ModBusDevice : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;
    public event EventHandler LastErrorChanged;

    private ComPortCommunication connection;
    private ManualResetEvent stopPolling;
    private Thread pollingThread;

    public string name { get; set; }
    public int deviceAddress { get; set; } = 1;
    private string _comPortName;
    public string comPortName
    {
      get => _comPortName;
      set { _comPortName = value; OnPropertyChanged(nameof(comPortName)); }
    }
    public int baudRate { get; set; } = 9600;
    public int updateInterval { get; set; } = 1000;
    public string logFileName { get; set; }
    public List<ModBusParameter> parameters { get; set; } = new List<ModBusParameter>();

    [XmlIgnore]
    public ObservableCollection<string> activeComPorts { get; } = new ObservableCollection<string>(ComPortCommunication.getPorts());
    [XmlIgnore]
    public int SelectedPortIndex { get; set; }

    private ModBusDeviceConnectionStatuses _connectionStatus;
    [XmlIgnore]
    public ModBusDeviceConnectionStatuses connectionStatus
    {
      get => _connectionStatus;
      set
      {
        _connectionStatus = value;
        OnPropertyChanged(nameof(connectionStatus));
        OnPropertyChanged(nameof(isConnected));
      }
    }
    public bool isConnected => connectionStatus == ModBusDeviceConnectionStatuses.Connected;

    private string _lastErrorText;
    [XmlIgnore]
    public string LastErrorText
    {
      get => _lastErrorText;
      set
      {
        _lastErrorText = value;
        // Raised on every assignment, including from the polling thread, so handlers may run off
        // the UI thread.
        LastErrorChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    [XmlIgnore]
    public int reconnectInterval { get; set; } = 5000;
    [XmlIgnore]
    public int maxReadErrors { get; set; } = 10;
    [XmlIgnore]
    public bool SendToTemoteServer { get; set; }
    [XmlIgnore]
    public string RemoteServerLogin { get; set; }
    [XmlIgnore]
    public string RemoteServerPassword { get; set; }
    [XmlIgnore]
    public bool IsReportNeeded { get; set; }
    [XmlIgnore]
    public bool ReadLimitsForReport { get; set; }
    [XmlIgnore]
    public bool WriteLimitsForReport { get; set; }

    public bool Connect(ModBusDevicesCollection collection, CommonConfig config)
    {
      connectionStatus = ModBusDeviceConnectionStatuses.Connecting;
      try
      {
        // Devices with the same port name share one connection, opened at the baud rate of the
        // device that created it.
        if (!collection.connections.TryGetValue(comPortName, out connection))
        {
          connection = new ComPortCommunication(comPortName, baudRate);
          collection.connections.Add(comPortName, connection);
        }
        connection.Connect();
        // One read before polling starts shows that the device answers. Any failure returns false
        // with the message in LastErrorText.
        ReadParameters();
      }
      catch (Exception exp)
      {
        LastErrorText = "Ошибка подключения: " + exp.Message;
        return false;
      }
      connectionStatus = ModBusDeviceConnectionStatuses.Connected;
      // Poll keeps its own reference, so a later Connect that replaces stopPolling does not change
      // which event ends this thread.
      ManualResetEvent stop = stopPolling = new ManualResetEvent(false);
      pollingThread = new Thread(() => Poll(config, stop)) { IsBackground = true };
      pollingThread.Start();
      return true;
    }

    /// <summary>
    /// Stops the device. With stopForGood the polling thread ends too; without it only the status
    /// changes, as when the polling thread itself gives up.
    /// </summary>
    public void disconnect(bool stopForGood)
    {
      if (stopForGood && stopPolling != null)
      {
        stopPolling.Set();
        // A call made on the polling thread skips Join, since a thread waiting for itself would
        // never return.
        if (pollingThread != Thread.CurrentThread)
        {
          pollingThread.Join();
        }
      }
      connectionStatus = ModBusDeviceConnectionStatuses.Disconnected;
    }

    private void Poll(CommonConfig config, ManualResetEvent stop)
    {
      int errors = 0;
      int wait = updateInterval;
      // WaitOne returns true once stop is set, which ends the loop, or false after wait
      // milliseconds. So wait is the pause before each round.
      while (!stop.WaitOne(wait))
      {
        try
        {
          // After a failed round, the shared port is closed and reopened for every device on it
          // before the retry.
          if (errors > 0)
          {
            connection.Disconnect();
            connection.Connect();
          }
          ReadParameters();
          WriteLog();
          ServeReports(config);
        }
        catch (Exception exp)
        {
          LastErrorText = exp.Message;
          // Example: with maxReadErrors 10, the tenth failed round in a row, each
          // reconnectInterval apart, ends polling. One good round resets the count to 0.
          if (++errors >= maxReadErrors)
          {
            // Only the status changes here; the shared port stays open, and the thread ends by
            // returning.
            disconnect(false);
            return;
          }
          connectionStatus = ModBusDeviceConnectionStatuses.Connecting;
          wait = reconnectInterval;
          continue;
        }
        errors = 0;
        wait = updateInterval;
        if (!isConnected)
        {
          connectionStatus = ModBusDeviceConnectionStatuses.Connected;
        }
        if (SendToTemoteServer)
        {
          SendValues();
        }
      }
    }

    private void ReadParameters()
    {
      foreach (ModBusParameter parameter in parameters)
      {
        if (parameter.type == "Float")
        {
          // Float uses two registers, high word first. ToString follows the current culture, so
          // the decimal separator depends on system settings.
          parameter.stringValue = ToFloat(connection.ReadHoldingRegisters(deviceAddress, parameter.address, 2), 0).ToString();
        }
        else
        {
          ushort register = connection.ReadHoldingRegisters(deviceAddress, parameter.address, 1)[0];
          // Int16 reads the register as signed, so 0xFFFF gives -1. Any other type gives a value
          // from 0 to 65535.
          parameter.stringValue = parameter.type == "Int16" ? ((short)register).ToString() : register.ToString();
        }
      }
    }

    private void WriteLog()
    {
      DateTime now = DateTime.Now;
      // One file per calendar day beside the executable, named logFileName, an underscore, the day
      // as dd.MM.yyyy and .csv.
      string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logFileName + "_" + now.ToString("dd.MM.yyyy") + ".csv");
      bool isNewFile = !File.Exists(path);
      // A row added to an earlier file follows that file's header, whatever the order of parameters now.
      string[] columns = isNewFile ? parameters.Select(x => x.name).ToArray() : File.ReadLines(path, Encoding.Default).First().Split(';').Skip(1).ToArray();
      using (StreamWriter writer = new StreamWriter(path, true, Encoding.Default))
      {
        if (isNewFile)
        {
          writer.WriteLine("date/time;" + string.Join(";", columns));
        }
        // A header column with no parameter of that name gets an empty field, since string.Join
        // writes null as empty. Parameters added since the file began are not logged until the
        // next day's file.
        writer.WriteLine(now.ToString("dd.MM.yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture) + ";" + string.Join(";", columns.Select(name => parameters.FirstOrDefault(x => x.name == name)?.stringValue)));
      }
    }

    // Each flag is cleared before it is served, so a failed request is not repeated.
    private void ServeReports(CommonConfig config)
    {
      if (IsReportNeeded)
      {
        IsReportNeeded = false;
        List<JournalRecord>[] journals = new List<JournalRecord>[6];
        for (int type = 0; type < 6; type++)
        {
          // Journal t is read in one request starting at register 2000 + 100 * t, e.g. 2300 for t
          // = 3.
          ushort[] registers = connection.ReadHoldingRegisters(deviceAddress, 2000 + 100 * type, 100);
          journals[type] = new List<JournalRecord>();
          // Each record is 10 registers: two 32-bit Unix times, high word first, and three floats.
          // So 100 registers give 10 records.
          for (int record = 0; record < 100; record += 10)
          {
            journals[type].Add(new JournalRecord
            {
              FirstDate = DateTimeOffset.FromUnixTimeSeconds((uint)(registers[record] << 16 | registers[record + 1])).LocalDateTime,
              SecondDate = DateTimeOffset.FromUnixTimeSeconds((uint)(registers[record + 2] << 16 | registers[record + 3])).LocalDateTime,
              FirstValue = ToFloat(registers, record + 4),
              SecondValue = ToFloat(registers, record + 6),
              ThirdValue = ToFloat(registers, record + 8),
            });
          }
        }
        // Whole lists are assigned so that CommonConfig raises PropertyChanged; this happens on
        // the polling thread.
        config.OverVoltageData = journals[0];
        config.LowVoltageData = journals[1];
        config.OverStrenghtData = journals[2];
        config.LowStrenghtData = journals[3];
        config.OverPowerData = journals[4];
        config.LowPowerData = journals[5];
      }
      if (ReadLimitsForReport)
      {
        ReadLimitsForReport = false;
        // Reads six float limits of two registers each, starting at register 1000, in
        // ReportTypesList order.
        ushort[] registers = connection.ReadHoldingRegisters(deviceAddress, 1000, 12);
        config.OverVoltageLimit = ToFloat(registers, 0);
        config.LowVoltageLimit = ToFloat(registers, 2);
        config.OverStrenghtLimit = ToFloat(registers, 4);
        config.LowStrenghtLimit = ToFloat(registers, 6);
        config.OverPowerLimit = ToFloat(registers, 8);
        config.LowPowerLimit = ToFloat(registers, 10);
      }
      if (WriteLimitsForReport)
      {
        WriteLimitsForReport = false;
        float[] limits = { config.OverVoltageLimit, config.LowVoltageLimit, config.OverStrenghtLimit, config.LowStrenghtLimit, config.OverPowerLimit, config.LowPowerLimit };
        connection.WriteMultipleRegisters(deviceAddress, 1000, limits.SelectMany(x =>
        {
          // Splits the float's bits high word first, the reverse of ToFloat, so a limit read back
          // matches what was written.
          uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(x), 0);
          return new[] { (ushort)(bits >> 16), (ushort)bits };
        }).ToArray());
      }
    }

    // A refused or failed post is reported, and polling goes on.
    private void SendValues()
    {
      try
      {
        // A new client is built for every post, using the URL from the shared Settings.
        RestClient client = new RestClient(Settings.Instance.remoteServerUrl);
        client.Authenticator = new HttpBasicAuthenticator(RemoteServerLogin, RemoteServerPassword);
        RestRequest request = new RestRequest(Method.POST);
        // The JSON body holds the device name, the local time and a map from parameter name to
        // last text. Duplicate parameter names make ToDictionary throw, and the catch reports it.
        request.AddParameter("application/json", JsonConvert.SerializeObject(new
        {
          device = name,
          time = DateTime.Now,
          values = parameters.ToDictionary(x => x.name, x => x.stringValue),
        }), ParameterType.RequestBody);
        IRestResponse response = client.Execute(request);
        if (!response.IsSuccessful)
        {
          LastErrorText = "Ошибка отправки данных на сервер: " + (int)response.StatusCode + " " + response.ErrorMessage;
        }
      }
      catch (Exception exp)
      {
        LastErrorText = "Ошибка отправки данных на сервер: " + exp.Message;
      }
    }

    private static float ToFloat(ushort[] registers, int index)
    {
      // Example: registers 0x4248 and 0x0000 give the bits 0x42480000, which is the float 50.
      return BitConverter.ToSingle(BitConverter.GetBytes((uint)(registers[index] << 16 | registers[index + 1])), 0);
    }

    private void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
