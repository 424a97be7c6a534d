/*
 * Talks to the terminal over TCP on a fixed port. Commands go out as raw UTF-8 text with no
 * framing, and reading stops when the reply ends its cpml element. Open creates a new socket each
 * time and Close disposes it, so the host and timeout from Init are reused for every exchange.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;
namespace JALRERA.PCPOS
{
    [ComVisible(false)]
    internal class SocketChannel : IChannel
    {
        private Socket socket;
        private String host;
        private Int32 port = 16028;
        private Boolean isOpen = false;
        private Int32 timeOut;
    
        public SocketChannel() 
        {
        }

        public void Init(String[] para)
        {
            this.host = para[0];
            // Converts seconds to milliseconds; zero or a negative value leaves the receive
            // timeout at its default of no timeout.
            this.timeOut = int.Parse(para[1]) * 1000;
        }

        public Boolean Open()
        {
            // Connect accepts the address text from Init. A failed connect closes the new socket
            // and rethrows, which PosCommander.Open reports as false.
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            if (timeOut > 0)
                socket.ReceiveTimeout = timeOut;
            try
            {
                socket.Connect(host, port);
            }
            catch (Exception)
            {
                socket.Close();
                throw;
            }
            IsOpen = true;

            return IsOpen;
        }

        public Boolean Close()
        {
            socket.Close();
            IsOpen = false;
            return IsOpen;
        }

        public int SendCommand(string command)
        {
            try
            {
                byte[] buf = Encoding.UTF8.GetBytes(command);
                socket.Send(buf, 0, buf.Length, SocketFlags.None);
            }
            catch (Exception ex)
            {
                return -1;
            }
            return 0;

        }

        public string GetResponse()
        {
            try
            {
                int recvsize = 0;
                // Each Receive fills at most 20480 bytes. The whole stream so far is decoded again
                // after every chunk, so a UTF-8 character split between chunks decodes correctly
                // once its last byte arrives.
                byte[] buffer = new byte[20480];
                MemoryStream received = new MemoryStream();
                string response = "";
                // Reads until the reply ends its cpml element or the terminal closes the
                // connection, then decodes it as UTF-8, as commands go out.
                while (!response.TrimEnd().EndsWith("</cpml>") && (recvsize = socket.Receive(buffer, SocketFlags.None)) > 0)
                {
                    received.Write(buffer, 0, recvsize);
                    response = Encoding.UTF8.GetString(received.ToArray());
                }
                return response;
            }
            catch (Exception ex)
            {
                return "";
            }

        }

        /// <summary>
        /// Nothing to discard, since each exchange uses a fresh connection.
        /// </summary>
        public void DiscardOutBuffer()
        {

        }

        public void DiscardInBuffer()
        {

        }
        public Boolean IsOpen
        {
            get
            {
                return isOpen;
            }
            set
            {
                isOpen = value;
            }
        }
    }
}
