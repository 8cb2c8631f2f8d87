namespace ValdaLor.Classes
{
    /// <summary>
    /// A terminal's reply to TerminalClient, in the layout that GetRequestASCII writes: a four-digit
    /// length, then entries of key, three-digit length and value, where an entry whose key ends in
    /// _DATA wraps further entries.
    /// </summary>
    public class Response
    {
        public string RawResponse;

        /// <summary>
        /// The RESPONSE_CODE entry's value, or "" when the reply holds none.
        /// </summary>
        public string GetTrxnResp()
        {
            string raw = this.RawResponse ?? "";
            int i = 4;
            while (i < raw.Length)
            {
                int k = i;
                while (k < raw.Length && !char.IsDigit(raw[k]))
                    k++;
                int len;
                if (k + 3 > raw.Length || !int.TryParse(raw.Substring(k, 3), out len))
                    break;
                string key = raw.Substring(i, k - i);
                i = k + 3;
                if (key.EndsWith("_DATA"))
                    continue;
                if (i + len > raw.Length)
                    break;
                if (key == "RESPONSE_CODE")
                    return raw.Substring(i, len);
                i += len;
            }
            return "";
        }

        /// <summary>
        /// Code 0 is success and -2 means no valid reply; any other code is a failed transaction.
        /// </summary>
        public string ResponseText(int code)
        {
            if (code == 0)
                return "تراکنش با موفقیت انجام شد";
            if (code == -2)
                return "پاسخی از دستگاه دریافت نشد";
            return "تراکنش ناموفق بود، کد پاسخ پوز: " + code;
        }
    }
}
