// Stand-in for the MyPay payment gateway (test and production), which can't be reached from here.
// It takes the forms that Mypay.Alnoviopay posts to /api/open (store_uid) and /api/agent (agent_uid),
// decrypts service and encry_data with that uid's key, records charges and refunds them, and answers
// the JSON that Alnoviopay.parse_response_Return reads.
// Start: dotnet run --project stubs/MypayGateway -- PORT UID=KEY [UID=KEY ...]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Web;

namespace MypayGateway
{
    public record Charge(string Key, string StoreUid, string OrderId, decimal Cost, string Pfn, string DataJson);

    public class Gateway
    {
        public readonly ConcurrentDictionary<string, Charge> Charges = new ConcurrentDictionary<string, Charge>();
        private readonly Dictionary<string, string> keys;
        private readonly HttpListener listener = new HttpListener();

        public Gateway(int port, Dictionary<string, string> keys)
        {
            this.keys = keys;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() => { while (true) Handle(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var keys = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
            new Gateway(int.Parse(args[0]), keys);
            Console.WriteLine($"MyPay gateway stand-in on http://127.0.0.1:{args[0]}/ for {string.Join(", ", keys.Keys)}");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Handle(HttpListenerContext context)
        {
            var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            string path = context.Request.Url.AbsolutePath;
            string uid = form[path == "/api/agent" ? "agent_uid" : path == "/api/open" ? "store_uid" : ""];
            JsonObject answer;
            if (uid == null || !keys.TryGetValue(uid, out string key))
                answer = Refuse("E101", "unknown uid");
            else
            {
                try
                {
                    var service = JsonNode.Parse(Decrypt(form["service"], key));
                    var data = JsonNode.Parse(Decrypt(form["encry_data"], key));
                    string cmd = (string)service["cmd"];
                    answer = cmd == "api/transaction" ? Transaction(data) : cmd == "api/refund" ? Refund(data) : Refuse("E103", "unknown cmd");
                }
                catch (Exception ex)
                {
                    answer = Refuse("E102", "bad request: " + ex.Message);
                }
            }
            Console.WriteLine($"{context.Request.HttpMethod} {path} {uid} -> {answer["code"]}");
            byte[] body = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static string Decrypt(string base64, string key)
        {
            byte[] raw = Convert.FromBase64String(base64);
            var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(key);
            return Encoding.UTF8.GetString(aes.DecryptCbc(raw.AsSpan(16), raw.AsSpan(0, 16)));
        }

        private JsonObject Transaction(JsonNode data)
        {
            string uid = NewId(), key = NewId();
            Charges[uid] = new Charge(key, (string)data["store_uid"], (string)data["order_id"],
                data["cost"].GetValue<decimal>(), (string)data["pfn"], (string)data["data_json"]);
            return new JsonObject { ["code"] = "250", ["msg"] = "transaction recorded", ["key"] = key, ["uid"] = uid };
        }

        private JsonObject Refund(JsonNode data)
        {
            if (!Charges.TryGetValue((string)data["uid"] ?? "", out Charge charge))
                return Refuse("B404", "no such transaction");
            if ((string)data["key"] != charge.Key)
                return Refuse("B401", "transaction key does not match");
            if (data["cost"].GetValue<decimal>() > charge.Cost)
                return Refuse("B402", "refund exceeds the charge");
            return new JsonObject
            {
                ["code"] = "B200", ["msg"] = "refund recorded", ["key"] = charge.Key,
                ["row_data"] = new JsonObject { ["refund_uid"] = NewId() }
            };
        }

        private static JsonObject Refuse(string code, string msg) => new JsonObject { ["code"] = code, ["msg"] = msg };

        private static string NewId() => Guid.NewGuid().ToString("N");
    }
}
