// Stand-in for the devices that SMLoggerFree logs (not their firmware): Modbus RTU slaves on one
// serial line, each a block of holding registers in memory, answering function 0x03 and 0x10 for
// its own slave address and exception 02 for registers outside its block.
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Device
{
  public class ModbusSlave
  {
    public byte Address { get; }
    public ushort[] Registers { get; } = new ushort[3000];

    public ModbusSlave(byte address)
    {
      Address = address;
    }

    // The answer to a request whose CRC has been checked, without its own CRC.
    public byte[] Answer(byte[] request)
    {
      int start = request[2] << 8 | request[3];
      int count = request[4] << 8 | request[5];
      if (start + count > Registers.Length)
      {
        return new byte[] { Address, (byte)(request[1] | 0x80), 0x02 };
      }
      if (request[1] == 0x10)
      {
        for (int i = 0; i < count; i++)
        {
          Registers[start + i] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
        }
        return request.Take(6).ToArray();
      }
      return new[] { Address, request[1], (byte)(2 * count) }
        .Concat(Registers.Skip(start).Take(count).SelectMany(x => new[] { (byte)(x >> 8), (byte)x }))
        .ToArray();
    }

    public static ushort Crc(byte[] data, int length)
    {
      int crc = 0xFFFF;
      foreach (byte b in data.Take(length))
      {
        crc ^= b;
        for (int i = 0; i < 8; i++)
        {
          bool carry = (crc & 1) == 1;
          crc >>= 1;
          if (carry)
          {
            crc ^= 0xA001;
          }
        }
      }
      return (ushort)crc;
    }
  }

  /// <summary>
  /// A serial line with slaves on it: every request that reaches the port goes to the slave with
  /// its address; a request with a bad CRC, for another address or another function gets no answer.
  /// </summary>
  public class SerialLine : IDisposable
  {
    private readonly SerialPort port;
    private readonly ModbusSlave[] slaves;

    public SerialLine(string portName, params ModbusSlave[] slaves)
    {
      this.slaves = slaves;
      port = new SerialPort(portName, 9600);
      port.Open();
      new Thread(Listen) { IsBackground = true }.Start();
    }

    private void Listen()
    {
      try
      {
        while (true)
        {
          byte[] request = Read(2);
          int rest = request[1] == 0x03 ? 6 : request[1] == 0x10 ? 5 : -1;
          if (rest < 0)
          {
            port.DiscardInBuffer();
            continue;
          }
          request = request.Concat(Read(rest)).ToArray();
          if (request[1] == 0x10)
          {
            request = request.Concat(Read(request[6] + 2)).ToArray();
          }
          ModbusSlave slave = slaves.FirstOrDefault(x => x.Address == request[0]);
          if (slave == null || ModbusSlave.Crc(request, request.Length - 2) != (request[request.Length - 2] | request[request.Length - 1] << 8))
          {
            continue;
          }
          byte[] answer = slave.Answer(request);
          ushort crc = ModbusSlave.Crc(answer, answer.Length);
          answer = answer.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
          port.Write(answer, 0, answer.Length);
        }
      }
      catch (Exception)
      {
        // The port was closed.
      }
    }

    private byte[] Read(int count)
    {
      byte[] buffer = new byte[count];
      for (int offset = 0; offset < count;)
      {
        offset += port.Read(buffer, offset, count - offset);
      }
      return buffer;
    }

    public void Dispose()
    {
      port.Close();
    }
  }
}
