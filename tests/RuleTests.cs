using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
namespace JALRERA.PCPOS.Tests
{
    /// <summary>
    /// The rules PosCommander applies to a terminal's replies, against a peer on 127.0.0.2 port 16028
    /// that records the command it gets and answers with the given text, sending each part between '|' as
    /// its own TCP segment, or closes when it is null.
    /// </summary>
    public class RuleTests
    {
        private readonly ActiveX pos = new ActiveX();
        /// <summary>
        /// Written by the serving thread and read by the tests after Exchange has joined it.
        /// </summary>
        private String received;

        /// <summary>
        /// The listener starts before InitSocket so the connection finds it. Connections that bring
        /// no bytes are closed without a reply and the next one is awaited. The command must arrive
        /// in one Receive of at most 20480 bytes. With reply null the peer closes without sending
        /// anything.
        /// </summary>
        private Response Exchange(String reply, Func<ActiveX, String> call)
        {
            TcpListener peer = new TcpListener(IPAddress.Parse("127.0.0.2"), 16028);
            peer.Start();
            received = null;
            Thread serving = new Thread(() =>
            {
                while (received == null)
                {
                    using (Socket client = peer.AcceptSocket())
                    {
                        byte[] buf = new byte[20480];
                        int n = client.Receive(buf);
                        if (n > 0)
                            received = Encoding.UTF8.GetString(buf, 0, n);
                        foreach (String segment in n > 0 && reply != null ? reply.Split('|') : new String[0])
                        {
                            client.Send(Encoding.UTF8.GetBytes(segment));
                            // The pause makes each part arrive as its own read, which tests that
                            // the reply is put back together.
                            Thread.Sleep(100);
                        }
                    }
                }
            });
            serving.Start();
            try
            {
                Assert.True(pos.InitSocket("127.0.0.2", 5));
                return JobTests.Read(call(pos));
            }
            finally
            {
                // Stopping the listener frees the address and port for the next Exchange.
                serving.Join(5000);
                peer.Stop();
            }
        }

        [Fact]
        public void LocalErrorCodes()
        {
            Assert.False(pos.InitSocket("127.0.0.2", 5));
            Assert.Equal(201, JobTests.Read(pos.GetPosInfo()).ErrorCode);
            Assert.Equal(203, Exchange(null, p => p.GetPosInfo()).ErrorCode);
            Response response = Exchange("not xml", p => p.GetPosInfo());
            Assert.False(response.Success);
            Assert.Equal(204, response.ErrorCode);
        }

        [Fact]
        public void OnlyYesIsSuccessAndAFailureWithoutItsOwnCodeGets200()
        {
            // Only lowercase "yes" counts as success. Here a failure without an errorcode should
            // report 200 and drop transdetails.
            Response response = Exchange("<cpml><response><status><success>Yes</success></status>" +
                "<transdetails><rescode>00</rescode></transdetails></response></cpml>", p => p.GetLastTransaction());
            Assert.False(response.Success);
            Assert.Equal(200, response.ErrorCode);
            Assert.Null(response.TransactionInfo);
        }

        [Fact]
        public void TheTerminalsErrorAndWarningCodesArePassedOn()
        {
            Response response = Exchange("<cpml><response><status><success>no</success><errorcode>55</errorcode>" +
                "<warningcode>7</warningcode></status></response></cpml>",
                p => p.Purchase("", "1000", false, "", "", ""));
            Assert.False(response.Success);
            Assert.Equal(55, response.ErrorCode);
            Assert.Equal(7, response.WarningCode);
        }

        [Fact]
        public void AReplyInSeveralSegmentsIsReadWhole()
        {
            // The '|' splits the reply into two TCP segments, and the first one holds no closing
            // </cpml>.
            Response response = Exchange("<cpml><response><status><success>yes</success></status>|" +
                "<posinfo><terminalid>16028001</terminalid></posinfo></response></cpml>", p => p.GetPosInfo());
            Assert.True(response.Success);
            Assert.Equal("16028001", response.PosInformation.TerminalId);
        }

        [Fact]
        public void TransactionInfoNeedsARescode()
        {
            // Transdetails without a rescode gives no TransactionInfo, even on success.
            Response response = Exchange("<cpml><response><status><success>yes</success></status>" +
                "<transdetails><amount>1000</amount></transdetails></response></cpml>", p => p.GetLastTransaction());
            Assert.True(response.Success);
            Assert.Null(response.TransactionInfo);
        }

        [Fact]
        public void CallerTextIsXmlEscaped()
        {
            // The reply "<cpml/>" only ends the exchange, and the asserts are on the command
            // received. The test also fixes the order of amount, carid, carholdername and
            // billsubject, with nothing between them.
            Exchange("<cpml/>", p => p.Purchase("a<b", "1&2", false, "\"c\"", "d>", "'e'"));
            Assert.Contains("<data>a&lt;b</data>", received);
            Assert.Contains("<amount>1&amp;2</amount><carid>&quot;c&quot;</carid><carholdername>d&gt;</carholdername>" +
                "<billsubject>&apos;e&apos;</billsubject>", received);
            // Each Exchange calls InitSocket again on the same ActiveX.
            Exchange("<cpml/>", p => p.BillPayment("", "<1>", "&2", false));
            Assert.Contains("<billid>&lt;1&gt;</billid><paymentid>&amp;2</paymentid>", received);
        }
    }
}
