/*
 * Runs the built CalpodExec.exe as a child process and checks what reaches localhost port 5045,
 * where either the test's own TcpListener plays the API or a real etrakapi.exe listens. Run starts
 * an executable from the test folder, and the launch test gives it its own registry folder.
 * RunToEnd expects exit code 0 within 20 s. Received returns everything one connection sent, and
 * FirstLine reads one line of a process's output. The launch test expects etrakapi's printed lines
 * to appear on CalpodExec's redirected output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built CalpodExec.exe as a user does. Every test here uses port 5045, and xunit runs
    /// the tests of one class one after another.
    /// </summary>
    public class CalpodExecTests
    {
        private static Process Run(string exe, string registry, params string[] args)
        {
            // Each argument is wrapped in double quotes, so "ANY:OTHER TEXT" arrives as one
            // argument rather than two.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe),
                string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            // Shell execution must be off for standard output to be redirected and for
            // EnvironmentVariables to apply.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Under Mono the registry is kept in files below MONO_REGISTRY_PATH, so a fresh folder
            // keeps registrations from leaking between runs.
            if (registry != null)
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            return Process.Start(info);
        }

        private static void RunToEnd(params string[] args)
        {
            using (Process p = Run("CalpodExec.exe", null, args))
            {
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(0, p.ExitCode);
            }
        }

        private static string Received(TcpListener api)
        {
            // ReadToEnd returns only once the sender closes its side, so this yields the whole
            // command text. It blocks if nothing connects.
            using (TcpClient client = api.AcceptTcpClient())
                return new StreamReader(client.GetStream()).ReadToEnd();
        }

        private static string FirstLine(Process p)
        {
            // A timed wait makes a silent process fail the test after 20 s instead of hanging it.
            Task<string> line = p.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(20000));
            return line.Result;
        }

        [Fact]
        public void OtherTextIsPassedOnAsOneLine()
        {
            TcpListener api = new TcpListener(IPAddress.Loopback, 5045);
            api.Start();
            try
            {
                RunToEnd("ANY:OTHER TEXT");
                Assert.Equal("ANY:OTHER TEXT\n", Received(api));
            }
            finally
            {
                api.Stop();
            }
        }

        [Fact]
        public void QuitReachesTheApiAndEndsQuietlyWithoutOne()
        {
            TcpListener api = new TcpListener(IPAddress.Loopback, 5045);
            api.Start();
            try
            {
                RunToEnd("CALPOD:QUIT");
                Assert.Equal("CALPOD:QUIT\n", Received(api));
                // With no arguments, nothing is expected to connect; Pending stays false.
                RunToEnd();
                Assert.False(api.Pending());
            }
            finally
            {
                api.Stop();
            }
            // No listener remains at this point, and a quit command must still exit with code 0.
            RunToEnd("CALP:QUIT");
        }

        [Fact]
        public void LaunchStartsTheRegisteredApiAndRelaunchQuitsTheOldOne()
        {
            string registry = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Run("etrakapi.exe", registry, "/register").WaitForExit();
            // Expected to start the registered etrakapi with the argument "/calpod".
            Process first = Run("CalpodExec.exe", registry, "CALPOD:LAUNCH");
            Process second = null;
            try
            {
                Assert.Equal("etrakapi started with '/calpod'", FirstLine(first));
                // A second launch is expected to send CALPOD:QUIT to the running API before
                // starting its own, this time with no arguments.
                second = Run("CalpodExec.exe", registry, "CALP:LAUN", "1");
                Assert.Equal("etrakapi got 'CALPOD:QUIT'", FirstLine(first));
                Assert.True(first.WaitForExit(20000));
                Assert.Equal("etrakapi started with ''", FirstLine(second));
                RunToEnd("CALPOD:QUIT");
                Assert.Equal("etrakapi got 'CALPOD:QUIT'", FirstLine(second));
                Assert.True(second.WaitForExit(20000));
            }
            finally
            {
                // Sends a quit to any API still running so that port 5045 is free for the next
                // test.
                RunToEnd("CALPOD:QUIT");
                Directory.Delete(registry, true);
            }
        }
    }
}
