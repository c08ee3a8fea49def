/*
 * Sends offline payment and refund requests to a remote payment API as encrypted form posts, and
 * turns each JSON reply into a slash-separated result string. Every public tran* method does the
 * same steps. It picks one of four endpoints from its test and agent flags and stores the store
 * uid in a shared field. It builds an order object with GetRawData or GetReturnRawData and
 * serializes it along with a ServiceRequest command. Both JSON strings are AES-encrypted with the
 * caller's key under one fresh IV from GetBytesIV, Base64-encoded with that IV in front,
 * URL-encoded and posted. parse_response_Return condenses the reply; if any step throws, the
 * method returns a failure string and writes the message to a log file.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Specialized;
using System.Web;
using Newtonsoft.Json.Linq;

using System.Collections;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.Generic;
using System.Dynamic;


namespace Mypay
{
    /// <summary>
    /// Holds the four endpoint URLs and the uid and key of the latest call. GetRawData and
    /// GetReturnRawData read storeUid instead of taking it as a parameter, so every tran* method
    /// assigns it before building its payload. Calls running at the same time on one instance share
    /// these fields.
    /// </summary>
    public class Alnoviopay
    {
        #region API URL

        /// <summary>
        /// Base URLs come from MYPAY_TEST_HOST or MYPAY_HOST when the instance is constructed, with
        /// a built-in host when the variable is unset. The agent path and the open path are both
        /// appended to the same base, so setting one variable moves both endpoints of that
        /// environment.
        /// </summary>
        private string testReserveAgentURL = (Environment.GetEnvironmentVariable("MYPAY_TEST_HOST") ?? "https://pay.usecase.cc") + "/api/agent";
        private string testPaymentURL = (Environment.GetEnvironmentVariable("MYPAY_TEST_HOST") ?? "https://pay.usecase.cc") + "/api/open";
        /// <summary>
        /// Production counterparts of the two test URLs, used whenever nTestmk is any value other
        /// than 0.
        /// </summary>
        private string ReserveAgentURL = (Environment.GetEnvironmentVariable("MYPAY_HOST") ?? "https://ka.mypay.tw") + "/api/agent";
        private string PaymentURL = (Environment.GetEnvironmentVariable("MYPAY_HOST") ?? "https://ka.mypay.tw") + "/api/open";
        #endregion
        #region ServiceRequest

        /// <summary>
        /// Command envelope that is serialized and encrypted into the service form field. Its
        /// property names are written as the JSON keys, so renaming them changes what the server
        /// receives.
        /// </summary>
        public class ServiceRequest
        {
            public string service_name { get; set; }
            public string cmd { get; set; }

        }
        /// <summary>
        /// Assigned from cStoreid at the start of every tran* method and sent as store_uid inside
        /// the encrypted payload. It stays empty until the first call.
        /// </summary>
        private string storeUid = "";
        /// <summary>
        /// Receives cApKey in the payment methods; tranReturnPay leaves it as it was. Encryption
        /// always takes the key from the method parameter, not from this field.
        /// </summary>
        private string storeKey = "";
        /// <summary>
        /// Posts an offline charge with pfn LINEPAYOFF, carrying cCode under linepayCode in
        /// data_json. Returns the parse_response_Return string when a reply is parsed, or XXXX when
        /// any step throws. nAgentmk 1 selects the agent endpoint and sends cAgentStoreid; any
        /// other value selects the open endpoint and sends cStoreid.
        /// </summary>
        public string tranLinePay(string cStoreid,string cApKey,string cTradeno,int nAmount,string cCode,string cAgentStoreid, int nAgentmk,int nTestmk)
        {
            string post_result = "";
            string sndurl = "";

            string productCategory = "";
            storeUid = cStoreid;
            storeKey = cApKey;
            // Endpoint table, written as nTestmk/nAgentmk: 0/1 gives test agent, 0/0 gives test
            // open, 1/1 gives production agent, 1/0 gives production open. Only the exact value 1
            // counts as agent, so nAgentmk 2 falls to the open endpoint. Any nonzero nTestmk, such
            // as 5, counts as production.
            if(nTestmk == 0)
            {
                if(nAgentmk == 1)
                {
                    //代付
                    sndurl = testReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = testPaymentURL;
                }
            }
            else
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = ReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = PaymentURL;
                }
            }
            try
            {
                // SecurityProtocol is a process-wide static setting, so this assignment restricts
                // every later HttpWebRequest in the process to TLS 1.2, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // An environment override that does not form a valid URI makes Create throw
                // UriFormatException, which is handled by the catch below like any other failure.
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(sndurl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // '設定Method和格式
                productCategory = "{\"linepayCode\":\""+ cCode + "\"}";
                // cCode is pasted into the JSON text without escaping, so it must not contain
                // quotes or backslashes. For cCode 12345, data_json is {"linepayCode":"12345"}.
                // GetRawData stores that as a plain string, so it appears escaped inside rawData.
                // nAmount converts to the double parameter, so 150 is written as 150.0 in cost and
                // total.
                string rawData = JsonConvert.SerializeObject(
                        GetRawData(
                            cTradeno,
                            nAmount,
                            "LINEPAYOFF",
                            productCategory
                        ),
                        Formatting.None);

                // 官方說明的 Raw Data

                string encryStr = JsonConvert.SerializeObject(GetService(), Formatting.None);
                // One IV is shared by both Encrypt calls of this request. Each ciphertext starts
                // with a copy of it, so the server can decrypt either field on its own.
                byte[] byteIV = GetBytesIV();
                // The UTF-8 bytes of cApKey must number 16, 24 or 32. With any other length,
                // AES_Encrypt returns null and BytesAdd throws on it, so the method returns XXXX.
                string data_str = Encrypt(rawData, cApKey, byteIV);
                // 呼叫Sec.Encrypt function，将官方說明rawData參數的raw data加密

                string encryStr2 = Encrypt(encryStr, cApKey, byteIV);
                // Base64 text contains +, / and =, which form decoding would misread. UrlEncode
                // turns them into %2b, %2f and %3d before they are joined into the body.
                string dataurlencode = HttpUtility.UrlEncode(data_str);
                string dataurlencode2 = HttpUtility.UrlEncode(encryStr2);

                // Only one identity field is sent in the clear: agent_uid when nAgentmk is 1,
                // store_uid otherwise. cStoreid still travels inside the encrypted rawData in both
                // cases.
                var postParams = new NameValueCollection();
                if(nAgentmk == 1)
                {
                    postParams["agent_uid"] = cAgentStoreid;
                }
                else
                {
                    postParams["store_uid"] = cStoreid;
                }
                                                           // '要傳送的參數存在postParams中
                postParams["service"] = dataurlencode2;
                postParams["encry_data"] = dataurlencode;

                string param = string.Empty;
                //組合要傳送的參數
                if (postParams.Count > 0)
                {
                    // NameValueCollection keeps insertion order, so the body is identity, then
                    // service, then encry_data. Keys are written as they are, values are already
                    // encoded, and the trailing & is removed. With store S1 on the open endpoint
                    // the body begins store_uid=S1&service= followed by the encoded command.
                    postParams.AllKeys.ToList().ForEach(key => param += $"{key}={postParams[key]}&");
                    if (param[param.Length - 1] == '&')
                        param = param.Remove(param.Length - 1);
                }
                // The form string becomes the request body as UTF-8 bytes, written in one call
                // into the request stream.
                var Value = Encoding.UTF8.GetBytes(param);

                using (var httpRequestStream = httpWebRequest.GetRequestStream())
                    httpRequestStream.Write(Value, 0, Value.Length);

                string responseStr = "";
                // For non-success HTTP status codes, GetResponse throws WebException, so those
                // replies never reach parse_response_Return and end as XXXX. The body is decoded
                // as UTF-8 whatever charset the server declares.
                using (var response = httpWebRequest.GetResponse())
                using (var responseStreamReader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                    responseStr = responseStreamReader.ReadToEnd();

                // If the reply is not a JSON object or lacks code or msg, parse_response_Return
                // throws, and the caller gets XXXX instead of a partial result.
                post_result = parse_response_Return(responseStr);
            }
            catch (Exception ex) {
                // XXXX is the failure marker that callers see. The exception text goes to a fixed
                // log file, which StreamWriter recreates on every failure, so the file holds only
                // the latest message. If that file cannot be opened, the new exception propagates
                // out of this method.
                post_result = "XXXX";
                var sw = new StreamWriter(@"c:\temp\error.txt");
                sw.WriteLine(ex.Message);
                sw.Dispose();
            }
            return post_result;
        }

        /// <summary>
        /// Same request flow as tranLinePay, with pfn PIOFF and the code under piCode. The tran*
        /// methods repeat every step instead of sharing a helper, so any change to how requests are
        /// built or sent has to be made in each of them.
        /// </summary>
        public string tranPiPay(string cStoreid, string cApKey, string cTradeno, int nAmount, string cCode, string cAgentStoreid, int nAgentmk,int nTestmk)
        {
            string post_result = "";
            string sndurl = "";

            string productCategory = "";
            storeUid = cStoreid;
            storeKey = cApKey;
            if (nTestmk == 0)
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = testReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = testPaymentURL;
                }
            }
            else
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = ReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = PaymentURL;
                }
            }
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(sndurl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // '設定Method和格式
                productCategory = "{\"piCode\":\"" + cCode + "\"}";
                // For cCode 777, data_json becomes {"piCode":"777"}, and GetRawData wraps it with
                // pfn PIOFF.
                string rawData = JsonConvert.SerializeObject(
                        GetRawData(
                            cTradeno,
                            nAmount,
                            "PIOFF",
                            productCategory
                        ),
                        Formatting.None);
                string encryStr = JsonConvert.SerializeObject(GetService(), Formatting.None);
                // A new IV is drawn on every call, so encrypting the same payload twice produces
                // different ciphertext.
                byte[] byteIV = GetBytesIV();
                string data_str = Encrypt(rawData, cApKey, byteIV);
                // 呼叫Sec.Encrypt function，将官方說明rawData參數的raw data加密

                string encryStr2 = Encrypt(encryStr, cApKey, byteIV);
                string dataurlencode = HttpUtility.UrlEncode(data_str);
                string dataurlencode2 = HttpUtility.UrlEncode(encryStr2);

                var postParams = new NameValueCollection();
                if (nAgentmk == 1)
                {
                    postParams["agent_uid"] = cAgentStoreid;
                }
                else
                {
                    postParams["store_uid"] = cStoreid;
                }
                // '要傳送的參數存在postParams中
                postParams["service"] = dataurlencode2;
                postParams["encry_data"] = dataurlencode;
                string param = string.Empty;

                //組合要傳送的參數
                if (postParams.Count > 0)
                {
                    postParams.AllKeys.ToList().ForEach(key => param += $"{key}={postParams[key]}&");
                    if (param[param.Length - 1] == '&')
                        param = param.Remove(param.Length - 1);
                }
                var Value = Encoding.UTF8.GetBytes(param);

                using (var httpRequestStream = httpWebRequest.GetRequestStream())
                    httpRequestStream.Write(Value, 0, Value.Length);

                string responseStr = "";
                // Disposing the response and reader closes the connection after the whole body has
                // been read into responseStr.
                using (var response = httpWebRequest.GetResponse())
                using (var responseStreamReader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                    responseStr = responseStreamReader.ReadToEnd();

                post_result = parse_response_Return(responseStr);
            }
            catch (Exception ex) {
                // The failure marker and log handling are the same as in tranLinePay.
                post_result = "XXXX";
                var sw = new StreamWriter(@"c:\temp\error.txt");
                sw.WriteLine(ex.Message);
                sw.Dispose();
            }
            return post_result;
        }
        /// <summary>
        /// Offline charge with pfn TWPAYOFF and the scanned code under twCode; otherwise the same
        /// as tranLinePay.
        /// </summary>
        public string tranTwPay(string cStoreid, string cApKey, string cTradeno, int nAmount, string cCode, string cAgentStoreid, int nAgentmk, int nTestmk)
        {
            string post_result = "";
            string sndurl = "";

            string productCategory = "";
            storeUid = cStoreid;
            storeKey = cApKey;
            if (nTestmk == 0)
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = testReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = testPaymentURL;
                }
            }
            else
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = ReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = PaymentURL;
                }
            }
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(sndurl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // '設定Method和格式
                productCategory = "{\"twCode\":\"" + cCode + "\"}";
                // For cCode 42, data_json is {"twCode":"42"}.
                string rawData = JsonConvert.SerializeObject(
                        GetRawData(
                            cTradeno,
                            nAmount,
                            "TWPAYOFF",
                            productCategory
                        ),
                        Formatting.None);

                // 官方說明的 Raw Data

                string encryStr = JsonConvert.SerializeObject(GetService(), Formatting.None);
                byte[] byteIV = GetBytesIV();
                string data_str = Encrypt(rawData, cApKey, byteIV);
                // 呼叫Sec.Encrypt function，将官方說明rawData參數的raw data加密

                string encryStr2 = Encrypt(encryStr, cApKey, byteIV);
                string dataurlencode = HttpUtility.UrlEncode(data_str);
                string dataurlencode2 = HttpUtility.UrlEncode(encryStr2);

                var postParams = new NameValueCollection();
                if (nAgentmk == 1)
                {
                    postParams["agent_uid"] = cAgentStoreid;
                }
                else
                {
                    postParams["store_uid"] = cStoreid;
                }
                postParams["service"] = dataurlencode2;
                postParams["encry_data"] = dataurlencode;
                string param = string.Empty;

                //組合要傳送的參數
                if (postParams.Count > 0)
                {
                    // Here the identity key is agent_uid or store_uid, and the two encrypted
                    // fields follow it in the same order as in the other methods.
                    postParams.AllKeys.ToList().ForEach(key => param += $"{key}={postParams[key]}&");
                    if (param[param.Length - 1] == '&')
                        param = param.Remove(param.Length - 1);
                }
                var Value = Encoding.UTF8.GetBytes(param);

                using (var httpRequestStream = httpWebRequest.GetRequestStream())
                    httpRequestStream.Write(Value, 0, Value.Length);

                string responseStr = "";
                using (var response = httpWebRequest.GetResponse())
                using (var responseStreamReader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                    responseStr = responseStreamReader.ReadToEnd();

                post_result = parse_response_Return(responseStr);
            }
            catch (Exception ex) {
                post_result = "XXXX";
                var sw = new StreamWriter(@"c:\temp\error.txt");
                sw.WriteLine(ex.Message);
                sw.Dispose();
            }
            return post_result;
        }
        /// <summary>
        /// Offline charge with pfn PXPAYOFF. Its data_json has a second member, posId, fixed to
        /// "1". Unlike the other tran* methods, its failure result is the exception message and not
        /// XXXX, so callers cannot detect failure by comparing with XXXX alone.
        /// </summary>
        public string tranPxPay(string cStoreid, string cApKey, string cTradeno, int nAmount, string cCode, string cAgentStoreid, int nAgentmk,int nTestmk)
        {
            string post_result = "";
            string sndurl = "";

            string productCategory = "";
            storeUid = cStoreid;
            storeKey = cApKey;
            if (nTestmk == 0)
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = testReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = testPaymentURL;
                }
            }
            else
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = ReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = PaymentURL;
                }
            }
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(sndurl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // '設定Method和格式
                productCategory = "{\"pxCode\":\"" + cCode + "\",\"posId\":\"1\"}";
                // For cCode C1, data_json is {"pxCode":"C1","posId":"1"}; posId is always "1"
                // whatever the caller passes.
                string rawData = JsonConvert.SerializeObject(
                        GetRawData(
                            cTradeno,
                            nAmount,
                            "PXPAYOFF",
                            productCategory
                        ),
                        Formatting.None);
                string encryStr = JsonConvert.SerializeObject(GetService(), Formatting.None);
                byte[] byteIV = GetBytesIV();
                string data_str = Encrypt(rawData, cApKey, byteIV);
                // 呼叫Sec.Encrypt function，将官方說明rawData參數的raw data加密

                string encryStr2 = Encrypt(encryStr, cApKey, byteIV);
                string dataurlencode = HttpUtility.UrlEncode(data_str);
                string dataurlencode2 = HttpUtility.UrlEncode(encryStr2);

                var postParams = new NameValueCollection();
                if (nAgentmk == 1)
                {
                    postParams["agent_uid"] = cAgentStoreid;
                }
                else
                {
                    postParams["store_uid"] = cStoreid;
                }
                // '要傳送的參數存在postParams中
                postParams["service"] = dataurlencode2;
                postParams["encry_data"] = dataurlencode;
                string param = string.Empty;

                //組合要傳送的參數
                if (postParams.Count > 0)
                {
                    postParams.AllKeys.ToList().ForEach(key => param += $"{key}={postParams[key]}&");
                    if (param[param.Length - 1] == '&')
                        param = param.Remove(param.Length - 1);
                }
                var Value = Encoding.UTF8.GetBytes(param);

                using (var httpRequestStream = httpWebRequest.GetRequestStream())
                    httpRequestStream.Write(Value, 0, Value.Length);

                string responseStr = "";
                using (var response = httpWebRequest.GetResponse())
                using (var responseStreamReader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                    responseStr = responseStreamReader.ReadToEnd();

                post_result  = parse_response_Return(responseStr);
            }
            catch (Exception ex) {
                // Returns the exception text itself, for example a WebException message, and also
                // writes it to the log file.
                post_result = ex.Message;
                var sw = new StreamWriter(@"c:\temp\error.txt");
                sw.WriteLine(ex.Message);
                sw.Dispose();
            }
            return post_result;
        }
        /// <summary>
        /// Offline charge with pfn JKOOFF. Like tranPxPay, it adds posId "1" to data_json, but it
        /// reports failure as XXXX.
        /// </summary>
        public string tranJkoPay(string cStoreid, string cApKey, string cTradeno, int nAmount, string cCode, string cAgentStoreid, int nAgentmk,int nTestmk)
        {
            string post_result = "";
            string sndurl = "";

            string productCategory = "";
            storeUid = cStoreid;
            storeKey = cApKey;
            if (nTestmk == 0)
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = testReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = testPaymentURL;
                }
            }
            else
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = ReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = PaymentURL;
                }
            }
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(sndurl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // '設定Method和格式
                productCategory = "{\"jkoCode\":\"" + cCode + "\",\"posId\":\"1\"}";
                // For cCode 9, data_json is {"jkoCode":"9","posId":"1"}.
                string rawData = JsonConvert.SerializeObject(
                        GetRawData(
                            cTradeno,
                            nAmount,
                            "JKOOFF",
                            productCategory
                        ),
                        Formatting.None);

                // 官方說明的 Raw Data

                string encryStr = JsonConvert.SerializeObject(GetService(), Formatting.None);
                byte[] byteIV = GetBytesIV();
                string data_str = Encrypt(rawData, cApKey, byteIV);
                // 呼叫Sec.Encrypt function，将官方說明rawData參數的raw data加密

                string encryStr2 = Encrypt(encryStr, cApKey, byteIV);
                string dataurlencode = HttpUtility.UrlEncode(data_str);
                string dataurlencode2 = HttpUtility.UrlEncode(encryStr2);

                var postParams = new NameValueCollection();
                if (nAgentmk == 1)
                {
                    postParams["agent_uid"] = cAgentStoreid;
                }
                else
                {
                    postParams["store_uid"] = cStoreid;
                }
                // '要傳送的參數存在postParams中
                postParams["service"] = dataurlencode2;
                postParams["encry_data"] = dataurlencode;

                string param = string.Empty;
                //組合要傳送的參數
                if (postParams.Count > 0)
                {
                    postParams.AllKeys.ToList().ForEach(key => param += $"{key}={postParams[key]}&");
                    if (param[param.Length - 1] == '&')
                        param = param.Remove(param.Length - 1);
                }
                var Value = Encoding.UTF8.GetBytes(param);

                using (var httpRequestStream = httpWebRequest.GetRequestStream())
                    httpRequestStream.Write(Value, 0, Value.Length);

                string responseStr = "";
                using (var response = httpWebRequest.GetResponse())
                using (var responseStreamReader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                    responseStr = responseStreamReader.ReadToEnd();

                post_result = parse_response_Return(responseStr);
            }
            catch (Exception ex) {
                post_result = "XXXX";
                var sw = new StreamWriter(@"c:\temp\error.txt");
                sw.WriteLine(ex.Message);
                sw.Dispose();
            }
            return post_result;
        }


        /// <summary>
        /// Offline charge with pfn EASYWALLETOFF and the scanned code under ewCode.
        /// </summary>
        public string tranEasyWalletPay(string cStoreid, string cApKey, string cTradeno, int nAmount, string cCode, string cAgentStoreid, int nAgentmk,int nTestmk )
        {
            string post_result = "";
            string sndurl = "";

            string productCategory = "";
            storeUid = cStoreid;
            storeKey = cApKey;
            if (nTestmk == 0)
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = testReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = testPaymentURL;
                }
            }
            else
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = ReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = PaymentURL;
                }
            }
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(sndurl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // '設定Method和格式
                productCategory = "{\"ewCode\":\"" + cCode + "\"}";
                // For cCode E5, data_json is {"ewCode":"E5"}.
                string rawData = JsonConvert.SerializeObject(
                        GetRawData(
                            cTradeno,
                            nAmount,
                            "EASYWALLETOFF",
                            productCategory
                        ),
                        Formatting.None);

                // 官方說明的 Raw Data

                string encryStr = JsonConvert.SerializeObject(GetService(), Formatting.None);
                byte[] byteIV = GetBytesIV();
                string data_str = Encrypt(rawData, cApKey, byteIV);
                // 呼叫Sec.Encrypt function，将官方說明rawData參數的raw data加密

                string encryStr2 = Encrypt(encryStr, cApKey, byteIV);
                string dataurlencode = HttpUtility.UrlEncode(data_str);
                string dataurlencode2 =HttpUtility.UrlEncode(encryStr2);

                var postParams = new NameValueCollection();
                if (nAgentmk == 1)
                {
                    postParams["agent_uid"] = cAgentStoreid;
                }
                else
                {
                    postParams["store_uid"] = cStoreid;
                }
                                                           // '要傳送的參數存在postParams中
                postParams["service"] = dataurlencode2;
                postParams["encry_data"] = dataurlencode;

                string param = string.Empty;
                //組合要傳送的參數
                if (postParams.Count > 0)
                {
                    postParams.AllKeys.ToList().ForEach(key => param += $"{key}={postParams[key]}&");
                    if (param[param.Length - 1] == '&')
                        param = param.Remove(param.Length - 1);
                }
                var Value = Encoding.UTF8.GetBytes(param);

                using (var httpRequestStream = httpWebRequest.GetRequestStream())
                    httpRequestStream.Write(Value, 0, Value.Length);

                string responseStr = "";
                using (var response = httpWebRequest.GetResponse())
                using (var responseStreamReader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                    responseStr = responseStreamReader.ReadToEnd();

                post_result = parse_response_Return(responseStr);
            }
            catch (Exception ex) {
                post_result = "XXXX";
                var sw = new StreamWriter(@"c:\temp\error.txt");
                sw.WriteLine(ex.Message);
                sw.Dispose();
            }
            return post_result;
        }

        /// <summary>
        /// Offline charge with pfn WECHATOFF and the scanned code under wechatCode.
        /// </summary>
        public string tranWeChatPay(string cStoreid, string cApKey, string cTradeno, int nAmount, string cCode, string cAgentStoreid,int nAgentmk,int nTestmk)
        {
            string post_result = "";
            string sndurl = "";

            string productCategory = "";
            storeUid = cStoreid;
            storeKey = cApKey;
            if (nTestmk == 0)
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = testReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = testPaymentURL;
                }
            }
            else
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = ReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = PaymentURL;
                }
            }

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(sndurl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // '設定Method和格式
                productCategory = "{\"wechatCode\":\"" + cCode + "\"}";
                // For cCode W1, data_json is {"wechatCode":"W1"}.
                string rawData = JsonConvert.SerializeObject(
                        GetRawData(
                            cTradeno,
                            nAmount,
                            "WECHATOFF",
                            productCategory
                        ),
                        Formatting.None);

                // 官方說明的 Raw Data

                string encryStr = JsonConvert.SerializeObject(GetService(), Formatting.None);
                byte[] byteIV = GetBytesIV();
                string data_str = Encrypt(rawData, cApKey, byteIV);
                 
                string encryStr2 = Encrypt(encryStr, cApKey, byteIV);
                string dataurlencode = HttpUtility.UrlEncode(data_str);
                string dataurlencode2 = HttpUtility.UrlEncode(encryStr2);
                
                var postParams = new NameValueCollection();
                if (nAgentmk == 1)
                {
                    postParams["agent_uid"] = cAgentStoreid;
                }
                else
                {
                    postParams["store_uid"] = cStoreid;
                }
                                                           // '要傳送的參數存在postParams中
                postParams["service"] = dataurlencode2;
                postParams["encry_data"] = dataurlencode;
                string param = string.Empty;
                //組合要傳送的參數
                if (postParams.Count > 0)
                {
                    postParams.AllKeys.ToList().ForEach(key => param += $"{key}={postParams[key]}&");
                    if (param[param.Length - 1] == '&')
                        param = param.Remove(param.Length - 1);
                }
                var Value = Encoding.UTF8.GetBytes(param);

                using (var httpRequestStream = httpWebRequest.GetRequestStream())
                    httpRequestStream.Write(Value, 0, Value.Length);

                string responseStr = "";
                using (var response = httpWebRequest.GetResponse())
                using (var responseStreamReader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                    responseStr = responseStreamReader.ReadToEnd();

                post_result = parse_response_Return(responseStr);
            }
            catch (Exception ex) {
                post_result = "XXXX";
                var sw = new StreamWriter(@"c:\temp\error.txt");
                sw.WriteLine(ex.Message);
                sw.Dispose();
            }

            return post_result;
        }


        /// <summary>
        /// Offline charge with pfn ALIPAYOFF and the scanned code under alipayCode.
        /// </summary>
        public string tranAlipayPay(string cStoreid, string cApKey, string cTradeno, int nAmount, string cCode, string cAgentStoreid, int nAgentmk,int nTestmk)
        {
            string post_result = "";
            string sndurl = "";

            string productCategory = "";
            storeUid = cStoreid;
            storeKey = cApKey;
            if (nTestmk == 0)
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = testReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = testPaymentURL;
                }
            }
            else
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = ReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = PaymentURL;
                }
            }
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(sndurl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // '設定Method和格式
                productCategory = "{\"alipayCode\":\"" + cCode + "\"}";
                // For cCode A3, data_json is {"alipayCode":"A3"}.
                string rawData = JsonConvert.SerializeObject(
                        GetRawData(
                            cTradeno,
                            nAmount,
                            "ALIPAYOFF",
                            productCategory
                        ),
                        Formatting.None);

                // 官方說明的 Raw Data

                string encryStr = JsonConvert.SerializeObject(GetService(), Formatting.None);
                byte[] byteIV = GetBytesIV();
                string data_str = Encrypt(rawData, cApKey, byteIV);
                // 呼叫Sec.Encrypt function，將官方說明rawData參數的raw data加密

                string encryStr2 = Encrypt(encryStr, cApKey, byteIV);
                string dataurlencode = HttpUtility.UrlEncode(data_str);
                string dataurlencode2 = HttpUtility.UrlEncode(encryStr2);

                var postParams = new NameValueCollection();
                if (nAgentmk == 1)
                {
                    postParams["agent_uid"] = cAgentStoreid;
                }
                else
                {
                    postParams["store_uid"] = cStoreid;
                }
                postParams["service"] = dataurlencode2;
                postParams["encry_data"] = dataurlencode;
                string param = string.Empty;
                //組合要傳送的參數
                if (postParams.Count > 0)
                {
                    postParams.AllKeys.ToList().ForEach(key => param += $"{key}={postParams[key]}&");
                    if (param[param.Length - 1] == '&')
                        param = param.Remove(param.Length - 1);
                }
                var Value = Encoding.UTF8.GetBytes(param);

                using (var httpRequestStream = httpWebRequest.GetRequestStream())
                    httpRequestStream.Write(Value, 0, Value.Length);

                string responseStr = "";
                using (var response = httpWebRequest.GetResponse())
                using (var responseStreamReader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                    responseStr = responseStreamReader.ReadToEnd();

                post_result = parse_response_Return(responseStr);
            }
            catch (Exception ex) {
                post_result = "XXXX";
                var sw = new StreamWriter(@"c:\temp\error.txt");
                sw.WriteLine(ex.Message);
                sw.Dispose();
            }
            return post_result;
        }
        /// <summary>
        /// Requests a refund with the api/refund command. cKey is sent as the key field of the
        /// refund body, cTradeno as uid and nAmount as cost, while cApKey is used only to encrypt.
        /// It sets storeUid but not storeKey. parse_response_Return expects B200 from this command,
        /// and takes the refund uid from row_data.
        /// </summary>
        public string tranReturnPay(string cStoreid,string cKey, string cApKey, string cTradeno, int nAmount,string cAgentStoreid, int nAgentmk,int nTestmk)
        {
            string post_result = "";
            string sndurl = "";
            storeUid = cStoreid;
            if (nTestmk == 0)
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = testReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = testPaymentURL;
                }
            }
            else
            {
                if (nAgentmk == 1)
                {
                    //代付
                    sndurl = ReserveAgentURL;
                }
                else
                {
                    //一般
                    sndurl = PaymentURL;
                }
            }
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(sndurl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // '設定Method和格式

                // POST要傳送的資料
                string rawData = JsonConvert.SerializeObject(
                        GetReturnRawData(
                            cTradeno,
                            nAmount,
                                      cKey
                        ),
                        Formatting.None);

                // 官方說明的 Raw Data

                string encryStr = JsonConvert.SerializeObject(GetReturnService(), Formatting.None);
                // The IV is handled the same way as in the payment methods: one per call, shared
                // by both encrypted fields.
                byte[] byteIV = GetBytesIV();
                string data_str = Encrypt(rawData, cApKey, byteIV);
                // 呼叫Sec.Encrypt function，将官方說明rawData參數的raw data加密

                string encryStr2 = Encrypt(encryStr, cApKey, byteIV);
                string dataurlencode = HttpUtility.UrlEncode(data_str);
                string dataurlencode2 = HttpUtility.UrlEncode(encryStr2);

                var postParams = new NameValueCollection();
                if (nAgentmk == 1)
                {
                    postParams["agent_uid"] = cAgentStoreid;
                }
                else
                {
                    postParams["store_uid"] = cStoreid;
                }
                                                           // '要傳送的參數存在postParams中
                postParams["service"] = dataurlencode2;
                postParams["encry_data"] = dataurlencode;
                string param = string.Empty;
                //組合要傳送的參數
                if (postParams.Count > 0)
                {
                    postParams.AllKeys.ToList().ForEach(key => param += $"{key}={postParams[key]}&");
                    if (param[param.Length - 1] == '&')
                        param = param.Remove(param.Length - 1);
                }
                var Value = Encoding.UTF8.GetBytes(param);

                using (var httpRequestStream = httpWebRequest.GetRequestStream())
                    httpRequestStream.Write(Value, 0, Value.Length);

                string responseStr = "";
                using (var response = httpWebRequest.GetResponse())
                using (var responseStreamReader = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("UTF-8")))
                    responseStr = responseStreamReader.ReadToEnd();

                // post_result is set before the raw reply is logged, so a failure while writing
                // the log cannot change the returned result.
                post_result = parse_response_Return(responseStr);
                try
                {
                    // The full response text goes to a separate return log, which is recreated on
                    // each successful refund call.
                    var sw = new StreamWriter(@"c:\temp\return.txt");
                    sw.WriteLine(responseStr);
                    sw.Dispose();
                }
                catch (Exception) { } // 紀錄檔寫不進去時，已完成的退款結果照樣回傳
            }
            catch (Exception ex) {
                post_result = "XXXX";
                var sw = new StreamWriter(@"c:\temp\error.txt");
                sw.WriteLine(ex.Message);
                sw.Dispose();
            }
            return post_result;
        }
        #endregion

        /// <summary>
        /// Builds the refund body from one item plus the refund fields. The item has id "1", a
        /// placeholder name, amount "1", and cost and total both equal to nCost, so the items add
        /// up to the refund amount. storeUid must already be set by the calling method.
        /// </summary>
        public object GetReturnRawData(string cTradeno, double nCost, string cKey)
        {
            // The ArrayList holds the single dynamic item, and Json.NET writes it as a one-element
            // JSON array.
            var items = new ArrayList();
            dynamic item = new ExpandoObject();
            item.id = "1";
            item.name = "商品名稱";
            item.cost = nCost;
            item.amount = "1";
            item.total = nCost;
            items.Add(item);

            dynamic data = new ExpandoObject();
            data.store_uid = storeUid; // '店家的UID
            data.key = cKey;
            data.uid = cTradeno; //' 退款的訂單編號
            data.cost = nCost; //' 退款的金額
            data.items = items;
            return data;
        }

        /// <summary>
        /// Builds the charge body with the same single-item shape as the refund body. It adds
        /// currency TWD, order_id from cTradeno, the payment method code cPfn and the code JSON
        /// cJson. cJson is stored as a string field, so it reaches the server JSON-encoded a second
        /// time, for example "data_json":"{\"twCode\":\"42\"}".
        /// </summary>
        public object GetRawData(string cTradeno, double nCost, string cPfn, string cJson)
        {
            var items = new ArrayList();
            dynamic item = new ExpandoObject();
            item.id = "1";
            item.name = "商品名稱";
            item.cost = nCost;
            item.amount = "1";
            item.total = nCost;
            items.Add(item);

            dynamic data = new ExpandoObject();
            data.store_uid = storeUid; // '店家的UID
            data.items = items;
            // user_id and ip are constants in every charge and never come from the caller.
            data.user_id = "userid";
            data.cost = nCost; //' 交易金額
            data.currency = "TWD";
            data.order_id = cTradeno; //' 訂單編號
            data.ip = "127.0.0.1";
            data.pfn = cPfn; //' 付款方式
            data.data_json = cJson;
            return data;
        }

        #region ServiceRequest
        /// <summary>
        /// Command for charges; serialized as {"service_name":"api","cmd":"api/transaction"} before
        /// being encrypted.
        /// </summary>
        public ServiceRequest GetService()
        {
            return new ServiceRequest()
            {
                service_name = "api",
                cmd = "api/transaction"
            };
        }

        /// <summary>
        /// Same envelope with cmd api/refund; only tranReturnPay uses it.
        /// </summary>
        public ServiceRequest GetReturnService()
        {
            return new ServiceRequest()
            {
                service_name = "api",
                cmd = "api/refund"
            };
        }

        #endregion
        #region SecHelper

        /// <summary>
        /// Produces Base64 of the IV followed by the ciphertext. For a 20-byte UTF-8 input, padding
        /// gives 32 bytes of ciphertext; with the 16-byte IV that is 48 bytes, which encode to 64
        /// Base64 characters.
        /// </summary>
        private string Encrypt(string data, string key, byte[] byteIV)
        {
            // 將key的型態轉為byte陣列
            byte[] byteKey = System.Text.Encoding.UTF8.GetBytes(key);
            // The key string's UTF-8 bytes are the AES key as they are, with no derivation, so the
            // byte count alone decides AES-128, -192 or -256. A 32-character ASCII key gives
            // AES-256.
            byte[] encrypted = AES_Encrypt(data, byteKey, byteIV);
            return Convert.ToBase64String(BytesAdd(byteIV, encrypted));
        }
        /// <summary>
        /// Encrypts in one TransformFinalBlock call using the defaults of Aes.Create, which are CBC
        /// mode with PKCS7 padding. Any exception, such as a key or IV of invalid length, is caught
        /// here and null is returned to Encrypt.
        /// </summary>
        private byte[] AES_Encrypt(string original, byte[] key, byte[] iv)
        {
            try
            {
                byte[] originalarry = System.Text.Encoding.UTF8.GetBytes(original);
                var aes = System.Security.Cryptography.Aes.Create();
                System.Security.Cryptography.ICryptoTransform enc = aes.CreateEncryptor(key, iv);
                // With PKCS7 padding, the output length is the input length rounded up to the next
                // multiple of 16, plus a full extra block when it is already a multiple: 15 bytes
                // give 16, and 16 bytes give 32.
                byte[] output = enc.TransformFinalBlock(originalarry, 0, originalarry.Length);
                return output;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Joins a and then each array of arryB, in order, into one new array. Passing a null array
        /// makes AddRange throw ArgumentNullException.
        /// </summary>
        private byte[] BytesAdd(byte[] a, params byte[][] arryB)
        {
            List<byte> List = new List<byte>();
            List.AddRange(a);
            arryB.ToList().ForEach(b => List.AddRange(b));
            return List.ToArray();
        }
        /// <summary>
        /// Returns a random 16-byte IV. IV length follows the 128-bit AES block size, so setting
        /// KeySize to 256 does not change it. As a static method it reads and writes no instance
        /// state.
        /// </summary>
        public static byte[] GetBytesIV()
        {
            var aes = System.Security.Cryptography.Aes.Create();
            aes.KeySize = 256;
            aes.GenerateIV();
            return aes.IV;
        }
        #endregion

        public string parse_response_Return(string ResponseJson_str)
        {
            // Reads code and msg from the reply and joins them with "/". For code 250 it adds key
            // and uid: {"code":"250","msg":"ok","key":"k1","uid":"u9"} gives 250/ok/k1/u9. For any
            // other code but B200, only code/msg is returned, such as 400/error. A missing member
            // makes the indexer return null and ToString throw, and the calling method reports
            // that as failure. A slash inside a value shifts the fields for callers that split on
            // "/".
            string strResult, strResult2, key, uid ;
            // 定義變數，用來存放json資料
            var jsonData = JObject.Parse(ResponseJson_str);
            // 將JSON-String資料轉為JSON物件
            strResult = jsonData["code"].ToString();
            // 取出code內的資料
            strResult2 = jsonData["msg"].ToString();
            // 取出msg內的資料
            if (strResult == "250")
            {
                // 反應代碼為250時需取出key和uid
                key = jsonData["key"].ToString();
                // 取出key內的資料
                uid = jsonData["uid"].ToString();
                // 取出uid內的值
                return strResult + "/" + strResult2 + "/" + key + "/" + uid;
            }
            else if (strResult == "B200")
            {
                // 反應代碼為B200時需取出key和refund_uid
                 key = jsonData["key"].ToString();
                // 取出key內的資料
                uid = jsonData["row_data"]["refund_uid"].ToString();
                 // In a B200 reply the fourth field comes from row_data.refund_uid:
                 // {"code":"B200","msg":"ok","key":"K","row_data":{"refund_uid":"R7"}} gives
                 // B200/ok/K/R7.
                 return strResult + "/" + strResult2 + "/" + key + "/" + uid;
            }
            else
            {
                // 若反應代碼為其他值則取code、msg
                return strResult + "/" + strResult2;
            }
        }
    }
}
