// Stand-in for the PosInterface SDK, which no registry serves: the members that Pos calls. PCPos
// carries payments to the card terminal through TerminalLink and listens on its port for the
// terminal's own requests, one JSON object a line: {"msgType":"title"} is answered with the
// handler's title, and {"msgType":"inquiry","data":...} is handed to the handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using VendorSdks;

namespace PosInterface
{
    public interface ITransactionDoneHandler
    {
        void OnFinish(string message);
        void OnPosInquiryRequest(string data, string ip);
        PosInquiryTitleResponseModel OnTitleRequest();
        void OnTransactionDone(TransactionResult result);
    }

    public class PosInquiryTitleResponseModel
    {
        public string Title;
        public int MinimumCharacter;
        public int MaximumCharacter;
    }

    public class TransactionResult
    {
        private readonly string description;

        public TransactionResult(string description)
        {
            this.description = description;
        }

        public override string ToString()
        {
            return " " + this.description;
        }
    }

    public class PCPos
    {
        private readonly int listenPort;
        private ITransactionDoneHandler handler;
        private string lan;
        private string com;
        private int baudRate;

        public PCPos(int port)
        {
            this.listenPort = port;
        }

        public void ListenPos(ITransactionDoneHandler handler)
        {
            this.handler = handler;
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Any, this.listenPort);
                listener.Start();
                new Thread(() => this.Listen(listener)) { IsBackground = true }.Start();
            }
            catch (SocketException ex)
            {
                Console.WriteLine("PCPos: port " + this.listenPort + " is held elsewhere, so the terminal's requests are not heard: " + ex.Message);
            }
        }

        private void Listen(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                string ip = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Dictionary<string, string> request = JsonConvert.DeserializeObject<Dictionary<string, string>>(line);
                    if (request["msgType"] == "title")
                        writer.WriteLine(JsonConvert.SerializeObject(this.handler.OnTitleRequest()));
                    else if (request["msgType"] == "inquiry")
                        this.handler.OnPosInquiryRequest(request["data"], ip);
                }
            }
        }

        public void InitLAN(string ip)
        {
            this.lan = ip;
            this.com = null;
        }

        public void InitSerial(string comPort, int baudRate)
        {
            this.com = comPort;
            this.baudRate = baudRate;
            this.lan = null;
        }

        /// <summary>
        /// Pays on a worker thread; the handler hears OnTransactionDone on approval, else OnFinish
        /// with the reason.
        /// </summary>
        public void DoASyncPayment(string amount, string info1, string info2, DateTime time, ITransactionDoneHandler handler)
        {
            new Thread(() =>
            {
                try
                {
                    Dictionary<string, string> reply = TerminalLink.Sale(this.lan, TerminalLink.DefaultPort, this.com, this.baudRate, 60000, amount);
                    if (reply["resCode"] == "100")
                        handler.OnTransactionDone(new TransactionResult(reply["resMsg"]));
                    else
                        handler.OnFinish(reply["resMsg"]);
                }
                catch (Exception ex)
                {
                    handler.OnFinish(ex.Message);
                }
            }).Start();
        }
    }
}
