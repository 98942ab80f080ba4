// Stand-in for the outside API program etrakapi.exe that CalpodExec launches and commands; not the
// real program. "/register" records this folder in the registry as the API's installer would;
// otherwise it prints its arguments, listens on localhost port 5045 and prints each command it
// gets, until CALP:QUIT or CALPOD:QUIT. It sends no replies.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace EtrakApiStub
{
    class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "/register")
            {
                string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
                Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Agilent\CalPod API\CurrentVersion", @"Pathname", folder);
                return;
            }
            Console.WriteLine("etrakapi started with '" + string.Join(" ", args) + "'");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 5045);
            listener.Start();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Console.WriteLine("etrakapi got '" + line + "'");
                        if (line == "CALP:QUIT" || line == "CALPOD:QUIT")
                            return;
                    }
                }
            }
        }
    }
}
