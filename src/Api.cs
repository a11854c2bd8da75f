/*
 * Talks to the jalrarix server over HTTP with JSON bodies. One shared HttpClient posts a scan
 * report and reads back the scan code, asks for a benchmark nonce, and polls a code's status.
 * Request and reply shapes are data contracts that go through ToJson and FromJson, and FromJson
 * turns any unparsable body into null. In this file SendAsync alone raises ApiException with a
 * user-facing message. BenchStartAsync turns every failure into null, and StatusAsync returns null
 * for a non-success status.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace ElneLix
{
    [DataContract]
    public class CreateScanReply
    {
        [DataMember(Name = "code", Order = 1)] public string Code;
        [DataMember(Name = "pretty", Order = 2)] public string Pretty;
        [DataMember(Name = "qr", Order = 3)] public string Qr;
        [DataMember(Name = "claimUrl", Order = 4)] public string ClaimUrl;
        // Kept as text: MainForm parses it and falls back to a fixed phrase when it doesn't parse.
        [DataMember(Name = "expiresAt", Order = 5)] public string ExpiresAt;
        /// <summary>
        /// Omitted when null on output. On input it carries the server's error text, which
        /// SendAsync shows in place of its generic message.
        /// </summary>
        [DataMember(Name = "message", Order = 6, EmitDefaultValue = false)] public string Message;
    }

    [DataContract]
    public class ScanStatus
    {
        // Absent or null until somebody claims the code.
        [DataMember(Name = "claimed", Order = 1, EmitDefaultValue = false)] public ScanClaim Claimed;
        [DataMember(Name = "expired", Order = 2)] public bool Expired;
    }

    [DataContract]
    public class ScanClaim
    {
        [DataMember(Name = "machineName", Order = 1, EmitDefaultValue = false)] public string MachineName;
        [DataMember(Name = "handle", Order = 2, EmitDefaultValue = false)] public string Handle;
    }

    [DataContract]
    public class BenchStart
    {
        [DataMember(Name = "nonce", Order = 1)] public string Nonce;
    }

    public class ApiException : Exception
    {
        public ApiException(string m) : base(m) { }
    }

    public class Api
    {
        readonly HttpClient http;
        public string Server { get; }

        public Api(string server)
        {
            Server = server.TrimEnd('/');
            // The TLS 1.2 flag is OR-ed into the process-wide setting, so protocols already
            // enabled stay enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("elnelix/0.7.0");
            // The language code is read once here, so every request from this instance sends the
            // language that was current at construction.
            http.DefaultRequestHeaders.Add("x-lang", L.Code);
        }

        /// <summary>Sends the report and returns the server's reply with the scan code.</summary>
        public async Task<CreateScanReply> SendAsync(ScanReport report)
        {
            var content = new StringContent(ToJson(report), Encoding.UTF8, "application/json");
            HttpResponseMessage res;
            try
            {
                res = await http.PostAsync(Server + "/api/v1/scans", content);
            }
            catch (Exception)
            {
                // Any failure to send, including the 20-second timeout, becomes the same localized
                // connection message, and the underlying exception is dropped.
                throw new ApiException(L.T("Không kết nối được máy chủ jalrarix. Kiểm tra mạng rồi thử lại.", "Couldn’t reach the jalrarix server. Check your connection and try again."));
            }
            var text = await res.Content.ReadAsStringAsync();
            var reply = FromJson<CreateScanReply>(text);
            // The body is parsed before the status is checked, so an error reply's own message can
            // be shown. A success status without a code also counts as a failure. For example, a
            // 500 with an unparsable body gives "Server error (500).".
            if (!res.IsSuccessStatusCode || reply == null || reply.Code == null)
                throw new ApiException(reply != null && reply.Message != null ? reply.Message : L.T("Máy chủ trả lỗi", "Server error") + " (" + (int)res.StatusCode + ").");
            return reply;
        }

        /// <summary>Asks the server for a fresh benchmark challenge. Null if the server doesn't give one.</summary>
        public async Task<string> BenchStartAsync()
        {
            try
            {
                // A network error, a non-success status or an unparsable body all give null, so
                // callers can carry on without a nonce.
                var res = await http.PostAsync(Server + "/api/v1/bench/start", new StringContent("{}", Encoding.UTF8, "application/json"));
                if (!res.IsSuccessStatusCode) return null;
                return FromJson<BenchStart>(await res.Content.ReadAsStringAsync())?.Nonce;
            }
            catch { return null; }
        }

        public async Task<ScanStatus> StatusAsync(string code)
        {
            // The code is escaped so characters such as '/' or '?' stay inside the one path
            // segment. Only a non-success status gives null; a failed connection throws from
            // GetAsync.
            var res = await http.GetAsync(Server + "/api/v1/scans/" + Uri.EscapeDataString(code));
            if (!res.IsSuccessStatusCode) return null;
            return FromJson<ScanStatus>(await res.Content.ReadAsStringAsync());
        }

        public static string ToJson<T>(T value)
        {
            using (var ms = new MemoryStream())
            {
                // Members are written under their DataMember names in Order, and members marked
                // EmitDefaultValue = false are left out when null.
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        static T FromJson<T>(string json) where T : class
        {
            try
            {
                // Any parse error, such as a body that is an HTML error page, is swallowed and
                // gives null, which callers treat as no reply.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
            catch { return null; }
        }
    }
}
