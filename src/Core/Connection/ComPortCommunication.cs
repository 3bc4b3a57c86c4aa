/*
 * Speaks Modbus RTU over one serial port. The two public operations build a request body, and
 * Request appends the CRC, writes the frame, reads the reply through Receive and checks it. One
 * lock covers opening, closing and each write-then-read exchange, so devices sharing the port from
 * different threads never interleave frames. Failures surface as exceptions: a timeout, a bad CRC
 * or a Modbus exception reply.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace EPROQCv2.Connection
{
  /// <summary>
  /// Modbus RTU master on one serial port: function 0x03 (read holding registers) and 0x10 (write
  /// multiple registers). The devices on one port share it, so requests are made one at a time.
  /// </summary>
  public class ComPortCommunication
  {
    private readonly SerialPort port;
    private readonly object sync = new object();

    public ComPortCommunication(string portName, int baudRate)
    {
      port = new SerialPort(portName, baudRate) { ReadTimeout = 1000, WriteTimeout = 1000 };
    }

    public static string[] getPorts()
    {
      return SerialPort.GetPortNames();
    }

    public void Connect()
    {
      lock (sync)
      {
        if (!port.IsOpen)
        {
          port.Open();
        }
      }
    }

    public void Disconnect()
    {
      lock (sync)
      {
        if (port.IsOpen)
        {
          port.Close();
        }
      }
    }

    public ushort[] ReadHoldingRegisters(int slave, int address, int count)
    {
      // The reply is address, function, byte count, two bytes per register and two CRC bytes, so 5
      // + 2 * count bytes, e.g. 9 for two registers.
      byte[] answer = Request(new byte[] { (byte)slave, 0x03, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count }, 5 + 2 * count);
      ushort[] registers = new ushort[count];
      for (int i = 0; i < count; i++)
      {
        // Data starts at byte 3, and each register is big-endian.
        registers[i] = (ushort)(answer[3 + 2 * i] << 8 | answer[4 + 2 * i]);
      }
      return registers;
    }

    public void WriteMultipleRegisters(int slave, int address, ushort[] values)
    {
      byte[] frame = new byte[7 + 2 * values.Length];
      frame[0] = (byte)slave;
      frame[1] = 0x10;
      frame[2] = (byte)(address >> 8);
      frame[3] = (byte)address;
      // frame[4], the high byte of the register count, stays 0.
      frame[5] = (byte)values.Length;
      frame[6] = (byte)(2 * values.Length);
      for (int i = 0; i < values.Length; i++)
      {
        frame[7 + 2 * i] = (byte)(values[i] >> 8);
        frame[8 + 2 * i] = (byte)values[i];
      }
      // The normal reply echoes address, function, start and count, plus the CRC, which makes 8
      // bytes.
      Request(frame, 8);
    }

    private static ushort Crc(byte[] data, int length)
    {
      // This is the Modbus CRC-16: it starts at 0xFFFF and uses the reflected polynomial 0xA001.
      // Request sends it low byte first.
      ushort crc = 0xFFFF;
      for (int i = 0; i < length; i++)
      {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++)
        {
          crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
        }
      }
      return crc;
    }

    private byte[] Request(byte[] frame, int answerLength)
    {
      byte[] request = new byte[frame.Length + 2];
      frame.CopyTo(request, 0);
      ushort crc = Crc(frame, frame.Length);
      request[frame.Length] = (byte)crc;
      request[frame.Length + 1] = (byte)(crc >> 8);
      byte[] answer = new byte[answerLength];
      lock (sync)
      {
        // Leftover bytes from an earlier, timed-out reply would otherwise be read as the start of
        // this one.
        port.DiscardInBuffer();
        port.Write(request, 0, request.Length);
        // An exception reply is five bytes long: address, function | 0x80, code and the CRC.
        Receive(answer, 0, 5);
        if ((answer[1] & 0x80) == 0)
        {
          Receive(answer, 5, answerLength - 5);
        }
        else
        {
          answerLength = 5;
        }
      }
      // This check runs outside the lock. An exception reply is checked over its five bytes only.
      if (Crc(answer, answerLength - 2) != (answer[answerLength - 2] | answer[answerLength - 1] << 8))
      {
        throw new IOException("Ошибка контрольной суммы в ответе устройства");
      }
      if ((answer[1] & 0x80) != 0)
      {
        throw new IOException("Устройство ответило ошибкой Modbus, код " + answer[2]);
      }
      return answer;
    }

    private void Receive(byte[] buffer, int offset, int count)
    {
      try
      {
        while (count > 0)
        {
          int read = port.Read(buffer, offset, count);
          offset += read;
          count -= read;
        }
      }
      catch (TimeoutException)
      {
        throw new TimeoutException("Устройство не отвечает");
      }
    }
  }
}
