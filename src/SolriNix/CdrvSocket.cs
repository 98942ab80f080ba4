using System;
using System.Net.Sockets;
using System.Text;

namespace SolriNix
{
    public abstract class CDrvSocket:CDrv
    {
    #region Socket connections

    #region Private Variables
    /// <summary>
    /// Both fields are set only by ClientConnect, and error messages read them through IP_Address.
    /// </summary>
    private Int32 _Port_number;		// port number for the connection
    private string _IP_Address;
    
    #endregion

    #region Connections
    /// <summary>
    /// The call is ignored while a client exists, even when the address or port differs from the
    /// open one.
    /// </summary>
    public void SocketOpen(string address, Int32 port)
    {

        // When the GUI starts up it tries to connect to all instruments. A lot of the connection calls in the
        // driver library time out. If we attemmpt to connect to an instrument that is already connected, its
        // a waste of time. So wer return without timeouts if it is.
        if (client != null)
            return;
        ClientConnect(address, port);
    }

    public void SocketClose()
    {
        // The reserve of above.
        if (client == null)
            return;
        ClientClose();
    }


    #endregion

   
    #region Socket Communications

    private TcpClient client = null;				// client side connection
    private NetworkStream stream = null;

  
    public void Send(string buff)
    {
        // The write timeout is always 5000 ms, whatever the TimeOut field holds.
        stream.WriteTimeout = 5000;
        try
        {
           
            // Append a new line character. We depend on this character to
            // terminate the prompt function below.
            
            byte[] bytes = Encoding.ASCII.GetBytes(buff + "\n");
           
            // write() will throw an exception if for some reason we are not able to send all the bytes in the buffer.
            if (bytes.Length > client.SendBufferSize)
            {
                // 4Kb may not be enough, buffer could be larger, so need to increase it at this point
                client.SendBufferSize = bytes.Length + 2;

            }

            stream.Write(bytes, 0, bytes.Length);

        }
        catch (Exception ex)
        {
            throw new Exception("Unable to write data to " + IP_Address + " " + ex.Message);
        }
        
    }

    public void Prompt(string cmd, int timeout, out string outdata)
    {
        Prompt(cmd, timeout, out outdata, true);
    }


    public void Prompt(string cmd, int readtimeout, out string outdata, bool CatchExp)
    {
        stream.WriteTimeout = 5000;

        // Reads wait at least 20 ms. For example, 5 becomes 20 and 100 stays 100.
        if (readtimeout < 20) { stream.ReadTimeout = 20; }
        else { stream.ReadTimeout = readtimeout; }

        client.Client.Blocking = true;

        // flush out any existing data in the buffer before we send
        // a query
        if (cmd != null && cmd.Length > 0)
        {
            try
            {
                byte[] flush = new byte[1];
                // Leftover bytes from an earlier reply are discarded one at a time, so they are
                // not taken as the answer to this command.
                while (client.Available > 0)
                    stream.Read(flush, 0, flush.Length);

                // Append a new line character. We depend on this character to terminate the prompt function below.
                byte[] writebytes = Encoding.ASCII.GetBytes(cmd + "\r" + "\n");

                // write() will throw an exception if for some reason we are not able to send all the bytes in the buffer.
                if (writebytes.Length > client.SendBufferSize)
                {
                   client.SendBufferSize = writebytes.Length + 2;

                }

                stream.Write(writebytes, 0, writebytes.Length);
            }

            catch (Exception ex)
            {
                throw new Exception("Unable to write data to " + IP_Address + " " + ex.Message);
            }
        }

        // Read 1 byte at a time until the terminating character is found.

        try
        {
            byte[] rbuffer = new byte[1];
            outdata = "";
            do
            {
                int nbytes = stream.Read(rbuffer, 0, rbuffer.Length);
                if (nbytes > 0)
                {
                    outdata += Encoding.ASCII.GetString(rbuffer, 0, nbytes);
                }
                else
                    throw new Exception("Connection closed before the line terminator");
            }
            while (!outdata.Contains("\n") || client.Available > 0);
        } 
        catch (Exception ex)
        {
            // clear the buffer; the exception is only rethrown when the caller asks for it.
            outdata = "";
            // When CatchExp is false, a timeout gives back an empty string instead of throwing.
            if (CatchExp)
            {
            throw new Exception("Timeout while reading from " + IP_Address + " " + ex.Message);
            }
        }

        // get rid of remaining \r\n chars
        string[] split = outdata.Split(new Char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        outdata = "";
        if (split != null && split.Length > 0)
        {
            foreach (string item in split)
            {
                outdata += item + "\n";
            }
        }

    }

    public void IEEEBlockSet(string cmd, byte[] data, bool SendTerminator)
    {
        stream.WriteTimeout = 5000;

        try
        {
            string szDataLength = data.Length.ToString();
            // This is the IEEE 488.2 definite-length header: '#', the digit count, then the
            // length. For 1500 data bytes it is "#41500".
            string document = String.Format("{0}#{1}{2}", cmd, szDataLength.Length, szDataLength);
        
            byte[] writebytes = Encoding.ASCII.GetBytes(document);

            // write() will throw an exception if for some reason we are not able to send all the bytes in the buffer.
            if (writebytes.Length > client.SendBufferSize)
            {
                client.SendBufferSize = writebytes.Length + 2;
            }

            // Send command and IEEE block header to instrument
            stream.Write(writebytes, 0, writebytes.Length);
            

            int offset = 0;
            while (true)
            {
                int remaining = data.Length - offset;
                if (remaining == 0)
                    break;
                // The data is written in pieces no larger than the send buffer.
                if (remaining > client.SendBufferSize)
                    remaining = client.SendBufferSize;
                stream.Write(data, offset, remaining);
                offset += remaining;
            }

            // Optionally send command terminator
            if (SendTerminator)
            {
                writebytes = System.Text.Encoding.ASCII.GetBytes("\n");
                stream.Write(writebytes, 0, writebytes.Length);
            }

        }
        catch (Exception ex)
        {
            throw new Exception("Unable to write data to " + IP_Address + " " + ex.Message);
        }
    }

    /// <summary>
    /// Execute IEEE488.2b block query, return buffer
    /// </summary>
    /// <returns>byte array containing response</returns>
    public byte[] IEEEBlockGet(int TimeoutMs)
    {
        int elapsedMs = 0;

       
        // The first two bytes are '#' and a single digit, which gives how many length digits
        // follow.
        while (client.Available < 2)
        {
            System.Threading.Thread.Sleep(20);
            elapsedMs += 20;
            if (elapsedMs > TimeoutMs)
                throw new Exception("Timeout during IEEEBlockGet");
        }

        // Read the response
        byte[] responseHeader = new byte[2];
        
        // Read 2 bytes for the IEEE488.2b block header
        stream.Read(responseHeader, 0, responseHeader.Length);
        string headerString = Encoding.ASCII.GetString(responseHeader);

        // Read the block length
        int block2size = Convert.ToInt32(headerString.Substring(1));

        // Read the number of bytes specified in block 2
        elapsedMs = 0;
        while (client.Available < block2size)
        {
            System.Threading.Thread.Sleep(20);
            elapsedMs += 20;
            if (elapsedMs > TimeoutMs)
                throw new Exception("Timeout during IEEEBlockGet");
        }
        byte[] block2 = new byte[block2size];
        stream.Read(block2, 0, block2.Length);
        // For "#41500", block2 is "1500", so 1500 data bytes follow.
        string block2string = Encoding.ASCII.GetString(block2);
        int block3size = Convert.ToInt32(block2string);




        // Retreive the data
        byte[] response = new byte[block3size];
        int offset = 0;
        while (true)
        {
            int remaining = response.Length - offset;
            if (remaining == 0)
                return response;
            if (remaining > client.ReceiveBufferSize)
                remaining = client.ReceiveBufferSize;
            if (client.Available >= remaining)
            {
                stream.Read(response, offset, remaining);
                offset += remaining;
            }
            else
            {

                System.Threading.Thread.Sleep(20);
                // elapsedMs is not reset after the length wait, so the data read gets only what is
                // left of TimeoutMs.
                elapsedMs += 20;
                if (elapsedMs > TimeoutMs)
                    break;
            }
        }

        throw new Exception("Timeout during IEEEBlockGet");
    }

    #endregion
      
    #region Private following helper methods for Connect and Close

    private string IP_Address
    {
        get
        {
            return this._IP_Address;
        }
    }

    private Int32 Port_number
    {
        get
        {
            return this._Port_number;
        }
    }

    // Connect to a remote device and open a client side port on the same
    private void ClientConnect(string ipaddress, Int32 port)
    {
        this._Port_number = port;
        this._IP_Address = ipaddress;
        
        try
        {
            this.client = new TcpClient(this.IP_Address, this.Port_number);
            client.NoDelay = true;
            stream = this.client.GetStream();

        }
        catch (Exception ex)
        {
            throw new Exception("Unable to connect to " + IP_Address + " " + ex.Message);

        }
    }


    // Disconnect from the remote device and close this end of the socket connection.
    private void ClientClose()
    {
        stream.Close();
        client.Close();
        client = null;
        stream = null;

    }

    private void ShutDown(System.Net.Sockets.SocketShutdown sh)
    {
    }
    
    private byte[] SocketGet()
    {
        if (client.Available == 0)
            return null;
        byte[] byteBuffer = new byte[client.Available];

        stream.Read(byteBuffer, 0, byteBuffer.Length);
        return byteBuffer;
       
    }


    #endregion

   
    #endregion
    }
}
