/*
 * Checks that polled values are posted as JSON to the remote HTTP server, and that a refused login
 * is reported as a device error while polling goes on. Two devices share one serial port and one
 * login. One has the right password and the other a wrong one. The server must receive the first
 * device's reading, while the second device keeps reading new register values and collects errors,
 * the first of which must mention 401.
 */
using Device;
using Newtonsoft.Json.Linq;
using SMLoggerFree.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SMLoggerFree.Tests
{
  public class RemoteServerTests
  {
    [Fact]
    public void ValuesArePostedAndARefusalIsReportedWhilePollingGoesOn()
    {
      // Binding to port 0 lets the OS choose a free port; the listener is then stopped so the
      // server can take that port.
      TcpListener free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      string prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
      free.Stop();
      using RemoteServer.Server server = new RemoteServer.Server(prefix, "operator", "secret");
      // Settings.Instance is global, so this URL applies to every device that sends.
      Settings.Instance.remoteServerUrl = prefix;
      using PortPair pair = new PortPair();
      ModbusSlave first = new ModbusSlave(1);
      first.Registers[0] = 42;
      ModbusSlave second = new ModbusSlave(2);
      using SerialLine line = new SerialLine(pair.DeviceSide, first, second);
      List<ModBusDevice> devices = new List<ModBusDevice>();
      foreach ((string name, int slave, string password) in new[] { ("Счетчик", 1, "secret"), ("Чужой", 2, "wrong") })
      {
        ModBusDevice device = DataCollectionTests.NewDevice(name, slave, pair.ProgramSide, new ModBusParameter { name = "U" });
        device.SendToTemoteServer = true;
        device.RemoteServerLogin = "operator";
        device.RemoteServerPassword = password;
        Assert.True(device.Connect(ModBusDevicesCollection.getInstance(), new CommonConfig()));
        devices.Add(device);
      }
      List<string> errors = new List<string>();
      // Subscribed after Connect, so errors raised before this point are not collected.
      devices[1].LastErrorChanged += (sender, e) => errors.Add(devices[1].LastErrorText);

      // Waits up to 15 seconds for the first accepted body.
      Assert.True(server.Bodies.TryTake(out string body, 15000));
      JObject posted = JObject.Parse(body);
      Assert.Equal("Счетчик", (string)posted["device"]);
      Assert.Equal("42", (string)posted["values"]["U"]);
      second.Registers[0] = 9;
      // Reading 9 shows polling continues despite the refusals, and a second error shows the
      // refusal repeats.
      PortPair.WaitFor(() => devices[1].parameters[0].stringValue == "9" && errors.Count > 1);
      Assert.True(devices[1].isConnected);
      Assert.Contains("401", errors[0]);
      foreach (ModBusDevice device in devices)
      {
        device.disconnect(true);
        File.Delete(DataCollectionTests.LogPath(device));
      }
      ModBusDevicesCollection.getInstance().stopAllConnections();
    }
  }
}
