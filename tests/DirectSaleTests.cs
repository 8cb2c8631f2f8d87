using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValdaLor.Classes;
using Xunit;

namespace ValdaLor.Tests
{
    public class DirectSaleTests
    {
        private const string Success = "تراکنش با موفقیت انجام شد";
        private const string LinkError = "در ارتباط با پوز مشکل پیش آمده است";

        [Fact]
        public void Device1SellsAndTestsTheConnection()
        {
            int port = Running.FreePort();
            using (Running.Terminal(port))
            using (Running pos = Running.Program("1", "1", "1", "127.0.0.1:" + port, ""))
            {
                pos.Send("5000");
                pos.Expect("approved");
                pos.Send("20000");
                pos.Expect("insufficient balance");
                pos.Send("-1");
                pos.Expect("connected");
            }
            using (Running pos = Running.Program("1", "1", "1", "127.0.0.1:" + port, ""))
            {
                pos.Send("-1");
                pos.Expect("not connected");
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

        [Theory]
        [InlineData("1")]
        [InlineData("3")]
        public void Device3ShowsTheLokiTexts(string conType)
        {
            int port = Running.FreePort();
            using (Running.Terminal(port))
            using (Running pos = Running.Program("3", "1", conType, "127.0.0.1:" + port, ""))
            {
                pos.Send("5000");
                pos.Expect(Success);
                pos.Send("20000");
                pos.Expect("مانده حساب کافی نیست");
            }
        }

        [Fact]
        public void Device3JsonWithNothingListeningGivesTheGenericError()
        {
            using (Running pos = Running.Program("3", "1", "3", "127.0.0.1:" + Running.FreePort(), ""))
            {
                pos.Send("5000");
                pos.Expect(LinkError);
            }
        }

        [Fact]
        public void Device4SellsThroughTerminalClient()
        {
            int port = Running.FreePort();
            using (Running.Terminal(port))
            using (Running pos = Running.Program("4", "1", "1", "127.0.0.1:" + port, ""))
            {
                pos.Send("5000");
                pos.Expect(Success);
                pos.Send("20000");
                pos.Expect("تراکنش ناموفق بود، کد پاسخ پوز: 51");
                pos.Send("-5");
                pos.Expect(Success);
            }
            using (Running pos = Running.Program("4", "1", "1", "127.0.0.1:" + port, ""))
            {
                pos.Send("5000");
                pos.Expect(LinkError, 75);
            }
        }

        [Fact]
        public void Device4ReadsAReplyWithoutACodeAsNoAnswer()
        {
            TcpListener terminal = new TcpListener(IPAddress.Loopback, 0);
            terminal.Start();
            new Thread(() =>
            {
                using (TcpClient client = terminal.AcceptTcpClient())
                {
                    client.GetStream().Read(new byte[500], 0, 500);
                    byte[] reply = Encoding.ASCII.GetBytes("0004ABCD");
                    client.GetStream().Write(reply, 0, reply.Length);
                }
            }) { IsBackground = true }.Start();
            using (Running pos = Running.Program("4", "1", "1", "127.0.0.1:" + ((IPEndPoint)terminal.LocalEndpoint).Port, ""))
            {
                pos.Send("5000");
                pos.Expect("پاسخی از دستگاه دریافت نشد");
            }
            terminal.Stop();
        }

        [Fact]
        public void Device5SellsThroughPcPosBusiness()
        {
            int port = Running.FreePort();
            using (Running.Terminal(port))
            using (Running pos = Running.Program("5", "1", "1", "127.0.0.1:" + port, ""))
            {
                pos.Send("5000");
                pos.Expect("approved");
                pos.Send("20000");
                pos.Expect("insufficient balance");
            }
        }

        [Theory]
        [InlineData("1", "", "", "نوع اتصال به پوز خود را انتخاب کنید")]
        [InlineData("1", "1", "", "آدرس آی پی پوز انتخاب نشده است")]
        [InlineData("1", "2", "127.0.0.1:1", "پورت سریال پوز انتخاب نشده است")]
        [InlineData("", "1", "127.0.0.1:1", "نحوه کنترل پوز را انتخاب کنید")]
        public void PosSendChecksTheSettings(string methodId, string conType, string ip, string message)
        {
            using (Running pos = Running.Program("1", methodId, conType, ip, ""))
            {
                pos.Send("5000");
                pos.Expect(message);
            }
        }

        [Fact]
        public void CreateCopyCopiesTheCurrentSettings()
        {
            Pos.CurrentPos = new Pos(7, "front")
            {
                PSPID = 2, DeviceID = 4, BankID = 5, Terminal = "T1", IP = "127.0.0.1:1362", Com = "COM3",
                ConType = 1, MethodID = 1, Default = 1, Status = true
            };
            Pos copy = Pos.CreateCopy();
            Assert.NotSame(Pos.CurrentPos, copy);
            Assert.Equal(new object[] { 7, "front", 2, 4, 5, "T1", "127.0.0.1:1362", "COM3", 1, 1, 1, true },
                new object[] { copy.ID, copy.Name, copy.PSPID, copy.DeviceID, copy.BankID, copy.Terminal, copy.IP, copy.Com, copy.ConType, copy.MethodID, copy.Default, copy.Status });
        }
    }
}
