// Stand-in for the WBPay payment service (an outside server): answers the six calls of the
// plug-in's PaymentApi from what it is sent, keeps orders and refunds in memory and checks the
// Ed25519 X-Signature of the signed calls. Start: WBPayServer.exe <url prefix> <public key PEM>.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace WBPayServer
{
    public class PaymentService : IDisposable
    {
        private const string FailingRefundScenario = "success-payment-failure-refund";

        private readonly HttpListener listener = new HttpListener();
        private readonly string prefixPath;
        private readonly AsymmetricKeyParameter publicKey;

        /// <summary>
        /// Request bodies by the ids made for them, with the service's own fields added.
        /// </summary>
        public Dictionary<string, JObject> Orders { get; } = new Dictionary<string, JObject>();
        public Dictionary<string, JObject> Refunds { get; } = new Dictionary<string, JObject>();

        public PaymentService(string prefix, AsymmetricKeyParameter publicKey)
        {
            this.publicKey = publicKey;
            prefix = prefix.TrimEnd('/') + "/";
            prefixPath = new Uri(prefix).AbsolutePath;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (var reader = new StreamReader(args[1]))
            using (new PaymentService(args[0], (AsymmetricKeyParameter)new PemReader(reader).ReadObject()))
            {
                Console.WriteLine("WBPay stand-in listening on " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose() => listener.Close();

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                var request = context.Request;
                var path = request.Url.AbsolutePath.Substring(prefixPath.Length).Trim('/');
                var bytes = new MemoryStream();
                request.InputStream.CopyTo(bytes);
                var raw = bytes.ToArray();
                var body = Encoding.UTF8.GetString(raw);
                int status;
                JObject answer;
                try
                {
                    answer = Answer(request.HttpMethod, path, raw, body, request.Headers, out status);
                }
                catch (Exception ex)
                {
                    answer = Error(out status, 400, "ERR_BAD_REQUEST", ex.Message);
                }

                var text = answer.ToString(Formatting.None);
                var signature = request.Headers["X-Signature"];
                Console.WriteLine($"{request.HttpMethod} {path} {body}{(signature == null ? "" : " signed " + signature)} -> {status} {text}");
                var response = Encoding.UTF8.GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(response, 0, response.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(string method, string path, byte[] raw, string body, NameValueCollection headers, out int status)
        {
            var json = body.Length > 0 ? JObject.Parse(body) : null;
            var parts = path.Split('/');
            if (method == "GET" && parts.Length == 3 && parts[2] == "status")
            {
                var store = parts[0] == "orders" ? Orders : Refunds;
                if (!store.TryGetValue(parts[1], out var item))
                    return Error(out status, 404, "ERR_NOT_FOUND", "Unknown " + parts[0] + " id " + parts[1]);
                return Ok(out status, new JObject { ["status"] = item["status"], ["fail_reason_description"] = item["fail_reason_description"] });
            }

            var call = method + " " + path;
            if ((call == "POST orders/offline/register" || call == "POST refunds/register") && !Verify(raw, headers["X-Signature"]))
                return Error(out status, 401, "ERR_SIGNATURE", "X-Signature does not match the body");

            JObject order, refund;
            switch (call)
            {
                case "POST orders/offline/register":
                    json["status"] = "registered";
                    json["scenario"] = headers["X-Wbpay-Scenario"];
                    return Ok(out status, new JObject { ["order_id"] = Add(Orders, json) });
                case "POST orders/do":
                    if (!Orders.TryGetValue((string)json["order_id"], out order))
                        return Error(out status, 404, "ERR_NOT_FOUND", "Unknown order id " + json["order_id"]);
                    order["status"] = "succeeded";
                    return Ok(out status, null);
                case "POST refunds/register":
                    if (!Orders.TryGetValue((string)json["order_id"], out order))
                        return Error(out status, 404, "ERR_NOT_FOUND", "Unknown order id " + json["order_id"]);
                    var paid = (string)order["status"] == "succeeded" ? (int)order["amount"] : 0;
                    var refunded = Refunds.Values.Where(r => (string)r["order_id"] == (string)json["order_id"] && (string)r["status"] != "failed").Sum(r => (int)r["amount"]);
                    if ((int)json["amount"] > paid - refunded)
                        return Error(out status, 400, "ERR_AMOUNT", $"Refund of {json["amount"]} is larger than the {paid - refunded} still paid");
                    json["status"] = "registered";
                    return Ok(out status, new JObject { ["refund_id"] = Add(Refunds, json) });
                case "POST refunds/do":
                    if (!Refunds.TryGetValue((string)json["refund_id"], out refund))
                        return Error(out status, 404, "ERR_NOT_FOUND", "Unknown refund id " + json["refund_id"]);
                    var failing = (string)Orders[(string)refund["order_id"]]["scenario"] == FailingRefundScenario;
                    refund["status"] = failing ? "failed" : "succeeded";
                    if (failing)
                        refund["fail_reason_description"] = "Refund declined by scenario " + FailingRefundScenario;
                    return Ok(out status, null);
                default:
                    return Error(out status, 404, "ERR_NOT_FOUND", "Unknown call " + call);
            }
        }

        private bool Verify(byte[] body, string signature)
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(body, 0, body.Length);
            return verifier.VerifySignature(Convert.FromBase64String(signature ?? ""));
        }

        private static string Add(Dictionary<string, JObject> store, JObject item)
        {
            var id = Guid.NewGuid().ToString();
            store[id] = item;
            return id;
        }

        private static JObject Ok(out int status, JObject data)
        {
            status = 200;
            return new JObject { ["error_code"] = "ERR_NONE", ["data"] = data };
        }

        private static JObject Error(out int status, int code, string errorCode, string description)
        {
            status = code;
            return new JObject { ["error_code"] = errorCode, ["error_description"] = description };
        }
    }
}
