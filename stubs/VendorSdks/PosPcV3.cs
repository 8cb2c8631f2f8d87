// Stand-in for the POS_PC_v3 SDK, which no registry serves: the members that Pos calls,
// carrying the sale to the card terminal through TerminalLink.
using VendorSdks;

namespace POS_PC_v3
{
    public class Result
    {
        public int ReturnCode;
    }

    public class Transaction
    {
        public class Connection
        {
            public string CommunicationType;
            public string POS_IP;
            public int POS_PORTtcp;
            public string PC_PORT_Name;
            public int PC_PORT_BaudRate;
            public int POSPC_TCPCOMMU_SocketRecTimeout;
        }

        private readonly Connection connection;

        public Transaction(Connection connection)
        {
            this.connection = connection;
        }

        /// <summary>Returns the terminal's code: 100 on approval. A link failure throws.</summary>
        public Result Debits_Goods_And_Service(string info1, string info2, string info3, string amount, string info4, string info5, string info6)
        {
            bool tcp = this.connection.CommunicationType == "TCP";
            return new Result()
            {
                ReturnCode = int.Parse(TerminalLink.Sale(this.connection.POS_IP, this.connection.POS_PORTtcp,
                    tcp ? null : this.connection.PC_PORT_Name, this.connection.PC_PORT_BaudRate,
                    this.connection.POSPC_TCPCOMMU_SocketRecTimeout, amount)["resCode"])
            };
        }
    }
}
