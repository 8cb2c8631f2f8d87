/*
 * Sends a payment amount to a card terminal and reports back one text result, along whichever
 * route the configured DeviceID, MethodID and ConType select. PosSend checks the connection
 * settings and then takes one of several routes. Some routes call a vendor library on a worker
 * thread. One sends JSON over a raw TCP socket. Others start a helper program or write a request
 * file, then watch a folder for the answer file. Every route ends in HandlePosResultReceived,
 * which stops the 60-second timeout Tmr and raises ResultReceived, often on a worker or watcher
 * thread. UiContext, captured in PosSend, lets those threads stop Tmr on the thread that owns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using POS_PC_v3;
using System.IO.Ports;
using System.Threading;
using Sadad.PcPos.Core;
using Newtonsoft.Json;
using PosInterface;
using Terminal.Messaging;
namespace ValdaLor.Classes
{
    /// <summary>
    /// Passing this to ListenPos and DoASyncPayment lets the PCPos object call back into OnFinish,
    /// OnPosInquiryRequest, OnTitleRequest and OnTransactionDone.
    /// </summary>
    public class Pos : ITransactionDoneHandler
    {
        public int ID;
        public string Name;
        public int PSPID;
        public int DeviceID;
        public int BankID;
        public string Terminal;
        public string IP;
        public string Com;
        /// <summary>
        /// PosSend accepts only 1 to 4: 1 and 3 need IP, 2 and 4 need Com, and any other value ends
        /// with an error result.
        /// </summary>
        public int ConType;
        /// <summary>
        /// In PosSend, 1 routes through PosMethodPOSTCALL and 2 and 3 start an external program;
        /// for DeviceID 3 and 4 this value is ignored and route 1 is forced.
        /// </summary>
        public int MethodID;
        public int Default;
        public bool Status;
        /// <summary>
        /// Relative result-file name that PosSend sets before each external-program payment; the
        /// watcher, the reader and the delete in PosFolderWatcher_Changed all use it.
        /// </summary>
        public string OutputFile;
        /// <summary>
        /// Static, so the rotating result-file names are shared by every Pos instance; method 2
        /// uses FileCounter1 and method 3 uses FileCounter2.
        /// </summary>
        static int FileCounter1 = 0;
        static int FileCounter2 = 0;
        PcPosFactory _Ssp1126Pos;
        PCPos _PCPOS;
        /// <summary>
        /// Port that _PCPOS currently listens on; PosTypeIPCPos compares against it to decide
        /// whether to build a new listener.
        /// </summary>
        int PCPosPort = 17000;
        TerminalClient _BCTS;
        System.Windows.Forms.Timer Tmr;
        /// <summary>
        /// Captured by PosSend so StopTimer can reach the thread that owns Tmr; it stays null if
        /// PosSend runs without a synchronization context.
        /// </summary>
        SynchronizationContext UiContext;
        FileSystemWatcher PosFolderWatcher;
        FileSystemWatcher SadadFolderWatcher;
        /// <summary>
        /// Both Sadad folders sit under the executable's folder; neither is created here, so they
        /// must exist before PosTypeSadad writes a request.
        /// </summary>
        private string SadadRequestDir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "pos", "sadad", "request");
        private string SadadResponseDir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "pos", "sadad", "response");
        public delegate void ResultReceivedHandler(string res);
        /// <summary>
        /// Raised once per result with the text after getPosResult, or with an empty string; it can
        /// fire on a worker, socket or watcher thread.
        /// </summary>
        public event ResultReceivedHandler ResultReceived;
        public Pos() : this(0, "") { }
        public Pos(int id, string name)
        {
            this.ID = id;
            this.Name = name;
            // 60000 ms: if a route that starts the timer gets no answer within a minute, Tmr_Tick
            // reports a fixed failure text.
            this.Tmr = new System.Windows.Forms.Timer() { Interval = 60000 };
            this.Tmr.Tick += this.Tmr_Tick;
            this._Ssp1126Pos = new SSP1126.PcPos.BaseClasses.PcPosFactory();
            this._Ssp1126Pos.PosResultReceived += this._Ssp1126Pos_PosResultReceived;
            // A listener is set up here on port 17000 by default; PosTypeIPCPos replaces it with
            // one bound to the port given in IP when that port differs.
            this._PCPOS = new PCPos(this.PCPosPort);
            this._PCPOS.ListenPos(this);

            this._BCTS = new TerminalClient();
            this._BCTS.add_ResponseReceived(this.OnBCTS);
        }

        /// <summary>
        /// Template that CreateCopy copies its configuration from.
        /// </summary>
        public static Pos CurrentPos;
        public static bool HasInitPos = false;
        public static string[] MethodList = new string[] { "", "", "" };
        public static PosDevice[] PosDeviceList = new PosDevice[]
        {
            new PosDevice(1, ""),
            new PosDevice(2, ""),
            new PosDevice(3, ""),
            new PosDevice(4, ""),
            new PosDevice(5, "")
        };
        #region Shared
        /// <summary>
        /// Copies the configuration fields of CurrentPos into a fresh Pos, but not OutputFile or
        /// any runtime state. The copy builds its own timer, library objects and PCPos listener in
        /// the constructor. With no CurrentPos it returns an unconfigured Pos with ID 0.
        /// </summary>
        public static Pos CreateCopy()
        {
            if (Pos.CurrentPos == null)
                return new Pos();
            else
                return new Pos()
                {
                    ID = Pos.CurrentPos.ID,
                    Name = Pos.CurrentPos.Name,
                    MethodID = Pos.CurrentPos.MethodID,
                    PSPID = Pos.CurrentPos.PSPID,
                    DeviceID = Pos.CurrentPos.DeviceID,
                    ConType = Pos.CurrentPos.ConType,
                    IP = Pos.CurrentPos.IP,
                    Com = Pos.CurrentPos.Com,
                    Terminal = Pos.CurrentPos.Terminal,
                    BankID = Pos.CurrentPos.BankID,
                    Default = Pos.CurrentPos.Default,
                    Status = Pos.CurrentPos.Status
                };
        }
        #endregion
        /// <summary>
        /// Single exit for every route. It stops the timer even when nobody is subscribed, then
        /// hands empty text through as empty and other text through getPosResult.
        /// </summary>
        private void HandlePosResultReceived(string res)
        {
            this.StopTimer();
            if (this.ResultReceived != null)
            {
                if (string.IsNullOrEmpty(res))
                {
                    this.ResultReceived("");
                    return;
                }
                this.ResultReceived(getPosResult(res));
            }
        }
        /// <summary>
        /// Tmr belongs to the message-loop thread that PosSend runs on, so a result that arrives on
        /// a worker thread stops it there.
        /// </summary>
        private void StopTimer()
        {
            if (this.UiContext != null && SynchronizationContext.Current != this.UiContext)
                this.UiContext.Send(_ => this.Tmr.Stop(), null);
            else
                this.Tmr.Stop();
        }
        /// <summary>
        /// Lower-cases the text and keeps only what lies between the first description tags, then
        /// trims it. For example, "&lt;R&gt;&lt;Description&gt; OK &lt;/Description&gt;&lt;/R&gt;"
        /// gives "ok", and text without the tag comes back whole, lower-cased and trimmed.
        /// </summary>
        private string getPosResult(string res)
        {
            res = res.ToLower();
            int p = res.IndexOf("<description>");
            if (p >= 0)
            {
                res = res.Substring(p + "<description>".Length);
                int q = res.IndexOf("</description>");
                if (q >= 0)
                    res = res.Substring(0, q);
            }
            return res.Trim();
        }
        /// <summary>
        /// Windows Forms timers tick on the owning message loop. Reporting through
        /// HandlePosResultReceived stops the timer, so it fires only once per payment.
        /// </summary>
        private void Tmr_Tick(object sender, EventArgs e)
        {
            this.HandlePosResultReceived("در ارتباط با پوز مشکل پیش آمده است");
        }
        /// <summary>
        /// Entry point for a payment. The checks run in order: connection type, then address or
        /// serial port, then the amount rule, then the route. The first failing check reports its
        /// message through ResultReceived and stops. Call it on the UI thread so UiContext points
        /// at the thread that owns Tmr.
        /// </summary>
        public void PosSend(double price)
        {
            this.UiContext = SynchronizationContext.Current;
            if ((this.ConType == 1) || (this.ConType == 3) )
            {
                if (string.IsNullOrEmpty(this.IP))
                {
                    HandlePosResultReceived("آدرس آی پی پوز انتخاب نشده است");
                    return;
                }
            }
            else if (this.ConType == 2 || this.ConType == 4)
            {
                if (string.IsNullOrEmpty(this.Com))
                {
                    HandlePosResultReceived("پورت سریال پوز انتخاب نشده است");
                    return;
                }
                // Even with Com filled in, a machine that reports no serial ports at all is
                // rejected before any device is contacted.
                if (System.IO.Ports.SerialPort.GetPortNames().Length == 0)
                {
                    HandlePosResultReceived("پورت سریالی بر روی سیستم وجود ندارد");
                    return;
                }
            }
            else
            {
                HandlePosResultReceived("نوع اتصال به پوز خود را انتخاب کنید");
                return;
            }
            // -1 becomes 10000 except for DeviceID 1 and 6. For DeviceID 1, -1 survives and
            // PosTypeSSP1126 treats it as a connection test.
            if ((price == -1) && (this.DeviceID != 1) && (this.DeviceID != 6))
            {
                price = 10000;
            }
            // DeviceID 3 or 4 maps to case 1, so those devices always use PosMethodPOSTCALL
            // whatever MethodID holds.
            switch ((this.DeviceID == 3 || this.DeviceID == 4) ? 1 : this.MethodID)
            {
                case 1:
                    this.PosMethodPOSTCALL(price);
                    break;
                case 2:
                    // With FileCounter1 at 9 the name is PosResult09.xml and the counter wraps to
                    // 0, so the names cycle through PosResult00.xml to PosResult09.xml.
                    OutputFile = string.Format("PosResult0{0}.xml", FileCounter1);
                    FileCounter1 = (FileCounter1 + 1) % 10;
                    this.PosMethodSadadExe(price, "pos/ipceasypay/PCPOS.exe");
                    break;
                case 3:
                    OutputFile = string.Format("PosResult0{0}.xml", FileCounter2);
                    FileCounter2 = (FileCounter2 + 1) % 10;
                    this.PosMethodSadadExe(price, "pos/sadadv2/easypay.exe");
                    break;
                default:
                    HandlePosResultReceived("نحوه کنترل پوز را انتخاب کنید");
                    break;
            }
        }
        /// <summary>
        /// Chooses the library or protocol by DeviceID. Device 3 and 4 also branch on ConType, and
        /// a combination that matches no branch starts nothing.
        /// </summary>
        private void PosMethodPOSTCALL(double price)
        {
            switch (this.DeviceID)
            {
                case 1:
                    this.PosTypeSSP1126(price);
                    break;
                case 2:
                    this.PosTypeIPCPos(price);
                    break;
                case 3:
                    // Device 3 uses the POS_PC_v3 library for ConType 1 or 2 and the raw JSON
                    // socket for ConType 3.
                    if ((this.ConType == 1) || (this.ConType == 2))
                        this.PosTypeSSP1126_lokicard(price);
                    else if (this.ConType == 3)
                        this.PosTypeIPCPos_lokicard(price);
                    break;
                case 4:
                    // Device 4 uses TerminalClient for ConType 1 or 2 and the request-file
                    // exchange for ConType 3 or 4.
                    if ((this.ConType == 1) || (this.ConType == 2))
                        this.PosTypePasargad(price);
                    else if ((this.ConType == 3) || (this.ConType == 4))
                        this.PosTypeSadad(price);
                    break;
                case 5:
                    this.PosTypeMellat(price);
                    break;
            }
        }
        private void PosMethodSadadExe(double price, string exe)
        {
            // Arguments are joined with spaces, so an empty value would shift every later
            // argument; filling the empty ones keeps all eight positions in place.
            if (string.IsNullOrEmpty(Terminal))
                Terminal = "11111111";
            if (string.IsNullOrEmpty(IP))
                IP = "11111111";
            if (string.IsNullOrEmpty(Com))
                Com = "11111111";
            // The watcher looks only at the executable's folder and at the single output file
            // name, so the helper program must write OutputFile there for the result to be picked
            // up. The previous payment's watcher is released first, so it can't answer again when
            // its file name comes round.
            if (PosFolderWatcher != null)
                PosFolderWatcher.Dispose();
            PosFolderWatcher = new FileSystemWatcher()
            {
                Path = Path.GetDirectoryName(Application.ExecutablePath),
                Filter = Path.GetFileName(OutputFile),
                EnableRaisingEvents = true
            };
            PosFolderWatcher.Changed += PosFolderWatcher_Changed;
            // Argument order is PSPID, DeviceID, Terminal, ConType, IP, Com, price, OutputFile.
            // For example, price 25000 and OutputFile PosResult03.xml put "25000 PosResult03.xml"
            // at the end.
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = string.Format("{0} {1} {2} {3} {4} {5} {6} {7}", this.PSPID, this.DeviceID, this.Terminal, this.ConType, this.IP, this.Com, price.ToString(), OutputFile),
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            // If the program can't be started, the exception text becomes the result and the timer
            // is never started.
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                this.HandlePosResultReceived(ex.Message);
                return;
            }
            // The timer starts only after a successful launch, so the helper gets one minute to
            // write OutputFile.
            this.Tmr.Start();
        }
        /// <summary>
        /// Runs on a watcher thread whenever the result file changes. It reads the whole file, or
        /// takes the exception text when the read fails. It then stops the timer, reports, and
        /// deletes the file so the same name is empty when the counter comes round.
        /// </summary>
        private void PosFolderWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            string res = "";
            try
            {
                var reader = new StreamReader(OutputFile);
                res = reader.ReadToEnd().Replace("\u0018", "");
                reader.Close();
            }
            catch (Exception ex)
            {
                res = ex.Message;
            }
            finally
            {
                this.StopTimer();
                this.HandlePosResultReceived(res);
                try
                {
                    File.Delete(OutputFile);
                }
                catch { }
            }
        }
        /// <summary>
        /// Splits "host:port" into two parts. For example, "host:9000" gives {"host","9000"}, and a
        /// value without a colon gives just {"host"}. Every caller passes IP itself.
        /// </summary>
        private string[] getIpPort(string ip)
        {
            if (this.IP.Contains(":"))
                return ip.Split(':');
            return new string[] { ip };
        }
        /// <summary>
        /// ConType 1 points the library at IP and 2 at Com; the library answer arrives later
        /// through PosResultReceived, not from this method.
        /// </summary>
        private void PosTypeSSP1126(double price)
        {
            if (this.ConType == 1)
            {
                _Ssp1126Pos.SetLan(this.IP);
            }
            else if (this.ConType == 2)
            {
                _Ssp1126Pos.SetCom(this.Com);
            }
            _Ssp1126Pos.Initialization(ResponseLanguage.Unknown, 3, AsyncType.Other);
            Thread method = new Thread(() =>
            {
                // A negative amount runs only a connection test. The "0" format drops decimals
                // with rounding, so 12500.7 is sent as "12501".
                if (price < 0)
                    _Ssp1126Pos.ConnectionTest();
                else
                    _Ssp1126Pos.PcStarterPurchase(price.ToString("0"), "", "", "", "", "", "", -1, null, -1L);
            });
            method.Start();
        }
        /// <summary>
        /// Library callback; only ResponseDescription is reported.
        /// </summary>
        private void _Ssp1126Pos_PosResultReceived(SSP1126.PcPos.Infrastructure.PosResult posResult)
        {
            this.HandlePosResultReceived(posResult.ResponseDescription);
        }
        private void PosTypeIPCPos(double price)
        {
            // A new PCPos is built when the port given in the IP field, defaulting to 17000,
            // differs from the one listened on, so the listen port follows it; a port that is
            // already listened on is kept, not bound a second time.
            string[] ip = getIpPort(IP);
            // Port defaults to 17000, and a non-numeric port after the colon makes int.Parse throw
            // out of PosSend on the caller's thread.
            int port = ip.Length > 1 ? int.Parse(ip[1]) : 17000;
            if (port != this.PCPosPort)
            {
                _PCPOS = new PCPos(this.PCPosPort = port);
                _PCPOS.ListenPos(this);
            }

            if (this.ConType == 1)
            {
                _PCPOS.InitLAN(ip[0]);
            }
            else if (this.ConType == 2)
            {
                _PCPOS.InitSerial(this.Com, 115200);
            }
            // The payment call returns at once; the outcome arrives through OnFinish or
            // OnTransactionDone on this object.
            _PCPOS.DoASyncPayment(price.ToString(), "", "", DateTime.Now, this);
        }
        /// <summary>
        /// PCPos failure callback: a fixed failure text with the library message appended.
        /// </summary>
        public void OnFinish(string message)
        {
            HandlePosResultReceived("در ارتباط با پوز مشکل پیش آمده است"+message);
        }
        /// <summary>
        /// Called when the terminal itself asks for a payment. It starts a payment of the received
        /// data back to the sender's address, and reports a text that includes both the address and
        /// the data.
        /// </summary>
        public void OnPosInquiryRequest(string data, string ip)
        {
            _PCPOS.InitLAN(ip);
            _PCPOS.DoASyncPayment(data, "", "OnlineSallon", DateTime.Now, this);
            HandlePosResultReceived("در ارتباط با پوز مشکل پیش آمده است و دستگاه به برنامه درخواست پرداخت"+ip+" حاوی داده های زیر ارسال کرده است"+data);
        }

        /// <summary>
        /// Tells the terminal what to prompt for, with an entry of 3 to 6 characters.
        /// </summary>
        public PosInquiryTitleResponseModel OnTitleRequest()
        {
            return new PosInquiryTitleResponseModel()
            {
                Title = "مبلغ",
                MinimumCharacter = 3,
                MaximumCharacter = 6,
            };
        }

        /// <summary>
        /// Success callback: a fixed success text followed by the string form of the
        /// TransactionResult.
        /// </summary>
        public void OnTransactionDone(TransactionResult result)
        {
            HandlePosResultReceived("تراکنش با موفقیت انجام شد" + result);
        }

        /// <summary>
        /// Talks to the terminal over a plain TCP socket on its own thread. Connection, read and
        /// parse errors all end in the catch, which reports one fixed failure text.
        /// </summary>
        private void PosTypeIPCPos_lokicard(double price)
        {
            Thread method = new Thread(() =>
            {
                System.Net.Sockets.TcpClient client = null;
                try
                {
                    // The response is read into a 10025-byte buffer, so a longer reply is cut.
                    System.Net.ServicePointManager.Expect100Continue = false;
                    Byte[] bytesReceived = new Byte[10025];
                    // Without a port in IP, port 1024 is used; the TcpClient constructor connects
                    // at once and throws when it can't.
                    string[] ip = getIpPort(IP);
                    if (ip.Length > 1)
                        client = new System.Net.Sockets.TcpClient(ip[0], int.Parse(ip[1]));
                    else 
                        client = new System.Net.Sockets.TcpClient(ip[0], 1024);
                    if (!client.Connected)
                    {
                        MessageBox.Show("اتصال با موفقیت برقرار نشده است");
                        return;
                    }
                    System.Net.Sockets.NetworkStream stream = client.GetStream();
                    // With price 25000 the message is a two-field JSON object, msgType "deponly"
                    // and txnamt "25000", on separate lines, sent as ASCII.
                    string JsonStr = "{" + "\r\n";
                    JsonStr += @"""msgType"":""deponly""," + "\r\n";
                    JsonStr += @"""txnamt"":""" + price.ToString() + @"""";
                    JsonStr += "\r\n" + "}";
                    Byte[] data = System.Text.Encoding.ASCII.GetBytes(JsonStr);
                    // Send the message to the connected TcpServer. 
                    stream.Write(data, 0, data.Length);
                    // The read waits up to 180000 ms (three minutes); a timeout throws and reaches
                    // the catch.
                    stream.ReadTimeout = 180000;
                    // Reads go on until the reply ends with its closing brace or the link closes.
                    int count = 0, n;
                    while ((n = stream.Read(bytesReceived, count, bytesReceived.Length - count)) > 0)
                    {
                        count += n;
                        // A reply split into "{ \"resCode\":" and "\"100\" }" needs two reads; the
                        // loop stops only after the second, once the text ends in a closing brace.
                        if (System.Text.Encoding.UTF8.GetString(bytesReceived, 0, count).TrimEnd().EndsWith("}"))
                            break;
                    }
                    // Any failure, including bad JSON, falls through to the generic error message.
                    Dictionary<string, string> result = JsonConvert.DeserializeObject <Dictionary<string, string>>(System.Text.Encoding.UTF8.GetString(bytesReceived, 0, count));
                    // Only resCode is used. When it is missing, m stays empty and getLokiResult
                    // returns its no-answer text.
                    string m = "";
                    foreach(KeyValuePair<string, string> kvp in result)
                    { if (kvp.Key == "resCode") m = kvp.Value; };
                    HandlePosResultReceived(this.getLokiResult(m));
                    client.Close();
                }
                catch
                {
                    try
                    {
                        this.HandlePosResultReceived("در ارتباط با پوز مشکل پیش آمده است");
                        try { client?.Close(); } catch { }
                    }
                    catch { }
                }
            });
            method.Start();
        }
        /// <summary>
        /// Same device as the socket method, but through the POS_PC_v3 library: TCP for ConType 1,
        /// default port 1024, otherwise RS232 at 9600 baud on Com.
        /// </summary>
        private void PosTypeSSP1126_lokicard(double price)
        {
            Thread method = new Thread(() =>
            {
                POS_PC_v3.Transaction.Connection connection = new POS_PC_v3.Transaction.Connection();
                // Receive timeout of 60000 ms on the library's socket.
                connection.POSPC_TCPCOMMU_SocketRecTimeout = 60000;


                if (this.ConType == 1)
                {
                    connection.CommunicationType = "TCP";
                    string[] ip = getIpPort(IP);
                    connection.POS_IP = ip[0];
                    connection.POS_PORTtcp = ip.Length > 1 ? int.Parse(ip[1]) : 1024;
                }
                else
                {
                    connection.CommunicationType = "RS232";
                    connection.PC_PORT_Name = this.Com;
                    connection.PC_PORT_BaudRate = 9600;
                }

                try
                {
                    // The call blocks this worker thread until the library returns. The numeric
                    // ReturnCode is mapped to text, and a thrown exception is reported as its
                    // message.
                    POS_PC_v3.Result result = new POS_PC_v3.Transaction(connection).Debits_Goods_And_Service("0", "", "OnlineSallon", price.ToString(), "", "", "");
                    this.HandlePosResultReceived(this.getLokiResult(result.ReturnCode.ToString()));
                }
                catch (Exception ex)
                {
                    this.HandlePosResultReceived(ex.Message);
                    return;
                }
            });
            method.Start();
        }
        /// <summary>
        /// Text that is not a number gives the no-answer text and 100 gives the success text. Other
        /// codes are found by position in two parallel arrays: codes[j] selects texts[j], so 101
        /// gets the first entry and 134 the last non-empty one. 161 to 176 and 200 get an empty
        /// text, which HandlePosResultReceived passes on as an empty result. Unlisted numbers fall
        /// back to the no-answer text.
        /// </summary>
        private string getLokiResult(string code)
        {
            int i;
            if (!int.TryParse(code, out i))
                return "پاسخی از دستگاه دریافت نشد";
            if (i == 100)
                return "تراکنش با موفقیت انجام شد";
            // codes and texts must stay the same length and in the same order; adding a code means
            // adding its text at the same position.
            int[] codes = { 101, 102, 103, 104, 105, 106, 107, 108, 109, 110, 111, 112, 113, 114, 115, 116, 117, 118, 119, 120,
                121, 122, 123, 124, 125, 126, 127, 128, 129, 130, 131, 132, 133, 134, 161, 162, 163, 164, 165, 166, 167, 168, 169, 170,
                171, 172, 173, 174, 175, 176, 200 };
            string[] texts = { "پاسخی از بانک دریافت نشد", "تراکنش ناموفق", "شماره کارت نامعتبر", "()CVC2 نامعتبر",
                "اسکن کارت امکان پذیر نیست", "تاریخ ()Exp.Date نامعتبر", "مانده حساب کافی نیست",
                "نوع حساب مشتری صحیح نمی باشد", "تراکنش در شبکه بانکی موجود نیست", "کارت نامعتبر", "سیستم کارت در حال حاضر قادر به پاسخگویی نمی باشد",
            "سقف استفاده از کارت تجاوز شده است", "تقاضای ابطال تراکنش در سیستم موجود نیست", "تراکنش قبلا ابطال گردیده", 
            "تراکنش قابل ابطال نمی باشد", "اسکن کارت امکان پذیر نیست", "زمان مجاز برای ابطال تراکنش گذشته است", "تراکنش قابل تایید نمی باشد", "تراکنش قبلا تایید گردیده",
            "زمان مجاز برای تاییدیه تراکنش گذشته است", "تراکنش موجود نیست", "تراکنش ناموفق", 
            "پذیرنده نامعتبر است", "خطا در پردازش", "کارت منقضی شده", "رمز کارت 3 مرتبه اشتباه وارد شده است، بنابراین کارت غیر فعال خواهد شد", 
            "موجودی کافی نیست", "رمز نادرست است", "تعداد تلاش وارد نمودن رمز بیش از حد مجاز است", "کارت نامعتبر است", 
            "خطای سوئیچ صادر کننده کارت", "پذیرنده نا معتبر است", "تاریخ نا معتبر", "با تشکر از شما",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ""};
            for (int j = 0; j < codes.Length; j++)
            {
                if (codes[j] == i)
                    return texts[j];
            }
            return "پاسخی از دستگاه دریافت نشد";
        }
        /// <summary>
        /// Exchanges files with a helper: the request goes into SadadRequestDir and the answer is
        /// expected in SadadResponseDir under the same file name.
        /// </summary>
        private void PosTypeSadad(double price)
        {
            // Started on the calling thread before the worker begins, so the one-minute limit
            // covers writing the request and waiting for the answer.
            this.Tmr.Start();
            Thread method = new Thread(() =>
            {
                // The name carries a timestamp down to milliseconds, so each request gets its own
                // name and its own watcher filter.
                string s = "LocalRequest" + DateTime.Now.ToString("yyMMddhhmmssfff") + ".txt";
                // The watcher looks in SadadResponseDir for a file with the request's name, so the
                // result is expected under that same file name. The previous request's watcher is
                // released.
                if (this.SadadFolderWatcher != null)
                    this.SadadFolderWatcher.Dispose();
                this.SadadFolderWatcher = new FileSystemWatcher()
                {
                    Path = this.SadadResponseDir,
                    Filter = Path.GetFileName(s),
                    EnableRaisingEvents = true
                };
                this.SadadFolderWatcher.Changed += this.SadadResultReceived;
                // For price 25000 over TCP with IP "host", the body is
                // <request><amount>25000</amount><connTyp>TCPIP</connTyp><ip>host</ip><port>1824</port></request>.
                // Over serial, a <com> element replaces ip and port.
                string o = "<request><amount>" + price.ToString();
                if (this.ConType == 3)
                {
                    o += "</amount><connTyp>TCPIP</connTyp>";
                    string[] ip = getIpPort(IP);
                    if (ip.Length > 1)
                    {
                        o += "<ip>" + ip[0] + "</ip>";
                        o += "<port>" + ip[1] + "</port>";
                    }
                    else
                    {
                        o += "<ip>" + IP + "</ip>";
                        o += "<port>1824</port>";
                    }
                }
                else
                {
                    o += "</amount><connTyp>COM</connTyp>";
                    o += "<com>" + this.Com + "</com>";
                }
                o += "</request>";
                // The request is written to SadadRequestDir; the helper there is expected to answer
                // in SadadResponseDir.
                StreamWriter writer = new StreamWriter(Path.Combine(this.SadadRequestDir, s));
                writer.Write(o);
                // The writer is closed before the thread ends so the whole request is on disk for
                // the helper to read.
                writer.Close();
            });
            method.Start();
        }
        /// <summary>
        /// Watcher callback for the answer file. Any text containing "approved", in any case,
        /// counts as success. Otherwise the part before the first &lt;pcpos_status&gt; tag is
        /// reported. The file is deleted afterwards.
        /// </summary>
        private void SadadResultReceived(object sender, FileSystemEventArgs e)
        {
            this.StopTimer();
            try
            {
                string r;
                try
                {
                    var reader = new StreamReader(e.FullPath);
                    r = reader.ReadToEnd();
                    reader.Close();
                    if (r.ToLower().Contains("approved"))
                        this.HandlePosResultReceived("تراکنش با موفقیت انجام شد");
                    else
                    {
                        // For example, "declined<PcPos_Status>9" reports "declined", and text
                        // without the tag is reported whole.
                        int p = r.ToLower().IndexOf("<pcpos_status>");
                        if (p < 0)
                            p = r.Length;
                        this.HandlePosResultReceived(r.Substring(0, p));
                    }
                }
                catch (Exception ex)
                {
                    this.HandlePosResultReceived(ex.Message);
                }
            }
            finally
            {
                try
                {
                    File.Delete(e.FullPath);
                }
                catch { }
            }
        }
        /// <summary>
        /// Configures TerminalClient for network, with default port 1362, or for serial; the
        /// payment answer comes back later through OnBCTS.
        /// </summary>
        private void PosTypePasargad(double price)
        {
            this.Tmr.Start();
            if (this.ConType == 1)
            {
                this._BCTS.set_TransportKind(TerminalClient.TransportKind.Network);
                string[] ip = getIpPort(IP);
                if (ip.Length > 1)
                {
                    this._BCTS.set_HostName(ip[0]);
                    this._BCTS.set_Port(int.Parse(ip[1]));
                }
                else
                {
                    this._BCTS.set_HostName(ip[0]);
                    this._BCTS.set_Port(1362);
                }
            }
            else if (this.ConType == 2)
            {
                this._BCTS.set_TransportKind(TerminalClient.TransportKind.Serial);
                this._BCTS.set_PortName(this.Com);
            }
            // The amount is set on the calling thread before the worker starts, so Send on the
            // worker sees it.
            this._BCTS.set_Amount(price.ToString());
            Thread method = new Thread(() =>
            {
                // A negative amount only tests the connection, and the test result is reported
                // directly.
                if (price < 0)
                {
                    if (this._BCTS.TestConnection())
                        this.HandlePosResultReceived("تراکنش با موفقیت انجام شد");
                    else
                        this.HandlePosResultReceived("متاسفانه در ارتباط با پوز خطایی پیش آمده است");
                }
                else
                    this._BCTS.Send();
            });
            method.Start();
        }
        /// <summary>
        /// TerminalClient reply handler. The reply's transaction response is parsed as a number, -2
        /// is used when it isn't one, and the reply's own ResponseText for that number is reported.
        /// </summary>
        private void OnBCTS(string incomingMessage)
        {
            int r = -2;
            if (!int.TryParse(this._BCTS.get_Reply().GetTrxnResp(), out r))
                r = -2;
            this.HandlePosResultReceived(this._BCTS.get_Reply().ResponseText(r));
        }
        /// <summary>
        /// Builds one PcPosBusiness for LAN, with default port 8888, or for serial on Com. It runs
        /// a blocking sale on a worker thread and reports PcPosStatus, or the exception message if
        /// the sale throws.
        /// </summary>
        private void PosTypeMellat(double price)
        {
            Thread method = new Thread(() =>
            {
                Sadad.PcPos.Core.PcPosBusiness business;
                if (this.ConType == 1)
                {
                    string[] ip = getIpPort(IP);
                    business = new Sadad.PcPos.Core.PcPosBusiness()
                    {
                        Amount = price.ToString(),
                        ConnectionType = Sadad.PcPos.Core.PcPosConnectionType.Lan,
                        Ip = ip[0],
                        Port = ip.Length > 1 ? int.Parse(ip[1]) : 8888
                    };
                }
                else
                {
                    business = new Sadad.PcPos.Core.PcPosBusiness()
                    {
                        Amount = price.ToString(),
                        ConnectionType = Sadad.PcPos.Core.PcPosConnectionType.Serial,
                        ComPortName = this.Com
                    };
                }
                try
                {
                    Sadad.PcPos.Core.PosResult result = business.SyncSaleTransaction();
                    this.HandlePosResultReceived(result.PcPosStatus);
                }
                catch (Exception ex)
                {
                    this.HandlePosResultReceived(ex.Message);
                }
            });
            method.Start();
        }
    }
}
