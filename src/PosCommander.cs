/*
 * Builds XML command documents for terminal operations, sends them over one shared IChannel and
 * turns the XML reply into a Response. An Init overload first creates the serial or socket channel
 * and tests it by opening and closing it. Each command then goes through
 * SendCommandAndGetResponse, which opens the channel, sends, reads, parses and closes again while
 * holding commandLock. Failures in a command come back as a Response with Success false and an
 * error code: 201 to 204 for local steps, or the terminal's own code or 200 for a failed reply.
 */
using System;
using System.Xml;
using System.Net;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Security;
namespace JALRERA.PCPOS
{
    [ComVisible(false)]
    public class PosCommander
    {
        /// <summary>
        /// XPath paths into the reply, each relative to the document, so the root element must be
        /// cpml; GetNodeInfo uses the first match of each.
        /// </summary>
        private const String NODE_ADDITIONAL = "cpml/data";
        private const String NODE_SUCCESS = "cpml/response/status/success";
        private const String NODE_ERRORCODE = "cpml/response/status/errorcode";
        private const String NODE_WARNINGCODE = "cpml/response/status/warningcode";
        private const String NODE_RESPONSECODE = "cpml/response/transdetails/rescode";
        private const String NODE_SVC = "cpml/response/transdetails/svc";
        private const String NODE_PAN = "cpml/response/transdetails/pan";
        private const String NODE_AMOUNT = "cpml/response/transdetails/amount";
        private const String NODE_DATETIME = "cpml/response/transdetails/datetime";
        private const String NODE_STAN = "cpml/response/transdetails/stan";
        private const String NODE_RRN = "cpml/response/transdetails/rrn";
        private const String NODE_ENTRYTYPE = "cpml/response/transdetails/entrytype";
        private const String NODE_TERMINALID = "cpml/response/posinfo/terminalid";
        private const String NODE_MERCHANTID = "cpml/response/posinfo/merchant/id";
        private const String NODE_MERCHANTNAME = "cpml/response/posinfo/merchant/name";
        private const String NODE_SERIALNO = "cpml/response/posinfo/serialnumber";
        /// <summary>
        /// Created on first use by Instance; the constructor is private, so every caller shares
        /// this object and its channel.
        /// </summary>
        private static PosCommander _instance = null;
        /// <summary>
        /// Replaced by each Init call and null before the first one; in that case Open fails and
        /// commands report 201.
        /// </summary>
        private IChannel _channel;
        private static Object objectLock=new Object();
        private static Object commandLock=new Object();
        public static PosCommander Instance
        {
            get
            {

                // The lock guards only creation; commands and Inits take commandLock, so one
                // exchange on the shared channel ends before another thread's begins.
                lock (objectLock)
                {
                    if (_instance == null)
                        _instance = new PosCommander();
                    return _instance;
                }
            }
        }

        public IChannel channel
        {
            get { return this._channel; }
            set { this._channel = value; }
        }

        private PosCommander()
        {

        }

        /// <summary>
        /// Runs one full exchange while holding commandLock, so the channel is opened, used and
        /// closed with no other thread's command in between. The steps run in order, and the first
        /// one that fails sets the error code.
        /// </summary>
        private Response SendCommandAndGetResponse(String command)
        {
            lock (commandLock)
            {
                Response response = null;
                String responseCommand;
                if (Open())
                {
                    // Both channels return 0 on success. The serial channel also returns 1 after
                    // three unanswered tries and -1 on an exception; any nonzero value counts as a
                    // send error.
                    if (channel.SendCommand(command) == 0)
                    {
                        responseCommand = channel.GetResponse();
                        // Both channels return an empty string when reading times out or fails,
                        // which is how a timeout reaches the else branch.
                        if (!String.IsNullOrEmpty(responseCommand))
                        {
                            response = ParseResponse(responseCommand);
                            if (response == null)
                            {
                                response = new Response();
                                response.Success = false;
                                response.ErrorCode = 204;
                                // Parsing Error
                            }
                        }
                        else
                        {
                            response = new Response();
                            response.Success = false;
                            response.ErrorCode = 203;
                            // Timeout Error
                        }
                    }
                    else
                    {
                        response = new Response();
                        response.Success = false;
                        response.ErrorCode = 202;
                        // Sending Error
                    }
                    // Only a channel that was opened gets closed, and Close swallows its own
                    // errors, so closing never changes the response.
                    Close();
                }
                else
                {
                    response = new Response();
                    response.Success = false;
                    response.ErrorCode = 201;
                    //Open Port Error
                }
                return response;
            }

        }

        /// <summary>
        /// Returns the inner text of the first node that matches the path, reparsing the whole
        /// reply on each call. When nothing matches, indexing the empty node list gives null; the
        /// NullReferenceException that follows is caught and an empty string is returned. Malformed
        /// XML raises XmlException, which is rethrown so that ParseResponse returns null for the
        /// whole reply.
        /// </summary>
        private String GetNodeInfo(String ResponseXML, String node)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch external entities or DTDs that the
                // reply refers to.
                doc.XmlResolver = null;
                doc.LoadXml(ResponseXML);
                if (doc.SelectNodes(node)[0].InnerText != null)
                    return doc.SelectNodes(node)[0].InnerText;
                else
                    return "";
            }
            catch (Exception e)
            {
                if (e is XmlException)
                {
                    throw e;
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Copies each known node from the reply into a new Response and keeps the defaults for
        /// nodes that are missing or empty. Any exception discards the partial result and returns
        /// null, which the caller reports as 204. Examples are malformed XML, or an error or
        /// warning code that int.Parse rejects.
        /// </summary>
        private Response ParseResponse(String ResponseXML)
        {

            Response response = null;
            try
            {
                response = new Response();
                if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_ADDITIONAL)))
                {
                    response.AdditionalData = GetNodeInfo(ResponseXML, PosCommander.NODE_ADDITIONAL);
                }
                // Only the exact text yes counts as success; any other value, including a missing
                // node, makes the response a failure.
                Boolean success = GetNodeInfo(ResponseXML, PosCommander.NODE_SUCCESS) == "yes";
                response.Success = success;
                if (!response.Success)
                {
                    if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_ERRORCODE)))
                    {
                        response.ErrorCode = int.Parse(GetNodeInfo(ResponseXML, PosCommander.NODE_ERRORCODE));
                    }
                    else
                    {
                        // A failed reply with no error code of its own gets 200, so it is not
                        // mistaken for the default 0.
                        response.ErrorCode = 200; 
                    }
                }
                if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_WARNINGCODE)))
                {
                    response.WarningCode = int.Parse(GetNodeInfo(ResponseXML, PosCommander.NODE_WARNINGCODE));
                }
                // A parsed reply gets a PosInfo object even when it has no posinfo nodes. Error
                // responses built in SendCommandAndGetResponse leave PosInformation null.
                response.PosInformation = new PosInfo();
                if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_TERMINALID)))
                {
                    response.PosInformation.TerminalId = GetNodeInfo(ResponseXML, PosCommander.NODE_TERMINALID);
                }
                if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_MERCHANTNAME)))
                {
                    response.PosInformation.MerchantName = GetNodeInfo(ResponseXML, PosCommander.NODE_MERCHANTNAME);
                }
                if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_SERIALNO)))
                {
                    response.PosInformation.SerialNumber = GetNodeInfo(ResponseXML, PosCommander.NODE_SERIALNO);
                }
                if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_MERCHANTID)))
                {
                    response.PosInformation.MerchantId = GetNodeInfo(ResponseXML, PosCommander.NODE_MERCHANTID);
                }
                // Transaction details are read only for a successful reply with a non-empty
                // rescode. Otherwise TransactionInfo stays null, even when other transdetails
                // nodes are present.
                if (success && !String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_RESPONSECODE)))
                {
                    response.TransactionInfo = new Transaction();
                    if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_RESPONSECODE)))
                    {
                        response.TransactionInfo.ResponseCode = GetNodeInfo(ResponseXML, PosCommander.NODE_RESPONSECODE);
                    }
                    if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_SVC)))
                    {
                        response.TransactionInfo.SVC = GetNodeInfo(ResponseXML, PosCommander.NODE_SVC);

                    }
                    if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_PAN)))
                    {
                        response.TransactionInfo.PAN = GetNodeInfo(ResponseXML, PosCommander.NODE_PAN);

                    }
                    if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_AMOUNT)))
                    {
                        response.TransactionInfo.Amount = GetNodeInfo(ResponseXML, PosCommander.NODE_AMOUNT);

                    }
                    if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_DATETIME)))
                    {
                        response.TransactionInfo.DateTime = GetNodeInfo(ResponseXML, PosCommander.NODE_DATETIME);

                    }
                    if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_STAN)))
                    {
                        response.TransactionInfo.Stan = GetNodeInfo(ResponseXML, PosCommander.NODE_STAN);

                    }
                    if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_RRN)))
                    {
                        response.TransactionInfo.RRN = GetNodeInfo(ResponseXML, PosCommander.NODE_RRN);

                    }
                    if (!String.IsNullOrEmpty(GetNodeInfo(ResponseXML, PosCommander.NODE_ENTRYTYPE)))
                    {
                        response.TransactionInfo.EntryType = GetNodeInfo(ResponseXML, PosCommander.NODE_ENTRYTYPE);

                    }
                }
            }
            catch (Exception e)
            {
                response = null;
            }
            return response;
        }

        /// <summary>
        /// Opens the channel if it is not open yet. Any exception is reported as false, including
        /// the one from a null channel before Init.
        /// </summary>
        private Boolean Open()
        {
            try
            {
                if (!channel.IsOpen)
                {
                    channel.Open();
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes only an open channel; exceptions are swallowed and reported as false.
        /// </summary>
        private Boolean Close()
        {
            try
            {
                if(channel.IsOpen)
                {
                    channel.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        /// <summary>
        /// Replaces the shared channel with a serial port channel, then tests it by opening and
        /// closing it once. The channel is left closed and each command reopens it; a failed test
        /// still leaves the new channel in place.
        /// </summary>
        public Boolean Init(String portName, String baudRate, Int32 timeOut)
        {
            lock (commandLock)
            {
                channel = new SerialPortChannel();
                // The serial channel expects the port name, the baud rate and the timeout in
                // seconds, in that order. It parses the last two with int.Parse, so a non-numeric
                // value throws out of this method.
                channel.Init(new String[] {  portName, baudRate,timeOut.ToString() });

                Boolean success = Open();
                Close();
                return success;
            }
        }

        public Boolean Init(IPAddress host,Int32 timeOut)
        {
            lock (commandLock)
            {
                channel = new SocketChannel();
                // The socket channel takes the address text and the timeout in seconds; the TCP
                // port is fixed inside SocketChannel.
                channel.Init(new String[] { host.ToString(),timeOut.ToString() });

                Boolean success = Open();
                Close();
                return success;
            }
        }
        public Boolean Init()
        {
            lock (commandLock)
            {


               System.Configuration.Configuration config =
            ConfigurationManager.OpenExeConfiguration(GetType().Assembly.Location);
                // A missing key makes the Settings indexer return null, so the Value access throws
                // and the exception leaves Init.
                String channelType = config.AppSettings.Settings["ChannelType"].Value;

                // Only the exact, case-sensitive value SERIALPORT selects the serial port; any
                // other value, including an empty one, selects the socket channel.
                if (channelType == "SERIALPORT")
                {
                    channel = new SerialPortChannel();
                    channel.Init(new String[] { config.AppSettings.Settings["SerialPort_Com"].Value, config.AppSettings.Settings["SerialPort_BaudRate"].Value, config.AppSettings.Settings["SerialPort_Timeout"].Value});
                }
                else
                {
                    channel = new SocketChannel();
                    channel.Init(new String[] { config.AppSettings.Settings["Socket_IP"].Value, config.AppSettings.Settings["Socket_Timeout"].Value });
                }
                Boolean success = Open();
                Close();
                return success;
            }
        }

        /// <summary>
        /// Every caller string goes through SecurityElement.Escape, so characters such as &lt; and
        /// &amp; become entities and cannot change the XML structure.
        /// </summary>
        public Response Purchase(String additionalData, String amount, Boolean print, String carId, String carOwner, String subject )
        {

            // Seeded from the clock, so two commands built within the same 1000 ticks (0.1 ms) get
            // the same seed and the same respid. The cast keeps only the low 32 bits of the
            // quotient.
            Random rnd = new Random((int)(DateTime.Now.Ticks / 1000));
            // The upper bound of Next is exclusive, so respid lies in 100000..999998 and always
            // has six digits.
            int respId = rnd.Next(100000, 999999);
            // Placeholders 0 to 6 take the data, the amount, the car id, the holder name, the
            // subject, yes or no for print, and the respid.
            String CommandXML = "<cpml><data>{0}</data><command><purchase><amount>{1}</amount><carid>{2}</carid><carholdername>{3}</carholdername><billsubject>{4}</billsubject><print>{5}</print></purchase><response><respid>{6}</respid><status/><posinfo/><transdetails/></response></command></cpml>";
            String commandtoSend = String.Format(CommandXML, SecurityElement.Escape(additionalData),
                SecurityElement.Escape(amount),
                SecurityElement.Escape(carId),
                SecurityElement.Escape(carOwner),
                SecurityElement.Escape(subject),
                print?"yes":"no",
                respId
                );

            Response response = SendCommandAndGetResponse(commandtoSend);

            return response;

        }

        /// <summary>
        /// Same pattern as Purchase, with bill and payment ids. The reply template lists
        /// transdetails before posinfo, which does not matter because ParseResponse looks nodes up
        /// by path.
        /// </summary>
        public Response BillPayment(String additionalData, String billId, String paymentId, Boolean print)
        {

            Random rnd = new Random((int)(DateTime.Now.Ticks / 1000));
            int respId = rnd.Next(100000, 999999);
            String CommandXML = "<cpml><data>{0}</data><command><billpayment><billid>{1}</billid><paymentid>{2}</paymentid><print>{3}</print></billpayment><response><respid>{4}</respid><status/><transdetails/><posinfo/></response></command></cpml>";
            String commandtoSend = String.Format(CommandXML, SecurityElement.Escape(additionalData),
                SecurityElement.Escape(billId),
                SecurityElement.Escape(paymentId),
                print?"yes":"no",
                respId.ToString()
                );

            Response response = SendCommandAndGetResponse(commandtoSend);

            return response;

        }

        /// <summary>
        /// Sends a balance command that carries only the escaped data and the print flag.
        /// </summary>
        public Response BalanceInquiry(String additionalData, Boolean print)
        {
            Random rnd = new Random((int)(DateTime.Now.Ticks / 1000));
            int respId = rnd.Next(100000, 999999);
            String CommandXML = "<cpml><data>{0}</data><command><balance><print>{1}</print></balance><response><respid>{2}</respid><status/><transdetails/><posinfo/></response></command></cpml>";
            String commandtoSend = String.Format(CommandXML, SecurityElement.Escape(additionalData),
                print?"yes":"no",
                respId.ToString()
                );

            Response response = SendCommandAndGetResponse(commandtoSend);

            return response;

        }

        /// <summary>
        /// Asks for the last transaction. This command has no data element, and its respid has four
        /// digits, 1000..9998.
        /// </summary>
        public Response LastTransaction()
        {
            Random rnd = new Random((int)(DateTime.Now.Ticks / 1000));
            int respId = rnd.Next(1000, 9999);
            String CommandXML = "<cpml><command><lasttrans/><response><respid>{0}</respid><status/><transdetails/><posinfo/></response></command></cpml>";
            String commandtoSend = String.Format(CommandXML,
                    respId
            );

            Response response = SendCommandAndGetResponse(commandtoSend);
            return response;

        }

        public Response LastPcPosTransaction()
        {
            // Sends the bare string R, not a cpml document. The reply must still be cpml XML;
            // otherwise LoadXml fails and the result is error 204.
            String commandtoSend = "R";

            Response response = SendCommandAndGetResponse(commandtoSend);
            return response;
        }

        /// <summary>
        /// Asks only for status and posinfo, so a successful reply fills PosInformation but leaves
        /// TransactionInfo null unless the terminal adds a rescode.
        /// </summary>
        public Response GetPosInfo()
        {
            Random rnd = new Random((int)(DateTime.Now.Ticks / 1000));
            String CommandXML = "<cpml><command><response><respid>{0}</respid><status/><posinfo/></response></command></cpml>";
            String commandtoSend = String.Format(CommandXML, rnd.Next(1000, 9999));

            Response response = SendCommandAndGetResponse(commandtoSend);
            return response;

        }

        /// <summary>
        /// The lang element gets en or fa from the enum name, and barcode is fixed to yes;
        /// PrintText sends the same document with barcode no. Only status is requested, so
        /// PosInformation stays an empty PosInfo unless posinfo nodes come back.
        /// </summary>
        public Response PrintBarcode(String barcode, Language lang)
        {
            Random rnd = new Random((int)(DateTime.Now.Ticks / 1000));
            int respId = rnd.Next(100000, 999999);
            String CommandXML = "<cpml><command><print><lang>{0}</lang><barcode>yes</barcode><text>{1}</text></print><response><respid>{2}</respid><status /></response></command></cpml>";
            String commandtoSend = String.Format(CommandXML, lang.ToString(),
                SecurityElement.Escape(barcode),
                respId);
            Response response = SendCommandAndGetResponse(commandtoSend);

            return response;

        }

         public Response PrintText(String text, Language lang)
        {
            Random rnd = new Random((int)(DateTime.Now.Ticks / 1000));
            int respId = rnd.Next(100000, 999999);
            String CommandXML = "<cpml><command><print><lang>{0}</lang><barcode>no</barcode><text>{1}</text></print><response><respid>{2}</respid><status /></response></command></cpml>";
            String commandtoSend = String.Format(CommandXML, lang.ToString(),
                SecurityElement.Escape(text), 
                respId);
            Response response = SendCommandAndGetResponse(commandtoSend);

            return response;


        }


    }
}
