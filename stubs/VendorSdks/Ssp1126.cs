// Stand-in for the SSP1126 PC-POS SDK, which no registry serves: the members that Pos calls,
// carrying each request to the card terminal through TerminalLink.
using System;
using VendorSdks;

namespace SSP1126.PcPos.Infrastructure
{
    public enum ResponseLanguage { Unknown }

    public enum AsyncType { Other }

    public class PosResult
    {
        public string ResponseDescription;
    }
}

namespace SSP1126.PcPos.BaseClasses
{
    using SSP1126.PcPos.Infrastructure;

    public class PcPosFactory
    {
        private string lan;
        private string com;

        public event Action<PosResult> PosResultReceived;

        public void SetLan(string address)
        {
            this.lan = address;
            this.com = null;
        }

        public void SetCom(string comPort)
        {
            this.com = comPort;
            this.lan = null;
        }

        /// <summary>The stand-in answers in one way only, so these settings are not used.</summary>
        public void Initialization(ResponseLanguage language, int retries, AsyncType asyncType)
        {
        }

        /// <summary>Reports whether the terminal can be reached.</summary>
        public void ConnectionTest()
        {
            string description;
            try
            {
                TerminalLink.Open(this.lan, TerminalLink.DefaultPort, this.com, 9600, 60000).Close();
                description = "connected";
            }
            catch (Exception ex)
            {
                description = "not connected: " + ex.Message;
            }
            this.Report(description);
        }

        public void PcStarterPurchase(string amount, string info1, string info2, string info3, string info4, string info5, string info6, int option1, object option2, long option3)
        {
            string description;
            try
            {
                description = TerminalLink.Sale(this.lan, TerminalLink.DefaultPort, this.com, 9600, 60000, amount)["resMsg"];
            }
            catch (Exception ex)
            {
                description = ex.Message;
            }
            this.Report(description);
        }

        private void Report(string description)
        {
            if (this.PosResultReceived != null)
                this.PosResultReceived(new PosResult() { ResponseDescription = description });
        }
    }
}
