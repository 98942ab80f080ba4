/*
 * Tests the driver library through TestDriver against a TcpListener. Because xunit builds a new
 * instance for each test, every test gets its own listener on a port the OS chooses, plus a new
 * driver. Connect opens the driver's socket and returns the listener's end of that connection.
 * Read and Write work on that end as the instrument does, and Dispose closes both sides.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolriNix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The driver library's jobs through a driver of the test's own, with a TcpListener on a free
    /// localhost port playing the instrument.
    /// </summary>
    public class SolriNixTests : IDisposable
    {
        /// <summary>
        /// Open connects to Address on the test-set Port and turns any exception into false. Close
        /// only records that it was called. Fail raises an error from inside a TestDriver method,
        /// so the message names that method.
        /// </summary>
        private class TestDriver : CDrvSocket
        {
            public int Port;
            public bool Closed;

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
                Closed = true;
                return true;
            }

            public void Fail(string message)
            {
                ThrowEx(message);
            }
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port, which the constructor then reads back.
        /// </summary>
        private readonly TcpListener instrument = new TcpListener(IPAddress.Loopback, 0);
        private readonly TestDriver driver = new TestDriver();
        private int port;

        public SolriNixTests()
        {
            instrument.Start();
            port = ((IPEndPoint)instrument.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            driver.SocketClose();
            instrument.Stop();
        }

        private NetworkStream Connect()
        {
            driver.SocketOpen("127.0.0.1", port);
            NetworkStream stream = instrument.AcceptTcpClient().GetStream();
            // A 5 s read timeout makes a missing byte fail the test instead of blocking it.
            stream.ReadTimeout = 5000;
            return stream;
        }

        private static string Read(NetworkStream stream, int count)
        {
            byte[] data = new byte[count];
            // Stream.Read may return fewer bytes than asked, so the loop runs until exactly count
            // bytes are in.
            for (int read = 0; read < count; )
                read += stream.Read(data, read, count - read);
            return Encoding.ASCII.GetString(data);
        }

        private static void Write(NetworkStream stream, string text)
        {
            stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
            // The pause gives the bytes time to arrive before the driver reads.
            Thread.Sleep(100);
        }

        [Fact]
        public void InitRegistersOnlyADriverWhoseOpenSucceeds()
        {
            driver.Port = port;
            Assert.True(CDrv.Init(driver, "127.0.0.1", 3));
            Assert.Equal(3, driver.TimeOut);
            Assert.Same(driver, CDrv.GetDriverInstanceFromArray("127.0.0.1"));
            Assert.False(driver.Closed);

            TestDriver refused = new TestDriver();
            // With the listener stopped, Open fails. Init is expected to return false, call Close,
            // and register nothing.
            instrument.Stop();
            refused.Port = port;
            Assert.False(CDrv.Init(refused, "localhost", 3));
            Assert.True(refused.Closed);
            Assert.Null(CDrv.GetDriverInstanceFromArray("localhost"));
        }

        [Fact]
        public void AddressesAreCheckedByKind()
        {
            string address;
            Assert.True(CDrv.ResolveGpib("", "GPIB0::1", out address));
            Assert.Equal("GPIB0::1", address);
            // A GPIB address is kept as given, lowercase included. An address of the wrong kind
            // yields false and an empty address.
            Assert.True(CDrv.ResolveGpib("gpib0::5", "GPIB0::1", out address));
            Assert.Equal("gpib0::5", address);
            Assert.False(CDrv.ResolveGpib("localhost", "GPIB0::1", out address));
            Assert.Equal("", address);

            Assert.True(CDrv.ResolveLan("", "localhost", out address));
            Assert.Equal("localhost", address);
            Assert.True(CDrv.ResolveLan("instrument.local", "localhost", out address));
            Assert.Equal("instrument.local", address);
            Assert.False(CDrv.ResolveLan("TCPIP0::instrument::INSTR", "localhost", out address));
            Assert.Equal("", address);
        }

        [Fact]
        public void ErrorsNameTheCallerAndTheAddress()
        {
            Exception error = Assert.Throws<Exception>(() => driver.Fail("boom"));
            // Format: 'Class:Method' at 'Line n' (address) reported 'text'. It shows "(unknown)"
            // while Address is unset.
            Assert.Matches(@"^'TestDriver:Fail' at 'Line \d+' \(unknown\) reported 'boom'$", error.Message);

            driver.Address = "GPIB0::7";
            // The Exception overload names ThrowEx itself as the caller and reports the
            // exception's message.
            error = Assert.Throws<Exception>(() => driver.ThrowEx(new InvalidOperationException("bad state")));
            Assert.Matches(@"^'CDrv:ThrowEx' at 'Line \d+' \(GPIB0::7\) reported 'bad state'$", error.Message);
        }

        [Fact]
        public void TextGoesOutAsLinesAndRepliesComeBackLineByLine()
        {
            NetworkStream stream = Connect();
            // Reopening while connected, here to port 1, is expected to keep the first connection:
            // *RST still arrives on it.
            driver.SocketOpen("127.0.0.1", 1);
            driver.Send("*RST");
            Assert.Equal("*RST\n", Read(stream, 5));

            // This line is already waiting when Prompt starts, yet it is absent from the reply.
            Write(stream, "stale\n");
            Task.Run(() =>
            {
                // The query goes out ending in "\r\n", and the reply's "\r\n" comes back as "\n".
                if (Read(stream, 7) == "*IDN?\r\n")
                    Write(stream, "A\r\nB\n");
            });
            string reply;
            driver.Prompt("*IDN?", 5000, out reply);
            Assert.Equal("A\nB\n", reply);

            // With false as the last argument, a timeout returns an empty reply. The default
            // throws instead.
            driver.Prompt("*OPC?", 5, out reply, false);
            Assert.Equal("", reply);
            AssertFails(() => driver.Prompt("*OPC?", 100, out reply), "Timeout while reading from 127.0.0.1 ");

            driver.SocketClose();
            // Both timed-out queries did reach the instrument. After SocketClose, a read of 0
            // shows the connection was closed.
            Assert.Equal("*OPC?\r\n*OPC?\r\n", Read(stream, 14));
            Assert.Equal(0, stream.Read(new byte[1], 0, 1));

            NetworkStream cut = Connect();
            Task.Run(() =>
            {
                Read(cut, 7);
                Write(cut, "partial");
                cut.Close();
            });
            // Text with no line end followed by a closed connection must end in the timeout error.
            // Running it as a task lets a hang fail the assert.
            Task prompt = Task.Run(() => AssertFails(() => driver.Prompt("*IDN?", 5000, out reply), "Timeout while reading from 127.0.0.1 "));
            Assert.True(prompt.Wait(10000));
        }

        [Fact]
        public void BlocksCarryAnIeeeDefiniteLengthHeader()
        {
            NetworkStream stream = Connect();
            driver.IEEEBlockSet("DATA ", Encoding.ASCII.GetBytes("hello world"), true);
            // 11 data bytes give the length "11", which has 2 digits, so the header is "#211". The
            // true argument adds the "\n".
            Assert.Equal("DATA #211hello world\n", Read(stream, 21));

            // "#15" means one length digit and a length of 5, so exactly "world" is returned.
            Write(stream, "#15world");
            Assert.Equal("world", Encoding.ASCII.GetString(driver.IEEEBlockGet(1000)));

            AssertFails(() => driver.IEEEBlockGet(100), "Timeout during IEEEBlockGet");
            // The header promises 5 bytes but only 3 follow, so the read times out.
            Write(stream, "#15wor");
            AssertFails(() => driver.IEEEBlockGet(100), "Timeout during IEEEBlockGet");
        }

        private static void AssertFails(Action call, string start)
        {
            // Only the start of the message is checked, since the text after it is not fixed here.
            Assert.StartsWith(start, Assert.Throws<Exception>(call).Message);
        }
    }
}
