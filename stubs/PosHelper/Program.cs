// Stand-in for the payment helper programs and the request-file service, which are not here.
//   PosHelper.exe PSPID DeviceID Terminal ConType IP Com price OutputFile: the sale that Pos starts
//     as pos/ipceasypay/PCPOS.exe or pos/sadadv2/easypay.exe; it goes to the terminal at IP
//     (host[:port]) for ConType 1 and 3, else on Com, and the terminal's answer or the error is
//     written to OutputFile in the current folder as <result><description>...</description></result>.
//   PosHelper.exe REQUESTDIR ANSWERDIR: watches REQUESTDIR for the LocalRequest*.txt files that
//     Pos writes for device 4, carries each sale to the terminal and writes the answer under the
//     same name into ANSWERDIR: the terminal's text followed by <pcpos_status>.
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Sadad.PcPos.Core;

namespace PosHelper
{
    static class Program
    {
        private const int DefaultPort = 8888;

        static void Main(string[] args)
        {
            if (args.Length == 2)
            {
                Watch(args[0], args[1]);
                return;
            }
            bool lan = args[3] == "1" || args[3] == "3";
            // A file left from an earlier run is removed first, so that the result file shows up
            // whole and not as an emptied old one.
            File.Delete(args[7]);
            new XElement("result", new XElement("description", Sale(lan ? args[4] : null, args[5], args[6]))).Save(args[7]);
        }

        /// <summary>Returns the terminal's answer, or the error when it can't be reached.</summary>
        static string Sale(string address, string com, string amount)
        {
            string[] hostPort = (address ?? "").Split(':');
            try
            {
                return new PcPosBusiness()
                {
                    Amount = amount,
                    ConnectionType = address != null ? PcPosConnectionType.Lan : PcPosConnectionType.Serial,
                    Ip = hostPort[0],
                    Port = hostPort.Length > 1 ? int.Parse(hostPort[1]) : DefaultPort,
                    ComPortName = com
                }.SyncSaleTransaction().PcPosStatus;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        static void Watch(string requestDir, string answerDir)
        {
            Console.WriteLine("watching " + requestDir);
            while (true)
            {
                foreach (string file in Directory.GetFiles(requestDir, "LocalRequest*.txt"))
                {
                    // Pos writes the request in one piece, so an empty file is still being written.
                    string text = File.ReadAllText(file);
                    if (text.Length == 0)
                        continue;
                    File.Delete(file);
                    Console.WriteLine("request: " + text);
                    XElement request = XElement.Parse(text);
                    string answer = request.Element("connTyp").Value == "TCPIP"
                        ? Sale(request.Element("ip").Value + ":" + request.Element("port").Value, null, request.Element("amount").Value)
                        : Sale(null, request.Element("com").Value, request.Element("amount").Value);
                    File.WriteAllText(Path.Combine(answerDir, Path.GetFileName(file)), answer + "<pcpos_status></pcpos_status>");
                }
                Thread.Sleep(200);
            }
        }
    }
}
