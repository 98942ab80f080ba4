/*
 * Runs as a command-line tool that controls a CalPod API process by launching etrakapi.exe or by
 * sending a text command to it over TCP on localhost port 5045. Main accepts one to three
 * arguments, DoMain runs StartCalpod and sets exit code 1 when it reports failure, and the socket
 * is closed afterward. The first argument picks the action, and a second argument of "1" shows the
 * launched window.
 */
using System;
using System.Diagnostics;

namespace CalpodExec
{
    class Program : SolriNix.CDrvSocket
    {
        private static void Main(string[] args)
        {
            // Arguments beyond the second are accepted but never read.
            if (args == null || args.Length == 0 || args.Length > 3)
                return;

            Program p = new Program();
            p.DoMain(args);
        }

        private void DoMain(string[] args)
        {
            // The socket is closed even after a failure, and SocketClose does nothing if no
            // connection is open.
            if (!StartCalpod(args))
                Environment.ExitCode = 1;
            try
            {
                SocketClose();
            }
            catch
            { }
        }

        private bool StartCalpod(string[] command)
        {
            // GetValue gives the "" default when the value is missing and null when the key is
            // missing, and IsNullOrEmpty covers both. For example, "C:\Api" becomes
            // "C:\Api\etrakapi.exe".
            string appPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Agilent\CalPod API\CurrentVersion", @"Pathname", "");
            if (! string.IsNullOrEmpty(appPath))
            {
                if (!appPath.EndsWith(@"\"))
                    appPath += @"\";
                appPath += "etrakapi.exe";
            }
            else
                appPath = @"C:\Program Files\COM DEV\Calpod API\etrakapi.exe";
            ProcessStartInfo calpodStart = new ProcessStartInfo();
            calpodStart.CreateNoWindow = true;
            calpodStart.UseShellExecute = false;
            calpodStart.FileName = appPath;

            bool hideWindow = true;
            // For example, {"CALPOD:LAUNCH", " 1 "} trims to "1", so the "/calpod" argument is
            // left off.
            if (command.Length > 1 && command[1].Trim() == "1")
                hideWindow = false;

            switch (command[0])
            {
                case "CALP:QUIT":
                case "CALPOD:QUIT":
                    // Connection errors are ignored here, so QUIT reports success even when
                    // nothing is listening.
                    try
                    {
                        SocketOpen("localhost", 5045);
                        Send(command[0]);
                        SocketClose();
                    }
                    catch
                    { }
                    break;
                case "CALP:LAUN":
                case "CALP:LAUNCH":
                case "CALPOD:LAUN":
                case "CALPOD:LAUNCH":
                    // Any running instance is asked to quit first, which waits two seconds if it
                    // connects.
                    StopCalpod();
                    if (hideWindow)
                        calpodStart.Arguments = "/calpod";
                    calpodStart.WindowStyle = ProcessWindowStyle.Hidden;
                    calpodStart.CreateNoWindow = false;
                    try
                    {
                        using (Process p = Process.Start(calpodStart))
                        {
                            if (!p.Responding)
                                p.WaitForExit();
                        }
                    }
                    catch
                    {
                        return false;
                    }
                    break;
                default:
                    try
                    {
                        // Any other command is passed through unchanged, and a failed connection
                        // or send makes the exit code 1.
                        SocketOpen("localhost", 5045);
                        Send(command[0]);
                        SocketClose();
                    }
                    catch
                    {
                        return false;
                    }
                    break;
            }
            return true;
        }

        protected override bool Open()
        {
            // Returning false means CDrv.Init would treat this object as not opened and would not
            // register it.
            return false;
        }

        protected override bool Close()
        {
            return false;
        }

        /// <summary>
        /// Returns true only if a connection and send succeed, sending LAUNCH when hidden and SHOW
        /// otherwise.
        /// </summary>
        private bool IsAlreadyRunning(bool hide)
        {
            try
            {
                SocketOpen("localhost", 5045);
                if (hide)
                    Send("CALPOD:LAUNCH");
                else
                    Send("CALPOD:SHOW");
                SocketClose();
                return true;
            }
            catch { }
            return false;
        }

        private bool StopCalpod()
        {
            try
            {
                SocketOpen("localhost", 5045);
                Send("CALPOD:QUIT");
                SocketClose();
                System.Threading.Thread.Sleep(2000); // wait for the quit to complete
                return true;
            }
            catch 
            { 
            }
            return false;
        }

    }
}
