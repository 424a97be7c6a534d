// A stand-in for the card-payment POS terminal, not the terminal itself: it lets JALRERA.PCPOS run on a
// machine without one. It answers each cpml command with a reply built from that command, over TCP
// 127.0.0.1 port 16028 (one command a connection) and, when a serial device is given as its argument,
// over that device in the serial frame: 2, 1, length low, length high, payload, XOR checksum, 3.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
namespace JALRERA.PCPOS.Stubs
{
    public static class PosTerminal
    {
        private static readonly Object gate = new Object();
        private static long balance = 50000000;
        private static int stan = 0;
        private static XElement lastTransaction = null;

        public static void Main(String[] args)
        {
            if (args.Length > 0)
                new Thread(() => ServeSerial(args[0])) { IsBackground = true }.Start();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 16028);
            listener.Start();
            Console.WriteLine("stand-in terminal: listening on 127.0.0.1:16028");
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        MemoryStream received = new MemoryStream();
                        byte[] buf = new byte[4096];
                        String command = "";
                        int n;
                        while (command != "R" && !command.EndsWith("</cpml>") && (n = stream.Read(buf, 0, buf.Length)) > 0)
                        {
                            received.Write(buf, 0, n);
                            command = Encoding.UTF8.GetString(received.ToArray()).Trim();
                        }
                        if (command.Length > 0)
                        {
                            byte[] reply = Encoding.UTF8.GetBytes(Answer(command));
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private static void ServeSerial(String device)
        {
            // Read and written through two streams: under Mono one stream that does both sends back what it
            // read.
            using (FileStream line = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
            using (FileStream output = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
            {
                Console.WriteLine("stand-in terminal: serving " + device);
                while (true)
                {
                    if (line.ReadByte() != 2 || line.ReadByte() != 1)
                        continue;
                    byte[] payload = new byte[line.ReadByte() + line.ReadByte() * 256];
                    for (int i = 0; i < payload.Length; i++)
                        payload[i] = (byte)line.ReadByte();
                    byte checkSum = 0;
                    foreach (byte b in payload)
                        checkSum ^= b;
                    if (line.ReadByte() != checkSum || line.ReadByte() != 3)
                    {
                        output.WriteByte(21);
                        output.Flush();
                        continue;
                    }
                    output.WriteByte(5);
                    output.Flush();
                    byte[] reply = Encoding.UTF8.GetBytes(Answer(Encoding.UTF8.GetString(payload)));
                    byte replySum = 0;
                    foreach (byte b in reply)
                        replySum ^= b;
                    output.Write(new byte[] { 2, 1, (byte)(reply.Length % 256), (byte)(reply.Length / 256) }, 0, 4);
                    output.Write(reply, 0, reply.Length);
                    output.Write(new byte[] { replySum, 3 }, 0, 2);
                    output.Flush();
                }
            }
        }

        private static String Answer(String command)
        {
            lock (gate)
            {
                if (command == "R")
                    return Reply(null, null, lastTransaction == null ? 25 : 0, lastTransaction);
                XElement cpml;
                try
                {
                    cpml = XElement.Parse(command);
                }
                catch (XmlException)
                {
                    return Reply(null, null, 30);
                }
                String data = (String)cpml.Element("data");
                XElement order = cpml.Element("command");
                XElement response = order == null ? null : order.Element("response");
                XElement request = order == null ? null : order.Elements().FirstOrDefault();
                switch (request == null ? "" : request.Name.LocalName)
                {
                    case "purchase":
                        String amount = (String)request.Element("amount") ?? "";
                        if (amount.Length == 0 || !amount.All(Char.IsDigit))
                            return Reply(data, response, 13);
                        balance -= long.Parse(amount);
                        return Reply(data, response, 0, Transaction(amount));
                    case "billpayment":
                        if (String.IsNullOrEmpty((String)request.Element("billid")) || String.IsNullOrEmpty((String)request.Element("paymentid")))
                            return Reply(data, response, 12);
                        return Reply(data, response, 0, Transaction(null));
                    case "balance":
                        return Reply(data, response, 0, new XElement("transdetails", new XElement("rescode", "00"), new XElement("amount", balance)));
                    case "lasttrans":
                        return Reply(data, response, lastTransaction == null ? 25 : 0, lastTransaction);
                    case "print":
                        Console.WriteLine("print [{0}]{1}: {2}", (String)request.Element("lang"),
                            (String)request.Element("barcode") == "yes" ? " barcode" : "", (String)request.Element("text"));
                        return Reply(data, response, 0);
                    case "response":
                        return Reply(data, response, 0);
                    default:
                        return Reply(data, response, 12);
                }
            }
        }

        private static XElement Transaction(String amount)
        {
            stan++;
            DateTime now = DateTime.Now;
            lastTransaction = new XElement("transdetails",
                new XElement("rescode", "00"),
                new XElement("pan", "603799******7391"),
                amount == null ? null : new XElement("amount", amount),
                new XElement("stan", stan.ToString("D6")),
                new XElement("rrn", now.ToString("yyMMdd") + stan.ToString("D6")),
                new XElement("datetime", now.ToString("yyyy/MM/dd HH:mm:ss")),
                new XElement("entrytype", "swipe"));
            return lastTransaction;
        }

        /// <summary>
        /// errorCode 0 is success; posinfo is added where the command's response asks for it.
        /// </summary>
        private static String Reply(String data, XElement request, int errorCode, XElement transDetails = null)
        {
            XElement status = new XElement("status", new XElement("success", errorCode == 0 ? "yes" : "no"));
            if (errorCode != 0)
                status.Add(new XElement("errorcode", errorCode));
            XElement response = new XElement("response",
                request == null ? null : new XElement("respid", (String)request.Element("respid")),
                status,
                errorCode == 0 ? transDetails : null);
            if (request != null && request.Element("posinfo") != null)
                response.Add(new XElement("posinfo",
                    new XElement("terminalid", "16028001"),
                    new XElement("merchant", new XElement("id", "000000160280001"), new XElement("name", "Stand-in Shop")),
                    new XElement("serialnumber", "SI-16028-0001")));
            return new XElement("cpml", data == null ? null : new XElement("data", data), response).ToString(SaveOptions.DisableFormatting);
        }
    }
}
