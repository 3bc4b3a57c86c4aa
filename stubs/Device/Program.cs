// Runs the device stand-in by hand: Device <port> <slave address>.
using System;

namespace Device
{
  public static class Program
  {
    public static void Main(string[] args)
    {
      using (new SerialLine(args[0], new ModbusSlave(byte.Parse(args[1]))))
      {
        Console.WriteLine("Устройство " + args[1] + " на порту " + args[0] + ". Enter завершает работу.");
        Console.ReadLine();
      }
    }
  }
}
