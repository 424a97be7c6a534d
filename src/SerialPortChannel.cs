/*
 * Talks to the terminal over a serial port. Each command is wrapped in a frame with a length and
 * an XOR checksum, and a one-byte reply is awaited before a framed response is read. Init must run
 * before Open, because it sets the port name, baud rate and timeouts. PosCommander opens and
 * closes the port around each exchange.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Runtime.InteropServices;
namespace JALRERA.PCPOS
{
    [ComVisible(false)]
    public class SerialPortChannel : IChannel
    {
        private SerialPort serialPort;
        private Boolean isOpen = false;

        public SerialPortChannel()
        {
            serialPort = new SerialPort();
            serialPort.Parity = Parity.None;
            serialPort.StopBits = StopBits.One;
            serialPort.ReadBufferSize = 10240;
            // Init replaces this write timeout with the configured one.
            serialPort.WriteTimeout = 120000;
        }
        public Int32 TimeOut { get; set; }
        public String Port { get; set; }
        public Int32 BaudRate { get; set; }
        #region IChannel Members

        public void Init(String[] para)
        {
            this.Port = para[0];
            this.BaudRate = int.Parse(para[1]);
            
            // The timeout arrives in seconds; for example, 60 becomes 60000 ms for both reads and
            // writes.
            this.TimeOut = int.Parse(para[2]) * 1000;
            this.serialPort.BaudRate = this.BaudRate;
            serialPort.ReadTimeout = this.TimeOut;
            serialPort.WriteTimeout = this.TimeOut;

            serialPort.PortName = this.Port;
        }

        public Boolean Open()
        {
                serialPort.Open();
                IsOpen = true;
                
            return IsOpen;
        }

        public Boolean Close()
        {
                serialPort.Close();
                IsOpen = false;
            return IsOpen;
        }

        public int SendCommand(string command)
        {
            try
            {
                // Frame layout: 2, 1, the payload length low byte first, the payload, the XOR of
                // all payload bytes, then 3. For the one-byte command R the frame is 2, 1, 1, 0,
                // R, R, 3, since the XOR of a single byte is that byte; a 300-byte payload has
                // length bytes 44 and 1.
                byte[] sendBuf = new byte[6];
                int trycount = 0;
                do
                {
                    byte[] buf = Encoding.UTF8.GetBytes(command);
                    byte checkSum = 0;
                    sendBuf[0] = 2;
                    sendBuf[1] = 1;
                    sendBuf[2] = (byte)(buf.Length % 256);
                    sendBuf[3] = (byte)(buf.Length / 256);
                    foreach (byte b in buf)
                    {
                        checkSum ^= b;
                    }
                    sendBuf[4] = checkSum;
                    sendBuf[5] = 3;

                    // Stale bytes are dropped first so that the byte read below belongs to this
                    // send.
                    this.serialPort.DiscardOutBuffer();
                    this.serialPort.DiscardInBuffer();
                    this.serialPort.Write(sendBuf, 0, 4);
                    this.serialPort.Write(buf, 0, buf.Length);
                    this.serialPort.Write(sendBuf.Skip(4).ToArray(), 0, 2);

                    // ReadByte blocks up to the read timeout. A timeout throws, which ends the
                    // retries at once and returns -1; any byte other than 5 counts as a failed
                    // try.
                    byte ret = (byte)this.serialPort.ReadByte();
                    if (ret == 5)
                    {
                        Thread.Sleep(1000);
                        break;//if get ack leave loop
                    }
                    trycount++;
                } while (trycount < 3);//try again
                if (trycount == 3)//no ack after three tries: sending error
                {
                    return 1;//can not send data
                }

            }
            catch (Exception ex)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Skips bytes until it sees 2 followed by 1; a 2 followed by any other byte consumes both
        /// and the scan goes on. It then reads the two length bytes, low byte first (44 and 1 give
        /// 300), and exactly that many payload bytes. The checksum and closing bytes are not read,
        /// and any read timeout returns an empty string.
        /// </summary>
        public string GetResponse()
        {
            try
            {
                int length = 0;
                while (true)
                {
                    if (this.serialPort.ReadByte() == 2)
                    {
                        if (this.serialPort.ReadByte() == 1)
                        {
                            length += this.serialPort.ReadByte();
                            length += this.serialPort.ReadByte() * 256;
                            byte[] buf = new byte[length];
                            for (int i = 0; i < length; i++)
                                buf[i] = (byte)this.serialPort.ReadByte();

                            // The payload is decoded as UTF-8, as commands go out.
                            String response = Encoding.UTF8.GetString(buf);
                            return response;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        public void DiscardOutBuffer()
        {
            serialPort.DiscardOutBuffer();
        }

        public void DiscardInBuffer()
        {
            serialPort.DiscardInBuffer();
        }

        #endregion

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
