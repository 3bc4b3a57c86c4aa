/*
 * Tests the journal and limit exchange a connected device performs when its report flags are
 * raised, with results passed through CommonConfig. ConnectDevice starts a one-parameter device
 * against a simulated slave. Stop disconnects the device, closes the shared connections and
 * removes its log. IsReportNeeded makes the device read six journals into CommonConfig's lists.
 * ReadLimitsForReport and WriteLimitsForReport move six float limits between the config and
 * registers 1000–1011. Each flag must fall back to false once its work is done.
 */
using Device;
using SMLoggerFree.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SMLoggerFree.Tests
{
  public class ReportTests
  {
    private static ModBusDevice ConnectDevice(PortPair pair, ModbusSlave slave, CommonConfig config)
    {
      // Using slave.Address makes the device poll the slave this test built.
      ModBusDevice device = DataCollectionTests.NewDevice("Счетчик", slave.Address, pair.ProgramSide, new ModBusParameter { name = "U" });
      Assert.True(device.Connect(ModBusDevicesCollection.getInstance(), config));
      return device;
    }

    private static void Stop(ModBusDevice device)
    {
      device.disconnect(true);
      ModBusDevicesCollection.getInstance().stopAllConnections();
      File.Delete(DataCollectionTests.LogPath(device));
    }

    [Fact]
    public void JournalIsReadIntoTheSixLists()
    {
      using PortPair pair = new PortPair();
      ModbusSlave slave = new ModbusSlave(3);
      for (int type = 0; type < 6; type++)
      {
        for (int record = 0; record < 10; record++)
        {
          /// <summary>
          /// Journal type t starts at register 2000 + 100t, and each record takes 10 registers:
          /// type 2, record 7 starts at 2270.
          /// </summary>
          int start = 2000 + 100 * type + 10 * record;
          /// <summary>
          /// Start time in Unix seconds, distinct for every type and record; the end time is 60
          /// seconds later.
          /// </summary>
          uint time = 1700000000u + (uint)(1000 * type + record);
          new ushort[] { (ushort)(time >> 16), (ushort)time, (ushort)((time + 60) >> 16), (ushort)(time + 60) }.CopyTo(slave.Registers, start);
          /// <summary>
          /// Then three floats: type + record/10 (2.7 for type 2, record 7), a fixed -1.5, and the
          /// record number.
          /// </summary>
          DataCollectionTests.FloatRegisters(type + record / 10f).CopyTo(slave.Registers, start + 4);
          DataCollectionTests.FloatRegisters(-1.5f).CopyTo(slave.Registers, start + 6);
          DataCollectionTests.FloatRegisters(record).CopyTo(slave.Registers, start + 8);
        }
      }
      using SerialLine line = new SerialLine(pair.DeviceSide, slave);
      CommonConfig config = new CommonConfig();
      List<string> changed = new List<string>();
      config.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
      ModBusDevice device = ConnectDevice(pair, slave, config);

      device.IsReportNeeded = true;
      // Waits until the sixth list holds all ten records.
      PortPair.WaitFor(() => config.LowPowerData.Count == 10);
      Stop(device);
      Assert.False(device.IsReportNeeded);
      // The config must raise PropertyChanged for the lists it fills.
      Assert.Contains("OverVoltageData", changed);
      // Ordered to match journal types 0 to 5 as laid out in the registers above.
      List<JournalRecord>[] journals = { config.OverVoltageData, config.LowVoltageData, config.OverStrenghtData, config.LowStrenghtData, config.OverPowerData, config.LowPowerData };
      for (int type = 0; type < 6; type++)
      {
        JournalRecord record = journals[type][7];
        // Seconds become local time, so the expected dates follow the machine's time zone.
        DateTime start = DateTimeOffset.FromUnixTimeSeconds(1700000000 + 1000 * type + 7).LocalDateTime;
        Assert.Equal((start, start.AddSeconds(60), type + 0.7f, -1.5f, 7f), (record.FirstDate, record.SecondDate, record.FirstValue, record.SecondValue, record.ThirdValue));
      }
    }

    [Fact]
    public void LimitsAreReadAndWritten()
    {
      using PortPair pair = new PortPair();
      ModbusSlave slave = new ModbusSlave(1);
      // Six floats, 100 to 105, in consecutive register pairs starting at 1000.
      for (int i = 0; i < 6; i++)
      {
        DataCollectionTests.FloatRegisters(100 + i).CopyTo(slave.Registers, 1000 + 2 * i);
      }
      using SerialLine line = new SerialLine(pair.DeviceSide, slave);
      CommonConfig config = new CommonConfig();
      ModBusDevice device = ConnectDevice(pair, slave, config);

      device.ReadLimitsForReport = true;
      // The last of the six limits reaching 105 marks the read as finished.
      PortPair.WaitFor(() => config.LowPowerLimit == 105);
      Assert.Equal(new[] { 100f, 101, 102, 103, 104, 105 }, new[] { config.OverVoltageLimit, config.LowVoltageLimit, config.OverStrenghtLimit, config.LowStrenghtLimit, config.OverPowerLimit, config.LowPowerLimit });
      Assert.False(device.ReadLimitsForReport);

      config.OverVoltageLimit = 250.5f;
      config.LowPowerLimit = -3;
      device.WriteLimitsForReport = true;
      // The expected register image holds the two changed limits and the four read earlier, each
      // high word first.
      ushort[] expected = new[] { 250.5f, 101, 102, 103, 104, -3 }.SelectMany(DataCollectionTests.FloatRegisters).ToArray();
      PortPair.WaitFor(() => slave.Registers.Skip(1000).Take(12).SequenceEqual(expected));
      Stop(device);
      Assert.False(device.WriteLimitsForReport);
    }
  }
}
