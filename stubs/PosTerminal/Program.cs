// Stand-in for the card terminal, a device that is not here.
//   PosTerminal.exe PORT BALANCE: listens on 127.0.0.1:PORT and approves a sale up to BALANCE,
//     declining a larger one for insufficient balance. It answers the JSON sale request
//     {"txnamt":...} with a line {"resCode":"100"|"107","resMsg":...}, and TerminalClient's frame
//     (four-digit length, then entries of key, three-digit length, value) with a frame whose
//     RESPONSE_CODE entry is 00 or 51.
//   PosTerminal.exe inquiry HOST:PORT AMOUNT: plays the terminal's side of a payment it asks for
//     itself: asks the program listening there for the title, prints it, then sends an inquiry
//     with the amount.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace PosTerminal
{
    static class Program
    {
        static void Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args[0] == "inquiry")
            {
                Inquiry(args[1], args[2]);
                return;
            }
            double balance = double.Parse(args[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, balance)).Start();
            }
        }

        static void Serve(TcpClient client, double balance)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                string request = "";
                byte[] buffer = new byte[4096];
                while (!IsComplete(request))
                {
                    int n = stream.Read(buffer, 0, buffer.Length);
                    if (n == 0)
                        return;
                    request += Encoding.UTF8.GetString(buffer, 0, n);
                }
                Console.WriteLine("request: " + request);
                string reply;
                if (char.IsDigit(request[0]))
                {
                    int at = request.IndexOf("AMOUNT") + "AMOUNT".Length;
                    double amount = double.Parse(request.Substring(at + 3, int.Parse(request.Substring(at, 3))));
                    string entry = "RESPONSE_CODE002" + (amount <= balance ? "00" : "51");
                    string body = "RESPONSE_DATA" + entry.Length.ToString("000") + entry;
                    reply = body.Length.ToString("0000") + body;
                }
                else
                {
                    double amount = double.Parse(JsonConvert.DeserializeObject<Dictionary<string, string>>(request)["txnamt"]);
                    reply = JsonConvert.SerializeObject(amount <= balance
                        ? new Dictionary<string, string> { { "resCode", "100" }, { "resMsg", "Approved" } }
                        : new Dictionary<string, string> { { "resCode", "107" }, { "resMsg", "Insufficient balance" } }) + "\n";
                }
                Console.WriteLine("answer: " + reply.TrimEnd());
                // The answer goes out in two pieces, as a terminal's may, so a reader must wait for
                // all of it.
                byte[] data = Encoding.UTF8.GetBytes(reply);
                stream.Write(data, 0, data.Length / 2);
                Thread.Sleep(200);
                stream.Write(data, data.Length / 2, data.Length - data.Length / 2);
            }
        }

        /// <summary>A frame is whole at its announced length, a JSON request at its closing brace.</summary>
        static bool IsComplete(string request)
        {
            if (request.Length >= 4 && char.IsDigit(request[0]))
                return request.Length >= 4 + int.Parse(request.Substring(0, 4));
            return request.Contains("}");
        }

        static void Inquiry(string address, string amount)
        {
            string[] hostPort = address.Split(':');
            using (TcpClient client = new TcpClient(hostPort[0], int.Parse(hostPort[1])))
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                writer.WriteLine(JsonConvert.SerializeObject(new Dictionary<string, string> { { "msgType", "title" } }));
                Dictionary<string, string> title = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadLine());
                Console.WriteLine("title: " + title["Title"] + " " + title["MinimumCharacter"] + " " + title["MaximumCharacter"]);
                writer.WriteLine(JsonConvert.SerializeObject(new Dictionary<string, string> { { "msgType", "inquiry" }, { "data", amount } }));
                Console.WriteLine("inquiry sent: " + amount);
            }
        }
    }
}
