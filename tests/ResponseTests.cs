using ValdaLor.Classes;
using Xunit;

namespace ValdaLor.Tests
{
    public class ResponseTests
    {
        [Fact]
        public void GetTrxnRespReadsTheCodeEntry()
        {
            // Inside the wrapper, past another entry, with the zero bytes of the unused buffer.
            Assert.Equal("51", new Response() { RawResponse = "0043RESPONSE_DATA027NOTE002okRESPONSE_CODE00251\0\0\0" }.GetTrxnResp());
            Assert.Equal("", new Response() { RawResponse = "0013NOTE006CODE99" }.GetTrxnResp());
            Assert.Equal("", new Response() { RawResponse = "0020RESPONSE_CODE0090" }.GetTrxnResp());
        }
    }
}
