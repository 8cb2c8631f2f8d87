// Stand-in for the vendor SDKs, which no registry serves: the one link that all of them use to
// carry a sale to the card terminal and read its answer.
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace VendorSdks
{
    internal static class TerminalLink
    {
        /// <summary>The terminal's port where an SDK is given only its host.</summary>
        public const int DefaultPort = 8888;

        /// <summary>
        /// Connects to the terminal at "host[:port]", where defaultPort stands for a missing port,
        /// or opens the serial port comPort when it is given.
        /// </summary>
        public static Stream Open(string address, int defaultPort, string comPort, int baudRate, int timeout)
        {
            if (comPort != null)
            {
                SerialPort serial = new SerialPort(comPort, baudRate) { ReadTimeout = timeout };
                serial.Open();
                return serial.BaseStream;
            }
            string[] hostPort = address.Split(':');
            TcpClient client = new TcpClient(hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : defaultPort);
            client.ReceiveTimeout = timeout;
            return client.GetStream();
        }

        /// <summary>
        /// Sends the amount as the JSON sale request and returns the terminal's one-line JSON
        /// answer, with resCode 100 on approval and resMsg telling the outcome.
        /// </summary>
        public static Dictionary<string, string> Sale(string address, int defaultPort, string comPort, int baudRate, int timeout, string amount)
        {
            using (Stream stream = Open(address, defaultPort, comPort, baudRate, timeout))
            {
                byte[] request = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
                    new Dictionary<string, string> { { "msgType", "deponly" }, { "txnamt", amount } }));
                stream.Write(request, 0, request.Length);
                string reply = new StreamReader(stream, Encoding.UTF8).ReadLine();
                if (reply == null)
                    throw new IOException("The terminal closed the connection without an answer");
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(reply);
            }
        }
    }
}
