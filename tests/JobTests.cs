using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace JALRERA.PCPOS.Tests
{
    /// <summary>
    /// Starts the stand-in terminal from stubs/ on TCP 127.0.0.1 port 16028 and on one end of a socat
    /// pseudo-terminal pair, and ends both when the tests are done.
    /// </summary>
    public sealed class StandInTerminal : IDisposable
    {
        public readonly String SerialPort = Path.Combine(Path.GetTempPath(), "pcpos-pos-" + Process.GetCurrentProcess().Id);
        private readonly Process socat;
        private readonly Process terminal;

        public StandInTerminal()
        {
            String terminalEnd = SerialPort + "-terminal";
            // socat links two raw pseudo-terminals without echo and puts a symlink at each path,
            // so bytes written at one end come out at the other.
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + SerialPort + " pty,raw,echo=0,link=" + terminalEnd);
            while (!File.Exists(terminalEnd))
                Thread.Sleep(50);
            terminal = Process.Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PosTerminal.exe") + " " + terminalEnd);
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 16028).Close();
                    return;
                }
                catch (SocketException)
                {
                    if (i == 100)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            terminal.Kill();
            socat.Kill();
        }
    }

    public class JobTests : IClassFixture<StandInTerminal>
    {
        private readonly StandInTerminal terminal;
        private readonly ActiveX pos = new ActiveX();

        public JobTests(StandInTerminal terminal)
        {
            this.terminal = terminal;
            Assert.True(pos.InitSocket("127.0.0.1", 5));
        }

        /// <summary>
        /// Internal so RuleTests can read replies the same way. Response members are filled from
        /// JSON properties of the same names.
        /// </summary>
        internal static Response Read(String json)
        {
            return new JavaScriptSerializer().Deserialize<Response>(json);
        }

        [Fact]
        public void InitOpensTheSerialPortAndTalksInFrames()
        {
            Assert.True(pos.Init(terminal.SerialPort, 5));
            Assert.Equal("16028001", Read(pos.GetPosInfo()).PosInformation.TerminalId);
            Assert.Equal("سفارش ۷", Read(pos.Purchase("سفارش ۷", "1000", false, "", "", "")).AdditionalData);
        }

        [Fact]
        public void InitSocketConnects()
        {
            Assert.True(pos.InitSocket("127.0.0.1", 5));
        }

        [Fact]
        public void InitBySettingFileConnectsToTheShippedSocket()
        {
            Assert.True(pos.InitBySettingFile());
            // Checks a real reply, so a true from InitBySettingFile alone does not pass.
            Assert.True(Read(pos.GetPosInfo()).Success);
        }

        [Fact]
        public void GetPosInfoReturnsTheTerminalsInformation()
        {
            Response response = Read(pos.GetPosInfo());
            Assert.True(response.Success);
            Assert.Null(response.TransactionInfo);
            Assert.Equal("16028001", response.PosInformation.TerminalId);
            Assert.Equal("000000160280001", response.PosInformation.MerchantId);
            Assert.Equal("Stand-in Shop", response.PosInformation.MerchantName);
            Assert.Equal("SI-16028-0001", response.PosInformation.SerialNumber);
        }

        [Fact]
        public void CommandsFromSeveralThreadsEachGetTheirOwnReply()
        {
            // Eight threads share one ActiveX. Each thread's data text comes back in its own
            // reply, so a crossed reply shows up as a wrong AdditionalData.
            String[] replies = new String[8];
            Thread[] threads = new Thread[replies.Length];
            for (int i = 0; i < threads.Length; i++)
            {
                // Copies i so each lambda keeps its own index, not the loop variable's final
                // value.
                int n = i;
                threads[i] = new Thread(() => replies[n] = pos.Purchase("thread " + n, "100", false, "", "", ""));
                threads[i].Start();
            }
            for (int i = 0; i < threads.Length; i++)
            {
                threads[i].Join();
                Assert.Equal("thread " + i, Read(replies[i]).AdditionalData);
            }
        }

        [Fact]
        public void PurchaseReturnsTheTransaction()
        {
            Response response = Read(pos.Purchase("order 7", "12000", false, "12A345", "owner", "fuel"));
            Assert.True(response.Success);
            Assert.Equal("order 7", response.AdditionalData);
            Assert.Equal("00", response.TransactionInfo.ResponseCode);
            Assert.Equal("12000", response.TransactionInfo.Amount);
            Assert.NotEqual("", response.TransactionInfo.Stan);
            Assert.NotEqual("", response.TransactionInfo.RRN);
            Assert.NotEqual("", response.TransactionInfo.PAN);
        }

        [Fact]
        public void BillPaymentReturnsTheTransaction()
        {
            Response response = Read(pos.BillPayment("", "1234567890123", "1200012", false));
            Assert.True(response.Success);
            Assert.Equal("00", response.TransactionInfo.ResponseCode);
        }

        [Fact]
        public void BalanceInquiryReturnsTheBalanceAsAmount()
        {
            long before = long.Parse(Read(pos.BalanceInquiry("")).TransactionInfo.Amount);
            Assert.True(Read(pos.Purchase("", "1000", false, "", "", "")).Success);
            Assert.Equal((before - 1000).ToString(), Read(pos.BalanceInquiry("", false)).TransactionInfo.Amount);
        }

        [Fact]
        public void GetLastTransactionReturnsTheLastPurchase()
        {
            String stan = Read(pos.Purchase("", "3000", false, "", "", "")).TransactionInfo.Stan;
            Assert.Equal(stan, Read(pos.GetLastTransaction()).TransactionInfo.Stan);
        }

        [Fact]
        public void GetLastPcPosTransactionReturnsTheLastPurchase()
        {
            String stan = Read(pos.Purchase("", "4000", false, "", "", "")).TransactionInfo.Stan;
            Assert.Equal(stan, Read(pos.GetLastPcPosTransaction()).TransactionInfo.Stan);
        }

        [Fact]
        public void PrintTextSucceeds()
        {
            Assert.True(Read(pos.PrintText("thank you", (Language)1)).Success);
        }

        [Fact]
        public void PrintBarcodeSucceeds()
        {
            Assert.True(Read(pos.PrintBarcode("6037991234", (Language)2)).Success);
        }
    }
}
