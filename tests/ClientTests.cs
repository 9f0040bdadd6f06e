/*
 * Tests the start, stop and quit paths for client processes against real /bin/sh children. Each
 * client is a shell that writes its pid to a temporary file and then sleeps, so a test can check
 * through /proc whether the process still runs. `start` reads `m_result` straight after
 * `StartClient`, so it expects the result callback to have run by then; otherwise it returns -1.
 * `m_uuid` holds the uuid of the last started client, which the stop calls then use.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Zendara.Tests
{
  public class ClientTests
  {
    class Quit : QuitModule
    {
      public string m_result;
      protected override void onSuccess() { m_result = "success"; }
      protected override void onFailure() { m_result = "failure"; }
    }

    ProcessManagementModule m_module = new ProcessManagementModule();
    int m_result = -1;
    Uuid m_uuid;

    /// <summary>
    /// Returns the start result code; the uuid from the same callback stays in `m_uuid` for the
    /// stop calls.
    /// </summary>
    int start(string p_path, params string[] p_args)
    {
      m_module.StartClient(p_path, p_args, (p_result, p_uuid) => { m_result = p_result; m_uuid = p_uuid; });
      return m_result;
    }

    // Starts a shell client that runs p_script, then waits for it to tell its pid.
    int startShell(string p_script)
    {
      // A fresh file name per call, so concurrent or leftover runs never share a pid file.
      string pidFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      // With `sh -c`, the argument after the script becomes $0, so the script sees the pid file's
      // path as $0. Writing to "$0.tmp" and then moving it makes the file appear only once it is
      // complete. `exec sleep` keeps the same pid, so the recorded $$ is the pid of the process
      // that stays alive.
      Assert.Equal(Definitions.ProcessManagement.e_DX_PM_ClientStartResults_clientStartSuccess,
        start("/bin/sh", "-c", p_script + "; echo $$ > \"$0.tmp\"; mv \"$0.tmp\" \"$0\"; exec sleep 30", pidFile));
      // Waits at most 500 × 10 ms = 5 s; if the file never appears, the ReadAllText below throws.
      for (int i = 0; i < 500 && !File.Exists(pidFile); ++i)
        Thread.Sleep(10);
      int pid = int.Parse(File.ReadAllText(pidFile));
      File.Delete(pidFile);
      return pid;
    }

    static bool running(int p_pid)
    {
      return Directory.Exists("/proc/" + p_pid);
    }

    [Fact]
    public void StartedClientRunsUntilStopped()
    {
      int pid = startShell("true");
      Assert.True(running(pid));

      // Stopping the same uuid a second time returns false, so a stopped client is forgotten.
      Assert.True(m_module.stopClient(m_uuid));
      Assert.False(running(pid));
      Assert.False(m_module.stopClient(m_uuid));
    }

    [Fact]
    public void ClientsThatCannotStartAndUuidsThatAreUnknown()
    {
      // An unknown path reports clientNotFound and starts nothing.
      Assert.Equal(Definitions.ProcessManagement.e_DX_PM_ClientStartResults_clientNotFound, start("/nonexistent/client"));
      int pid = startShell("true");
      Uuid first = m_uuid;
      // Same executable with different arguments is still reported as duplicateClient.
      Assert.Equal(Definitions.ProcessManagement.e_DX_PM_ClientStartResults_duplicateClient, start("/bin/sh", "-c", "true"));

      Assert.False(m_module.stopClient(new Uuid { m_id = new[] { 1, 2, 3 } }));
      Assert.False(m_module.stopClientInstance(first, new Uuid { m_id = new[] { 1, 2, 3 } }));
      Assert.True(running(pid));
      // Per this test, an empty instance uuid is accepted for the known client and stops it.
      Assert.True(m_module.stopClientInstance(first, new Uuid()));
      Assert.False(running(pid));
    }

    [Fact]
    public void QuitRequestEndsTheClients()
    {
      int pid = startShell("true");
      Quit quit = new Quit();
      quit.setTimeout(2000);
      quit.sendRequest(Definitions.Quit.e_dx_QuitType_standard);

      Assert.Equal("success", quit.m_result);
      Assert.False(running(pid));
    }

    [Fact]
    public void QuitRequestFailsOnAClientIgnoringIt()
    {
      // Signals ignored with trap stay ignored across exec, so the sleeping process ignores TERM
      // as well.
      int pid = startShell("trap '' TERM");
      Quit quit = new Quit();
      quit.setTimeout(200);
      quit.sendRequest(Definitions.Quit.e_dx_QuitType_standard);
      Assert.Equal("failure", quit.m_result);
      Assert.True(running(pid));

      // The test expects this quit type to end the client that ignored the standard one.
      quit.sendRequest(Definitions.Quit.e_dx_QuitType_all);
      Assert.Equal("success", quit.m_result);
      Assert.False(running(pid));
    }
  }
}
