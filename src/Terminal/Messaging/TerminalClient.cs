/*
 * Builds a text request of key, three-digit length and value fields from the values set through
 * the get_/set_ methods. It prefixes the request with a four-digit length and sends it to a
 * terminal over TCP or a serial port. Send calls ResetTLV, then GetRequestASCII, then the
 * transport chosen by get_TransportKind. The reply carries its own four-digit length and is read
 * on another thread or in the serial DataReceived handler. It is stored in the shared Response
 * from get_Reply and passed to the ResponseReceived handlers, and a failure to connect or write is
 * reported the same way with an empty string.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace Terminal.Messaging
{
    class TerminalClient
    {
        /// <summary>
        /// Rebuilt by ResetTLV on each Send; GetRequestASCII reads it to form the main fields of
        /// the request.
        /// </summary>
        Dictionary<string, string> TLVdata;

        /// <summary>
        /// Created on the first serial send and reused after that, so the port name, line settings
        /// and handler are fixed at that point; later sends close and reopen this same port.
        /// </summary>
        System.IO.Ports.SerialPort srlPort;
        /// <summary>
        /// Replaced on each network send, with the previous connection closed first.
        /// </summary>
        System.Net.Sockets.TcpClient tcpClientEMV;

        /// <summary>
        /// Bytes from the latest GetRequestASCII call; both transports write this array.
        /// </summary>
        byte[] RequestBytes;
        public delegate void ResponseHandler(string response);
        /// <summary>
        /// Holds the handlers added through add_ResponseReceived; SetProcessCompleted calls them
        /// with the raw reply text.
        /// </summary>
        ResponseHandler ProcessCompleted;

        public enum TransportKind
        {
            Network = 0,
            Serial = 1
        }

        private string DeviceId;

        private string TerminalId;

        private string OperatorCode;

        private string BranchCode;

        private string Amount;

        private string CurrencyCode;

        private string ReferenceNumber;

        private string Note;

        private string Language;

        private string ExtraData;

        private string ExtraSeries;

        private string PortName;

        private string HostName;

        private int Port;

        private TransportKind _TransportKind;

        private string TransactionData;

        /// <summary>
        /// One Response object for the life of the instance; each reply or failure overwrites its
        /// RawResponse.
        /// </summary>
        private readonly ValdaLor.Classes.Response _Reply;

        public void add_ResponseReceived(ResponseHandler o)
        {
            ProcessCompleted += o;
        }
        public void remove_ResponseReceived(ResponseHandler o)
        {
            ProcessCompleted -= o;
        }
        public string get_DeviceId()
        {
            return DeviceId;
        }
        public void set_DeviceId(string value)
        {
            DeviceId = value;
        }
        public string get_TerminalId()
        {
            return TerminalId;
        }
        public void set_TerminalId(string value)
        {
            TerminalId = value;
        }
        public string get_OperatorCode()
        {
            return OperatorCode;
        }
        public void set_OperatorCode(string value)
        {
            OperatorCode = value;
        }
        public string get_BranchCode()
        {
            return BranchCode;
        }
        public void set_BranchCode(string value)
        {
            BranchCode = value;
        }
        public string get_Amount()
        {
            return Amount;
        }
        public void set_Amount(string value)
        {
            Amount = value;
        }
        public string get_CurrencyCode()
        {
            return CurrencyCode;
        }
        public void set_CurrencyCode(string value)
        {
            CurrencyCode = value;
        }
        public string get_ReferenceNumber()
        {
            return ReferenceNumber;
        }
        public void set_ReferenceNumber(string value)
        {
            ReferenceNumber = value;
        }
        public string get_Note()
        {
            return Note;
        }
        public void set_Note(string value)
        {
            Note = value;
        }
        public string get_Language()
        {
            return Language;
        }
        public void set_Language(string value)
        {
            Language = value;
        }
        public string get_ExtraData()
        {
            return ExtraData;
        }
        public void set_ExtraData(string value)
        {
            ExtraData = value;
        }
        public string get_ExtraSeries()
        {
            return ExtraSeries;
        }
        public void set_ExtraSeries(string value)
        {
            ExtraSeries = value;
        }
        public string get_PortName()
        {
            return PortName;
        }
        public void set_PortName(string value)
        {
            PortName = value;
        }
        public string get_HostName()
        {
            return HostName;
        }
        public void set_HostName(string value)
        {
            HostName = value;
        }
        public int get_Port()
        {
            return Port;
        }
        public void set_Port(int value)
        {
            Port = value;
        }
        public TransportKind get_TransportKind()
        {
            return _TransportKind;
        }
        public void set_TransportKind(TransportKind value)
        {
            _TransportKind = value;
        }
        public string get_TransactionData()
        {
            return TransactionData;
        }
        /// <summary>
        /// Not public: only GetRequestASCII sets it, to the request string before its four-digit
        /// length prefix.
        /// </summary>
        void set_TransactionData(string value)
        {
            TransactionData = value;
        }
        public ValdaLor.Classes.Response get_Reply()
        {
            return _Reply;
        }
        /// <summary>
        /// Only the terminal and operator codes get defaults; the other strings start as null, and
        /// null fields are left out of the request.
        /// </summary>
        public TerminalClient()
        {
            TLVdata = new Dictionary<string, string>();
            _Reply = new ValdaLor.Classes.Response();
            set_TerminalId("DEFAULT_TERMINAL");

            set_OperatorCode("DEFAULT_OPERATOR");

        }

        /// <summary>
        /// Values are read when Send runs, so the setters must be called before Send. RESERVED is
        /// always empty and so never sent, while FLAG is always sent. ExtraData and ExtraSeries are
        /// not put here; GetRequestASCII adds them.
        /// </summary>
        void ResetTLV()
        {
            //clear the Dictionary
            TLVdata.Clear();

            TLVdata.Add("OPERATOR_CODE", get_OperatorCode());
            TLVdata.Add("DEVICE_ID", get_DeviceId());
            TLVdata.Add("TERMINAL_ID", get_TerminalId());
            TLVdata.Add("BRANCH_CODE", get_BranchCode());
            TLVdata.Add("AMOUNT", get_Amount());
            TLVdata.Add("CURRENCY_CODE", get_CurrencyCode());
            TLVdata.Add("REFERENCE_NUMBER", get_ReferenceNumber());
            TLVdata.Add("NOTE", get_Note());
            TLVdata.Add("LANGUAGE", get_Language());
            TLVdata.Add("RESERVED", "");
            TLVdata.Add("FLAG", "FLAG_VALUE");

        }
        protected byte[] GetRequestASCII()
        {
            string _tlv = "";
            foreach (KeyValuePair<string, string> item in TLVdata)
            {
                // Each field is the key as given (PadLeft(2) adds nothing to keys this long), the
                // value's length as at least three digits, then the value: AMOUNT "100" gives
                // "AMOUNT003100". A length over 999 simply takes more digits.
                if (!string.IsNullOrEmpty(item.Value))
                    _tlv = _tlv + item.Key.PadLeft(2, ' ') + item.Value.Length.ToString().PadLeft(3, '0') + item.Value;
            }

            if (!string.IsNullOrEmpty(get_ExtraData()))
            {
                // The CRLF-to-<lf> replacement is stored back into ExtraData, and after it only a
                // bare \n separates entries, so text split by CRLF stays one entry.
                set_ExtraData(get_ExtraData().Replace("\r\n", "<lf>"));
                foreach (string s in get_ExtraData().Split('\n'))
                {
                    string _extraDataStr = "";
                    string[] m = s.Split('=');
                    // Only lines with exactly one '=' are sent; others are dropped. For "a=bc" the
                    // inner string is EXTRA_KEY001aEXTRA_VALUE002bc, 29 characters, so
                    // EXTRA_DATA029 is followed by it.
                    if (m.Length == 2)
                    {
                        _extraDataStr = _extraDataStr +
                            "EXTRA_KEY".PadLeft(2, ' ') + m[0].Length.ToString().PadLeft(3, '0') + m[0] +
                            "EXTRA_VALUE".PadLeft(2, ' ') + m[1].Length.ToString().PadLeft(3, '0') + m[1];

                        _tlv = _tlv + "EXTRA_DATA".PadLeft(2, ' ') + _extraDataStr.Length.ToString().PadLeft(3, '0') + _extraDataStr;


                    }
                }
            }
            if (!string.IsNullOrEmpty(get_ExtraSeries()))
            {
                // Same parsing as ExtraData, with the replacement stored back into ExtraSeries.
                set_ExtraSeries(get_ExtraSeries().Replace("\r\n", "<lf>"));
                foreach (string s in get_ExtraSeries().Split('\n'))
                {
                    string _seriesDataStr = "";
                    string[] m = s.Split('=');
                    if (m.Length == 2)
                    {
                        _seriesDataStr = _seriesDataStr +
                            "SERIES_KEY".PadLeft(2, ' ') + m[0].Length.ToString().PadLeft(3, '0') + m[0] +
                            "SERIES_VALUE".PadLeft(2, ' ') + m[1].Length.ToString().PadLeft(3, '0') + m[1];

                        // Each pair is appended twice, under SERIES_DATA and SERIES_DATA_COPY,
                        // with the same length.
                        _tlv = _tlv + "SERIES_DATA".PadLeft(2, ' ') + _seriesDataStr.Length.ToString().PadLeft(3, '0') + _seriesDataStr +
                            "SERIES_DATA_COPY".PadLeft(2, ' ') + _seriesDataStr.Length.ToString().PadLeft(3, '0') + _seriesDataStr;


                    }
                }

            }

            // Wraps all fields in REQUEST_DATA: a 50-character body gives REQUEST_DATA050 plus the
            // body, 65 characters.
            string r = "REQUEST_DATA".PadLeft(2, ' ') + _tlv.Length.ToString().PadLeft(3, '0') + _tlv;
            Console.WriteLine(r);
            set_TransactionData(r);

            Encoding encoding = Encoding.GetEncoding(1256);
            // The four-digit prefix counts r but not itself: 65 characters become "0065" plus r,
            // 69 bytes under code page 1256, which takes one byte per character.
            string _dataToSend = r.Length.ToString().PadLeft(4, '0') + r;
            return encoding.GetBytes(_dataToSend);

        }
        /// <summary>
        /// Returns before any reply arrives; the reply, or an empty string on failure, comes
        /// through ResponseReceived. Any value other than Network takes the serial path.
        /// </summary>
        public void Send()
        {
            ResetTLV();
            RequestBytes = GetRequestASCII();

            if (get_TransportKind() == TransportKind.Network)
                TcpClientDoWork();
            else
                PortDoWork();

        }
        private void PortDoWork()
        {
            try
            {
                if (srlPort == null)
                {
                    // 19200 baud, no parity, 8 data bits, one stop bit, with RTS and DTR off; the
                    // handler is added only here, so it is attached once.
                    this.srlPort = new System.IO.Ports.SerialPort(get_PortName(), 19200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                    this.srlPort.DataReceived += this.ReceivedDataFromSerialPort;
                    this.srlPort.RtsEnable = false;
                    this.srlPort.DtrEnable = false;
                    srlPort.ReadTimeout = 12000;
                }
                else
                    this.srlPort.Close();

                this.srlPort.Open();
                // Stale bytes are dropped before writing so they are not read as part of this
                // reply.
                this.srlPort.DiscardInBuffer();
                this.srlPort.DiscardOutBuffer();
                this.srlPort.Write(RequestBytes, 0, RequestBytes.Length);

            }
            catch (Exception ex)
            {
                Console.WriteLine("PortDoWork Error:" + ex.Message);
                if (srlPort != null)
                    this.srlPort.Close();
                // The failure is reported as an empty reply, so the caller is not left waiting.
                get_Reply().RawResponse = "";
                SetProcessCompleted(get_Reply().RawResponse);
            }
        }
        void TcpClientDoWork()
        {
            try
            {
                if (tcpClientEMV != null)
                    tcpClientEMV.Close();
                // The constructor connects at once and throws if it cannot, which lands in the
                // catch below.
                tcpClientEMV = new System.Net.Sockets.TcpClient(get_HostName(), get_Port());
                var stream = tcpClientEMV.GetStream();

                stream.Write(RequestBytes, 0, RequestBytes.Length);
                // Reading runs on a new thread, so for network replies the handlers are called off
                // the caller's thread, while a failure in this block calls them on the caller's
                // thread.
                new System.Threading.Thread(() => ReadTcpDataPos(stream)).Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine("TcpClientDoWork Error:" + ex.Message);
                if (tcpClientEMV != null)
                    tcpClientEMV.Close();
                get_Reply().RawResponse = "";
                SetProcessCompleted(get_Reply().RawResponse);
            }
        }

        void ReadTcpDataPos(System.Net.Sockets.NetworkStream stream)
        {
            Byte[] data = new Byte[500];
            // Reads go on until the four-digit length and the body it announces are in hand, the
            // terminal closes the link or 500 bytes are taken; only the bytes read reach RawResponse.
            int count = 0, n, len;
            try
            {
                // Example: if the first four bytes are "0012", reading stops at 16 bytes. If they
                // are not a number, the loop ends after the read that brings count to four or
                // more.
                while ((count < 4 || (int.TryParse(Encoding.ASCII.GetString(data, 0, 4), out len) && count < 4 + len))
                    && (n = stream.Read(data, count, data.Length - count)) > 0)
                    count += n;
            }
            catch (Exception ex)
            {
                // The link can break before the reply, as when a later Send closes it; only the
                // later send's reply is then reported.
                Console.WriteLine("ReadTcpDataPos Error:" + ex.Message);
                return;
            }

            // Decoded as ASCII rather than code page 1256; the stream is closed only after the
            // handlers return.
            get_Reply().RawResponse = System.Text.Encoding.ASCII.GetString(data, 0, count);
            SetProcessCompleted(get_Reply().RawResponse);
            stream.Close();
        }
        /// <summary>
        /// Runs on the serial port's event thread and calls ReadExisting in loops until enough text
        /// has arrived.
        /// </summary>
        private void ReceivedDataFromSerialPort(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Show all the incoming data in the port's buffer

            string _response = "";
            while (_response.Length < 4)
                _response += srlPort.ReadExisting();

            // The first four characters must be digits, as int.Parse throws otherwise.
            int Len = int.Parse(_response.Substring(0, 4));

            // Len is compared with the whole text, prefix included: "0020" waits for 20 characters
            // in all, whereas the request's prefix does not count itself.
            while (_response.Length < Len)
                _response += srlPort.ReadExisting();

            Console.WriteLine("Serial RX =" + _response);
            get_Reply().RawResponse = _response;
            SetProcessCompleted(get_Reply().RawResponse);


            // Because the port is closed after each reply, PortDoWork reopens it on the next send.
            srlPort.Close();
        }

        /// <summary>
        /// With no handler added the call does nothing, but RawResponse has already been set.
        /// </summary>
        void SetProcessCompleted(String o)
        {
            if (ProcessCompleted == null)
            {
                return;
            }

            ProcessCompleted(o);
        }
        /// <summary>
        /// Opens and closes a separate connection and does not touch the one used by Send. Any
        /// exception, from connecting or opening, gives false.
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                if (get_TransportKind() == TransportKind.Network)
                {
                    // The constructor connects or throws, so the Connected check is reached only
                    // after a connect attempt returns.
                    System.Net.Sockets.TcpClient TestClient = new System.Net.Sockets.TcpClient(get_HostName(), get_Port());


                    if (!TestClient.Connected)
                    {
                        return false;
                    }
                    TestClient.Close();


                    return true;

                }
                else if (get_TransportKind() == TransportKind.Serial)
                {
                    // This local srlPort hides the field of the same name and uses the same 19200
                    // 8N1 settings.
                    System.IO.Ports.SerialPort srlPort = new System.IO.Ports.SerialPort(get_PortName(), 19200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
                    srlPort.Open();
                    if (!srlPort.IsOpen)
                    {
                        return false;
                    }
                    srlPort.Close();
                    return true;
                }
                else return false;

            }
            catch (Exception ex)
            {
                Console.WriteLine("CheckPosConnection Error:" + ex.Message);
                return false;
            }
        }
    }
}
