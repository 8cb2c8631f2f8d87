// Stand-in for the Sadad.PcPos.Core SDK, which no registry serves: the members that Pos calls,
// carrying the sale to the card terminal through TerminalLink.
using VendorSdks;

namespace Sadad.PcPos.Core
{
    public enum PcPosConnectionType { Lan, Serial }

    public class PosResult
    {
        public string PcPosStatus;
    }

    public class PcPosBusiness
    {
        public string Amount;
        public PcPosConnectionType ConnectionType;
        public string Ip;
        public int Port;
        public string ComPortName;

        /// <summary>Returns the terminal's answer text. A link failure throws.</summary>
        public PosResult SyncSaleTransaction()
        {
            bool lan = this.ConnectionType == PcPosConnectionType.Lan;
            return new PosResult()
            {
                PcPosStatus = TerminalLink.Sale(this.Ip, this.Port, lan ? null : this.ComPortName, 9600, 60000, this.Amount)["resMsg"]
            };
        }
    }
}
