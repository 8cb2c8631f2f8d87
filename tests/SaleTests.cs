using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValdaLor.Classes;
using Xunit;

namespace ValdaLor.Tests
{
    public class SaleTests
    {
        /// <summary>
        /// Success and NoAnswer are the texts Response.ResponseText gives for codes 0 and -2;
        /// LinkError is the prefix these tests expect when a payment reaches the link but fails.
        /// </summary>
        private const string Success = "تراکنش با موفقیت انجام شد";
        private const string LinkError = "در ارتباط با پوز مشکل پیش آمده است";
        private const string NoAnswer = "پاسخی از دستگاه دریافت نشد";

        /// <summary>The terminal's balance is 10000: 5000 is approved and 20000 declined.</summary>
        [Theory]
        [InlineData("1", "1", "1", "approved", "insufficient balance")]
        [InlineData("3", "1", "1", Success, "مانده حساب کافی نیست")]
        [InlineData("3", "1", "3", Success, "مانده حساب کافی نیست")]
        [InlineData("4", "1", "1", Success, "تراکنش ناموفق بود، کد پاسخ پوز: 51")]
        [InlineData("5", "1", "1", "approved", "insufficient balance")]
        [InlineData("1", "2", "1", "approved", "insufficient balance")]
        [InlineData("1", "3", "1", "approved", "insufficient balance")]
        public void SalesAreApprovedUpToTheBalance(string deviceId, string methodId, string conType, string approved, string declined)
        {
            // FreePort stops its listener before returning, so the terminal can bind the port, and
            // each row gets its own port.
            int port = Running.FreePort();
            using (Running.Terminal(port))
            using (Running pos = Running.Program(deviceId, methodId, conType, "127.0.0.1:" + port, ""))
            {
                pos.Send("5000");
                pos.Expect(approved);
                // The approval lines were already consumed, so only output printed after them can
                // match the decline.
                pos.Send("20000");
                pos.Expect(declined);
            }
        }

        [Fact]
        public void Device2PaysThroughPCPos()
        {
            // PCPos reaches the terminal on its default port; the IP gives only the host.
            using (Running.Terminal(8888))
            using (Running pos = Running.Program("2", "1", "1", "127.0.0.1", ""))
            {
                pos.Send("5000");
                pos.Expect(Success + " approved");
                pos.Send("20000");
                pos.Expect(LinkError + "insufficient balance");
            }
        }

        [Fact]
        public void HelperResultsComeOnceWhenTheFileNamesComeRound()
        {
            int port = Running.FreePort();
            using (Running.Terminal(port))
            using (Running pos = Running.Program("1", "2", "1", "127.0.0.1:" + port, ""))
            {
                for (int i = 0; i < 10; i++)
                {
                    pos.Send("5000");
                    pos.Expect("approved");
                }
                // The result file names come round after ten payments; the eleventh result comes once.
                pos.Send("20000");
                pos.Expect("insufficient balance");
                pos.Send("5000");
                // Expect returns every line read up to the match, so this passes only if the
                // approval is the first line after the send and no earlier result was printed
                // again.
                Assert.StartsWith("approved", pos.Expect("approved"));
            }
        }

        [Fact]
        public void Device4SellsThroughRequestFiles()
        {
            int port = Running.FreePort();
            string folder = Path.Combine(Running.ProgramDir, "pos", "sadad");
            using (Running.Terminal(port))
            using (Running service = new Running(Running.ProgramDir, "pos/sadadv2/easypay.exe", Path.Combine(folder, "request"), Path.Combine(folder, "response")))
            using (Running pos = Running.Program("4", "1", "3", "127.0.0.1:" + port, ""))
            {
                // Waits for the helper's first line, so it has started watching before Pos writes
                // the first request file.
                service.Expect("watching");
                pos.Send("5000");
                pos.Expect(Success);
                pos.Send("20000");
                pos.Expect("insufficient balance");
            }
        }

        [Fact]
        public void Device1TestsTheConnection()
        {
            int port = Running.FreePort();
            using (Running pos = Running.Program("1", "1", "1", "127.0.0.1:" + port, ""))
            {
                pos.Send("-1");
                pos.Expect("not connected");
                using (Running.Terminal(port))
                {
                    pos.Send("-1");
                    // Expect matches line starts, so a "not connected" line cannot satisfy this
                    // check; only one that begins with "connected" does.
                    pos.Expect("connected");
                }
            }
        }

        [Fact]
        public void Device4TestsTheConnectionAndReportsALostTerminal()
        {
            int port = Running.FreePort();
            using (Running pos = Running.Program("4", "1", "1", "127.0.0.1:" + port, ""))
            {
                using (Running.Terminal(port))
                {
                    pos.Send("-5");
                    pos.Expect(Success);
                }
                // The terminal process is killed when its using block ends, so this sale finds
                // nothing listening and NoAnswer is expected.
                pos.Send("5000");
                pos.Expect(NoAnswer);
            }
        }

        [Fact]
        public void Device4TimesOutThenReadsAReplyWithoutACodeAsNoAnswer()
        {
            // Port 0 lets the system choose the port, which is read back from LocalEndpoint when
            // Pos is started.
            TcpListener terminal = new TcpListener(IPAddress.Loopback, 0);
            terminal.Start();
            new Thread(() =>
            {
                // The first payment's link is never answered, the second's a second later.
                using (TcpClient silent = terminal.AcceptTcpClient())
                using (TcpClient client = terminal.AcceptTcpClient())
                {
                    client.GetStream().Read(new byte[500], 0, 500);
                    Thread.Sleep(1000);
                    // "0004ABCD" is a four-character frame with no entry: GetTrxnResp scans A to D
                    // for a three-digit length, reaches the end at index 8 and returns "", which
                    // the test expects as NoAnswer.
                    byte[] reply = Encoding.ASCII.GetBytes("0004ABCD");
                    client.GetStream().Write(reply, 0, reply.Length);
                }
            }) { IsBackground = true }.Start();
            using (Running pos = Running.Program("4", "1", "1", "127.0.0.1:" + ((IPEndPoint)terminal.LocalEndpoint).Port, ""))
            {
                pos.Send("5000");
                // The first link stays open and unanswered until the thread accepts the second, so
                // this failure can only come from Pos's own wait, hence the 75-second limit.
                pos.Expect(LinkError, 75);
                // The next payment closes the unanswered link and is answered on its own.
                pos.Send("5000");
                pos.Expect(NoAnswer);
            }
            terminal.Stop();
        }

        [Fact]
        public void Device3JsonWithNothingListeningGivesTheGenericError()
        {
            // FreePort has already released the port, so the connection is refused.
            using (Running pos = Running.Program("3", "1", "3", "127.0.0.1:" + Running.FreePort(), ""))
            {
                pos.Send("5000");
                pos.Expect(LinkError);
            }
        }

        [Theory]
        [InlineData("1", "", "", "نوع اتصال به پوز خود را انتخاب کنید")]
        [InlineData("1", "1", "", "آدرس آی پی پوز انتخاب نشده است")]
        [InlineData("1", "2", "127.0.0.1:1", "پورت سریال پوز انتخاب نشده است")]
        [InlineData("", "1", "127.0.0.1:1", "نحوه کنترل پوز را انتخاب کنید")]
        public void PosSendChecksTheSettings(string methodId, string conType, string ip, string message)
        {
            // Running quotes every argument, so an empty setting still reaches Main as its own
            // argument, where int.TryParse leaves 0 for an empty MethodID or ConType.
            using (Running pos = Running.Program("1", methodId, conType, ip, ""))
            {
                pos.Send("5000");
                pos.Expect(message);
            }
        }

        [Fact]
        public void CreateCopyCopiesTheCurrentSettings()
        {
            // Runs in-process, not through Running, and every listed property gets a non-default
            // value, so a field that CreateCopy leaves unset shows up in the array comparison.
            Pos.CurrentPos = new Pos(7, "front")
            {
                PSPID = 2, DeviceID = 4, BankID = 5, Terminal = "T1", IP = "127.0.0.1:1362", Com = "COM3",
                ConType = 1, MethodID = 1, Default = 1, Status = true
            };
            Pos copy = Pos.CreateCopy();
            // Checks that a new object came back, not CurrentPos itself.
            Assert.NotSame(Pos.CurrentPos, copy);
            Assert.Equal(new object[] { 7, "front", 2, 4, 5, "T1", "127.0.0.1:1362", "COM3", 1, 1, 1, true },
                new object[] { copy.ID, copy.Name, copy.PSPID, copy.DeviceID, copy.BankID, copy.Terminal, copy.IP, copy.Com, copy.ConType, copy.MethodID, copy.Default, copy.Status });
        }
    }
}
