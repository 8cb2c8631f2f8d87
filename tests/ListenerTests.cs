using Xunit;

namespace ValdaLor.Tests
{
    public class ListenerTests
    {
        [Fact]
        public void TheTerminalAsksForTheTitleAndAPayment()
        {
            // The port in the IP is the program's listen port, taken up by the first payment.
            using (Running.Terminal(8888))
            using (Running pos = Running.Program("2", "1", "1", "127.0.0.1:17001", ""))
            {
                pos.Send("5000");
                pos.Expect("تراکنش با موفقیت انجام شد approved");
                // A second payment keeps the listener on that port and binds it no second time.
                pos.Send("5000");
                Assert.DoesNotContain("held elsewhere", pos.Expect("تراکنش با موفقیت انجام شد approved"));
                foreach (string amount in new[] { "5000", "20000" })
                {
                    using (Running inquiry = new Running(Running.TerminalDir, "PosTerminal.exe", "inquiry", "127.0.0.1:17001", amount))
                        inquiry.ExpectEach(20, "title: مبلغ 3 6", "inquiry sent: " + amount);
                    // Pos starts the payment before it reports the inquiry, so either may come first.
                    pos.ExpectEach(20, "در ارتباط با پوز مشکل پیش آمده است و دستگاه به برنامه درخواست پرداخت127.0.0.1 حاوی داده های زیر ارسال کرده است" + amount,
                        amount == "5000" ? "تراکنش با موفقیت انجام شد approved" : "در ارتباط با پوز مشکل پیش آمده استinsufficient balance");
                }
            }
        }
    }
}
