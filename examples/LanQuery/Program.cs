using System;
using SolriNix;

namespace LanQuery
{
    /// <summary>
    /// Driver for a LAN instrument that speaks text on a raw socket.
    /// </summary>
    class LanInstrument : SolriNix.CDrvSocket
    {
        public const int Port = 5025;

        protected override bool Open()
        {
            try
            {
                SocketOpen(Address, Port);
                return true;
            }
            catch
            {
                return false;
            }
        }

        protected override bool Close()
        {
            SocketClose();
            return true;
        }
    }

    class Program
    {
        /// <summary>
        /// LanQuery.exe [address [query]]: sends the query (default "*IDN?") to the instrument at
        /// the address (default localhost) and prints the reply.
        /// </summary>
        private static void Main(string[] args)
        {
            string address;
            if (!CDrv.ResolveLan(args.Length > 0 ? args[0] : "", "localhost", out address))
            {
                Console.WriteLine("'" + args[0] + "' is not a LAN address");
                return;
            }
            if (!CDrv.Init(new LanInstrument(), address, 2000))
            {
                Console.WriteLine(address + ": " + CDrv.EXCEPTION_OPEN_FAIL);
                return;
            }
            LanInstrument instrument = (LanInstrument)CDrv.GetDriverInstanceFromArray(address);
            string reply;
            instrument.Prompt(args.Length > 1 ? args[1] : "*IDN?", instrument.TimeOut, out reply);
            Console.Write(reply);
            instrument.SocketClose();
        }
    }
}
