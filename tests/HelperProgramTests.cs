using System.IO;
using Xunit;

namespace ValdaLor.Tests
{
    public class HelperProgramTests
    {
        [Theory]
        [InlineData("2")]
        [InlineData("3")]
        public void HelperProgramsShowTheDescription(string methodId)
        {
            int port = Running.FreePort();
            using (Running.Terminal(port))
            using (Running pos = Running.Program("1", methodId, "1", "127.0.0.1:" + port, ""))
            {
                pos.Send("5000");
                pos.Expect("approved");
                pos.Send("20000");
                pos.Expect("insufficient balance");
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
                service.Expect("watching");
                pos.Send("5000");
                pos.Expect("تراکنش با موفقیت انجام شد");
                pos.Send("20000");
                pos.Expect("insufficient balance");
            }
        }
    }
}
