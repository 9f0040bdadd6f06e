/*
 * Tests the TCP and serial transports against local endpoints. TCP targets are loopback listeners
 * on ports chosen by the system (port 0). The serial port is the device side of a pseudo-terminal,
 * whose settings are read back with stty.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

namespace Zendara.Tests
{
  public class ProtocolTests
  {
    [Fact]
    public void TcpProtocolConnectsToEachTarget()
    {
      TcpListener first = new TcpListener(IPAddress.Loopback, 0);
      TcpListener second = new TcpListener(IPAddress.Loopback, 0);
      first.Start();
      second.Start();
      TcpProtocol protocol = new TcpProtocol();

      protocol.addTarget("127.0.0.1:" + ((IPEndPoint) first.LocalEndpoint).Port);
      protocol.addTarget("127.0.0.1:" + ((IPEndPoint) second.LocalEndpoint).Port);
      // Pending is already true, so addTarget opens its connection before it returns, once for
      // each target.
      Assert.True(first.Pending());
      Assert.True(second.Pending());
      first.Stop();
      second.Stop();
    }

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int p_flags);
    [DllImport("libc")] static extern int grantpt(int p_fd);
    [DllImport("libc")] static extern int unlockpt(int p_fd);
    [DllImport("libc")] static extern IntPtr ptsname(int p_fd);
    [DllImport("libc")] static extern int close(int p_fd);

    [Fact]
    public void SerialPortTakesItsLineSettings()
    {
      // A pseudo-terminal stands in for the device; its driver keeps 8 data bits and no parity.
      int master = posix_openpt(2 | 0x100);
      // Each libc call must succeed in turn before the device side can be opened by name.
      Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
      // ptsname gives the path of the device side that the protocol opens.
      string device = Marshal.PtrToStringAnsi(ptsname(master));

      SerialProtocol protocol = new SerialProtocol();
      protocol.setPort(device, 19200, 8, 0, 2);
      // stty -F reads the current line settings of that device while the pseudo-terminal is still
      // open.
      Process stty = Process.Start(new ProcessStartInfo("stty", "-F " + device + " -a") { RedirectStandardOutput = true });
      string settings = stty.StandardOutput.ReadToEnd();
      stty.WaitForExit();
      close(master);

      Assert.Contains("speed 19200 baud", settings);
      // Splitting into words makes Contains compare whole flags, so "cstopb" does not match
      // "-cstopb".
      string[] flags = settings.Split(new[] { ' ', '\n' });
      foreach (string flag in new[] { "cs8", "-parenb", "cstopb" })
        Assert.Contains(flag, flags);
    }
  }
}
