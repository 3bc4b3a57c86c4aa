/*
 * Exercises Modbus polling end to end against simulated slaves behind a socat serial pair. The
 * tests cover values read on connect, periodic logging to a dated CSV beside the test binary,
 * reconnection after silence, rejection of exception and bad-checksum replies, and saving the
 * device list as XML. NewDevice builds a device with short 100 ms intervals, FloatRegisters
 * encodes a float as two registers, and LogPath predicts the CSV path each test reads and then
 * deletes. Every test connects through the shared ModBusDevicesCollection singleton and ends with
 * stopAllConnections, so the next test does not find the port still held.
 */
using Device;
using SMLoggerFree.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xunit;

namespace SMLoggerFree.Tests
{
  public class DataCollectionTests
  {
    /// <summary>
    /// Each call gets a random log file name, so devices in different tests never append to the
    /// same CSV.
    /// </summary>
    public static ModBusDevice NewDevice(string name, int slave, string port, params ModBusParameter[] parameters)
    {
      // As the view model starts collection: settings copied in, then Connect.
      return new ModBusDevice
      {
        name = name,
        deviceAddress = slave,
        comPortName = port,
        updateInterval = 100,
        reconnectInterval = 100,
        maxReadErrors = 3,
        logFileName = "test_" + Guid.NewGuid().ToString("N"),
        parameters = parameters.ToList(),
      };
    }

    /// <summary>
    /// Splits the IEEE 754 bits high word first: 2.5f has bits 0x40200000, giving { 0x4020, 0x0000
    /// }.
    /// </summary>
    public static ushort[] FloatRegisters(float value)
    {
      uint bits = BitConverter.SingleToUInt32Bits(value);
      return new[] { (ushort)(bits >> 16), (ushort)bits };
    }

    public static string LogPath(ModBusDevice device)
    {
      // Builds the path from logFileName, an underscore, today's date as dd.MM.yyyy and .csv,
      // inside the test binary's folder.
      return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, device.logFileName + "_" + DateTime.Now.ToString("dd.MM.yyyy") + ".csv");
    }

    [Fact]
    public void TwoDevicesOnOnePortArePolledAndLogged()
    {
      using PortPair pair = new PortPair();
      ModbusSlave first = new ModbusSlave(1);
      ModbusSlave second = new ModbusSlave(2);
      // Slave 1 serves register 10 (read as UInt16) and the pair 30–31 (read as Float); slave 2
      // serves register 20 (read as Int16).
      first.Registers[10] = 500;
      FloatRegisters(2.5f).CopyTo(first.Registers, 30);
      // -5 wraps to 65531 (0xFFFB), which the Int16 parameter must read back as -5.
      second.Registers[20] = unchecked((ushort)-5);
      using SerialLine line = new SerialLine(pair.DeviceSide, first, second);
      ModBusDevicesCollection collection = ModBusDevicesCollection.getInstance();
      ModBusDevice meter = NewDevice("Счетчик", 1, pair.ProgramSide,
        new ModBusParameter { name = "Напряжение", address = 10, type = "UInt16" },
        new ModBusParameter { name = "Ток", address = 30, type = "Float" });
      ModBusDevice sensor = NewDevice("Датчик", 2, pair.ProgramSide,
        new ModBusParameter { name = "Температура", address = 20, type = "Int16" });

      // The values are checked right after Connect, so each parameter must already have been read
      // once when it returns true.
      Assert.True(meter.Connect(collection, new CommonConfig()));
      Assert.True(sensor.Connect(collection, new CommonConfig()));
      // Assert.Single with a value checks that this port key occurs exactly once, so both devices
      // share one connection.
      Assert.Single(collection.connections.Keys, pair.ProgramSide);
      // The expected float text uses the current culture, so the decimal separator follows the
      // machine's settings.
      Assert.Equal(new[] { "500", 2.5f.ToString() }, meter.parameters.Select(x => x.stringValue));
      Assert.Equal("-5", sensor.parameters[0].stringValue);
      Assert.True(meter.isConnected && sensor.isConnected);

      first.Registers[10] = 501;
      // Only a value changed after Connect proves background polling runs; the wait also needs
      // both CSVs and at least two data rows under the meter's header.
      PortPair.WaitFor(() => meter.parameters[0].stringValue == "501" && File.Exists(LogPath(sensor)) && File.Exists(LogPath(meter)) && File.ReadAllLines(LogPath(meter)).Length > 2);
      meter.disconnect(true);
      sensor.disconnect(true);
      collection.stopAllConnections();
      Assert.Equal(ModBusDeviceConnectionStatuses.Disconnected, meter.connectionStatus);

      string[] log = File.ReadAllLines(LogPath(meter));
      File.Delete(LogPath(meter));
      // The header is a date/time column followed by the parameter names in the device's order,
      // separated by semicolons.
      Assert.Equal("date/time;Напряжение;Ток", log[0]);
      Assert.Equal("date/time;Температура", File.ReadAllLines(LogPath(sensor))[0]);
      File.Delete(LogPath(sensor));
      string[] row = log.Last().Split(';');
      // ParseExact throws on any other timestamp format, so this line is itself an assertion.
      DateTime.ParseExact(row[0], "dd.MM.yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
      Assert.Equal(new[] { "501", 2.5f.ToString() }, row.Skip(1));
    }

    [Fact]
    public void RowsAddedToADayLogFollowItsHeader()
    {
      using PortPair pair = new PortPair();
      ModbusSlave slave = new ModbusSlave(1);
      slave.Registers[10] = 231;
      slave.Registers[11] = 5;
      using SerialLine line = new SerialLine(pair.DeviceSide, slave);
      ModBusDevice device = NewDevice("Счетчик", 1, pair.ProgramSide,
        new ModBusParameter { name = "Напряжение", address = 10 },
        new ModBusParameter { name = "Ток", address = 11 });
      // A log for today already exists, with its columns in the reverse of the device's parameter
      // order.
      File.WriteAllText(LogPath(device), "date/time;Ток;Напряжение\r\n");

      Assert.True(device.Connect(ModBusDevicesCollection.getInstance(), new CommonConfig()));
      PortPair.WaitFor(() => File.ReadAllLines(LogPath(device)).Length > 1);
      ModBusDevicesCollection.getInstance().stopAllConnections();
      string[] log = File.ReadAllLines(LogPath(device));
      File.Delete(LogPath(device));
      Assert.Equal("date/time;Ток;Напряжение", log[0]);
      // Values follow the existing header, 5 under Ток before 231 under Напряжение, and no second
      // header is written.
      Assert.Equal(new[] { "5", "231" }, log[1].Split(';').Skip(1));
    }

    [Fact]
    public void ConnectToMissingPortFails()
    {
      // Nothing exists at this path, so opening the port fails.
      ModBusDevice device = NewDevice("Нет порта", 1, "/dev/no-such-port", new ModBusParameter { name = "U" });
      int errors = 0;
      device.LastErrorChanged += (sender, e) => errors++;
      Assert.False(device.Connect(ModBusDevicesCollection.getInstance(), new CommonConfig()));
      // The failure is reported through LastErrorChanged exactly once.
      Assert.Equal(1, errors);
      ModBusDevicesCollection.getInstance().stopAllConnections();
    }

    [Fact]
    public void SilentDeviceReconnectsThenGivesUp()
    {
      using PortPair pair = new PortPair();
      // Not a using declaration, because the variable is replaced by a fresh line below and each
      // line is disposed by hand.
      SerialLine line = new SerialLine(pair.DeviceSide, new ModbusSlave(1));
      ModBusDevice device = NewDevice("Молчит", 1, pair.ProgramSide, new ModBusParameter { name = "U" });
      Assert.True(device.Connect(ModBusDevicesCollection.getInstance(), new CommonConfig()));
      int errors = 0;
      // Subscribed after Connect, so only errors from the outages are counted.
      device.LastErrorChanged += (sender, e) => errors++;

      // Closing the simulated slave leaves requests unanswered, which must push the device into
      // Connecting.
      line.Dispose();
      PortPair.WaitFor(() => device.connectionStatus == ModBusDeviceConnectionStatuses.Connecting);
      line = new SerialLine(pair.DeviceSide, new ModbusSlave(1));
      PortPair.WaitFor(() => device.isConnected);
      // Errors from the first outage and the reconnection are dropped, so only the final run to
      // Disconnected is counted.
      errors = 0;
      line.Dispose();
      PortPair.WaitFor(() => device.connectionStatus == ModBusDeviceConnectionStatuses.Disconnected);
      ModBusDevicesCollection.getInstance().stopAllConnections();
      File.Delete(LogPath(device));
      // Three errors before giving up, the same count as the maxReadErrors that NewDevice sets.
      Assert.Equal(3, errors);
    }

    [Fact]
    public async Task ExceptionReplyAndBadCrcAreErrorsNotValues()
    {
      using PortPair pair = new PortPair();
      // The test expects a read at 5000 to draw Modbus exception code 2, which the standard
      // defines as illegal data address.
      ModBusParameter outside = new ModBusParameter { name = "Вне блока", address = 5000 };
      using (new SerialLine(pair.DeviceSide, new ModbusSlave(1)))
      {
        ModBusDevice device = NewDevice("Исключение", 1, pair.ProgramSide, outside);
        Assert.False(device.Connect(ModBusDevicesCollection.getInstance(), new CommonConfig()));
        Assert.Contains("ошибкой Modbus, код 2", device.LastErrorText);
        // A failed read must leave the value null rather than store anything.
        Assert.Null(outside.stringValue);
        ModBusDevicesCollection.getInstance().stopAllConnections();
      }

      using SerialPort port = new SerialPort(pair.DeviceSide);
      port.Open();
      // With no SerialLine, this task answers by hand: it first waits for the whole 8-byte read
      // request (address, function, start, count, CRC).
      Task answer = Task.Run(() =>
      {
        byte[] request = new byte[8];
        for (int read = 0; read < 8;)
        {
          read += port.Read(request, read, 8 - read);
        }
        // Reply from slave 1, function 3, with 2 data bytes holding 7, then two CRC bytes.
        byte[] reply = { 1, 3, 2, 0, 7, 0, 0 };
        // The CRC over the first five bytes is stored low byte first; inverting the high byte
        // leaves the frame well formed but failing its checksum.
        ushort crc = ModbusSlave.Crc(reply, 5);
        reply[5] = (byte)crc;
        reply[6] = (byte)((crc >> 8) ^ 0xFF);
        port.Write(reply, 0, reply.Length);
      });
      ModBusParameter parameter = new ModBusParameter { name = "U" };
      ModBusDevice corrupted = NewDevice("Помехи", 1, pair.ProgramSide, parameter);
      // Connect runs while the task answers, so the task is awaited only afterwards.
      Assert.False(corrupted.Connect(ModBusDevicesCollection.getInstance(), new CommonConfig()));
      await answer;
      Assert.Contains("контрольной суммы", corrupted.LastErrorText);
      Assert.Null(parameter.stringValue);
      ModBusDevicesCollection.getInstance().stopAllConnections();
    }

    [Fact]
    public void DeviceListLoadsBackAsSaved()
    {
      // stringValue is set only to show that it does not survive saving.
      ModBusDevice device = NewDevice("Счетчик", 7, "COM4", new ModBusParameter { name = "P", address = 12, type = "Float", displayDashboard = true, stringValue = "1" });
      XmlSerializer serializer = new XmlSerializer(typeof(List<ModBusDevice>));
      StringWriter writer = new StringWriter();
      serializer.Serialize(writer, new List<ModBusDevice> { device });

      ModBusDevice loaded = ((List<ModBusDevice>)serializer.Deserialize(new StringReader(writer.ToString())))[0];
      Assert.Equal(("Счетчик", 7, "COM4", device.logFileName, 100), (loaded.name, loaded.deviceAddress, loaded.comPortName, loaded.logFileName, loaded.updateInterval));
      ModBusParameter parameter = Assert.Single(loaded.parameters);
      // The loaded parameter must have a null stringValue, so the value is not written to the XML.
      Assert.Equal(("P", 12, "Float", true, null), (parameter.name, parameter.address, parameter.type, parameter.displayDashboard, parameter.stringValue));
    }
  }
}
