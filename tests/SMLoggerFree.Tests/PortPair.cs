/*
 * Supplies linked pseudo-terminal pairs by running socat, plus the polling wait that every test
 * uses for background work. Parallel test runs are off for the whole assembly because tests share
 * the ModBusDevicesCollection singleton and Settings.Instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SMLoggerFree.Tests
{
  /// <summary>
  /// A serial port pair made by socat: the program opens ProgramSide, the device stand-in DeviceSide.
  /// </summary>
  public sealed class PortPair : IDisposable
  {
    private readonly Process socat;
    public string ProgramSide { get; }
    public string DeviceSide { get; }

    public PortPair()
    {
      string folder = Directory.CreateTempSubdirectory("smlogger").FullName;
      ProgramSide = Path.Combine(folder, "A");
      DeviceSide = Path.Combine(folder, "B");
      // raw,echo=0 passes bytes through unchanged, and link= places a symlink to each pty at the
      // given path.
      socat = Process.Start("socat", $"pty,raw,echo=0,link={ProgramSide} pty,raw,echo=0,link={DeviceSide}");
      // socat creates the links asynchronously, so the constructor returns only once both exist.
      WaitFor(() => File.Exists(ProgramSide) && File.Exists(DeviceSide));
    }

    public static void WaitFor(Func<bool> condition)
    {
      // Polls for up to 15 seconds, then fails the test with this message.
      Assert.True(SpinWait.SpinUntil(condition, 15000), "the condition did not come true in time");
    }

    public void Dispose()
    {
      socat.Kill();
      socat.WaitForExit();
    }
  }
}
