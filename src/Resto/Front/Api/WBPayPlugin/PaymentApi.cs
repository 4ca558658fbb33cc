/*
 * Wraps the payment service's HTTP API: registering and confirming a payment, registering and
 * confirming a refund, and polling the status of each. Each wrapper builds a path and hands it to
 * Send (a JSON POST) or Get, then deserializes the reply. When the transport fails, the wrapper
 * returns null and sets the out error. Send and Get read the server URL, bearer token and header
 * values from application settings on every call, and they log both request and response. A JSON
 * body returned with a failing HTTP status is handed back as a normal result, so callers can read
 * its error fields. Registration calls also carry an Ed25519 signature of the exact JSON text,
 * which Sign produces from a PEM key file.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Exceptions;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Resto.Front.Api.WBPayPlugin
{
    public static class PaymentApi
    {
        /// <summary>
        /// Only payment registration sends the country and region headers. An amount of exactly
        /// 66600 also passes a scenario name, and Send adds that as a header only when the server
        /// URL contains "sandbox".
        /// </summary>
        public static RegisterResponse Register(RegisterRequest request, out string error)
        {
            var response =  Send("/orders/offline/register", request, out error, true, true, true, null, request.amount==66600? "success-payment-failure-refund" : null);
            if (!string.IsNullOrEmpty(error))
                return null;

            // The result can be a deserialized error body, so callers must still check error_code,
            // as CheckError in the processor does.
            return JsonConvert.DeserializeObject<RegisterResponse>(response);
        }
        internal static DoResponse Do(string order_id, out string error)
        {
            // The order id goes both in the body and in the X-Wbpay-Id header.
            var response = Send("/orders/do", new { order_id }, out error, false, false, false, order_id);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<DoResponse>(response);
        }
        internal static StateResponse GetState(string order_id, out string error)
        {
            var response = Get($"/orders/{order_id}/status", out error, order_id);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<StateResponse>(response);
        }
        public static RegisterRefundResponse RegisterRefund(RegisterRefundRequest request, out string error)
        {
            // This call is signed but sends no country or region headers. The original payment's
            // order id goes into X-Wbpay-Id.
            var response = Send("/refunds/register", request, out error, false, false, true, request.order_id);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<RegisterRefundResponse>(response);
        }
        internal static DoResponse DoRefund(string order_id, string refund_id, out string error)
        {
            // The body carries only the refund id, while the header carries the payment's order
            // id.
            var response = Send("/refunds/do", new { refund_id }, out error, false, false, false, order_id);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<DoResponse>(response);
        }
        internal static StateResponse GetRefundState(string order_id, string refund_id, out string error)
        {
            var response = Get($"/refunds/{refund_id}/status", out error, order_id);
            if (!string.IsNullOrEmpty(error))
                return null;

            return JsonConvert.DeserializeObject<StateResponse>(response);
        }
        private static string Get(string path, out string error, string order_id = null)
        {
            try
            {
                var wc = new WebClient();                
                wc.Encoding = Encoding.UTF8;

                // The token is read from settings on each call, so a changed setting takes effect
                // on the next request.
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.access_token);
                if (!string.IsNullOrEmpty(order_id))
                    wc.Headers.Add("X-Wbpay-Id", order_id);

                var uri = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                PluginContext.Log.Info(uri);

                var result = wc.DownloadString(uri);
                
                PluginContext.Log.Info(result);

                error = null;
                return result;
            }
            catch (WebException ex)
            {
                PluginContext.Log.Error(ex.ToString());

                // A WebException for an HTTP error status normally carries a response. A
                // connection failure has none, so ex.Message is used instead.
                var resp = ex.Response?.GetResponseStream();
                if (resp != null)
                {
                    var text = new StreamReader(resp).ReadToEnd();
                    ex.Response.Close();
                    PluginContext.Log.Error(text);

                    // A JSON body counts as a result with no error, so the caller reports its
                    // error_code. Any other text becomes the error.
                    if (text.StartsWith("{"))
                    {
                        error = null;
                        return text;
                    }
                    else
                    {
                        error = text;
                    }
                }
                else error = ex.Message;                
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
            }
            return null;
        }
        private static string Send(string path, object request, out string error, bool send_country = false, bool send_region = false, bool send_signature = false, string order_id = null, string scenario = null)
        {
            try
            {
                var wc = new WebClient();
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.access_token);
                if (send_country)
                    wc.Headers.Add("X-Request-Country", Properties.Settings.Default.country);
                if (send_region)
                    wc.Headers.Add("X-Request-Region", Properties.Settings.Default.region);
                if (!string.IsNullOrEmpty(order_id))
                    wc.Headers.Add("X-Wbpay-Id", order_id);
                if (Properties.Settings.Default.server.Contains("sandbox") && !string.IsNullOrEmpty(scenario))
                    wc.Headers.Add("X-Wbpay-Scenario: " + scenario);

                // Null properties are omitted. The same string is both signed and uploaded, so the
                // signature matches the bytes sent.
                var request_string = JsonConvert.SerializeObject(request, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                if (send_signature)
                    wc.Headers.Add("X-Signature", Sign(request_string));

                var uri = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                PluginContext.Log.Info(uri + "\r\n" + request_string);
                // Logs every header for diagnosis but masks Authorization, so the token never
                // reaches the log.
                PluginContext.Log.Info(wc.Headers.AllKeys.Select(x => x + ":" + (string.Equals(x, "Authorization", StringComparison.OrdinalIgnoreCase) ? "***" : wc.Headers[x])).Aggregate((a, b) => a + "\r\n" + b));
                // UploadString sends a POST when no method is given.
                var result = wc.UploadString(uri, request_string);

                error = null;
                PluginContext.Log.Info(result);

                return result;
            }
            catch (WebException ex)
            {
                PluginContext.Log.Error(ex.ToString());

                var resp = ex.Response?.GetResponseStream();
                if (resp != null)
                {
                    var text = new StreamReader(resp).ReadToEnd();
                    ex.Response.Close();
                    PluginContext.Log.Error(text);

                    if (text.StartsWith("{"))
                    {
                        error = null;
                        return text;
                    }
                    else
                    {                        
                        error = text;
                        return null;
                    }
                }
                else
                    error = ex.Message;                

                PluginContext.Log.Info("Host is "+ new Uri(Properties.Settings.Default.server).Host);
                // An error that mentions the server host, or contains "разорвано" in any case, is
                // replaced by a fixed no-internet message for the cashier.
                if (error.Contains(new Uri(Properties.Settings.Default.server).Host) || error?.ToLower().Contains("разорвано") == true)
                {
                    error = "Нет соедиенения с интернетом";
                }

            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                error = ex.Message;
            }

            return null;
        }
        /// <summary>
        /// Reads the PEM file on every call and signs the UTF-8 bytes of the request text. Returns
        /// the signature as Base64, or logs and returns null if parsing or signing fails.
        /// </summary>
        private static string Sign(string request_string)
        {
            // The file is read outside the try, so a missing key file throws into Send's general
            // catch and becomes the error message.
            var pem = File.ReadAllText(Properties.Settings.Default.certificate_path);
            var messageBytes = Encoding.UTF8.GetBytes(request_string);


            try
            {
                Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters privateKey;

                using (var reader = new StringReader(pem))
                {
                    var pemReader = new Org.BouncyCastle.OpenSsl.PemReader(reader);
                    var pemObject = pemReader.ReadObject();

                    // Check if it's a PKCS#8 key
                    if (pemObject is Org.BouncyCastle.Asn1.Pkcs.PrivateKeyInfo pkcs8)
                    {
                        // If the PKCS#8 key is not Ed25519, this cast throws and ends up in the
                        // catch below.
                        privateKey = (Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters)Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(pkcs8);
                    }
                    // Check if it's a raw Ed25519PrivateKeyParameters
                    else if (pemObject is Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters ed25519Key)
                    {
                        privateKey = ed25519Key;
                    }
                    else
                    {
                        throw new InvalidDataException("Provided PEM content is not a valid Ed25519 private key.");
                    }
                }

                // Init(true, ...) selects signing, and the whole message is fed in one block
                // before the signature is generated.
                var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
                signer.Init(true, privateKey);                
                signer.BlockUpdate(messageBytes, 0, messageBytes.Length);

                var signature = signer.GenerateSignature();

                return Convert.ToBase64String(signature);                
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                return null;
            }
        }
    }
}
