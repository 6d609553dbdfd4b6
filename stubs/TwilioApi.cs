// Stand-in for Twilio's REST API, which can't be reached from here: serves creating a message on 127.0.0.1, made
// the process's default HTTP proxy so that the real library's HTTPS calls to api.twilio.com come here, with a
// certificate for that host that the current user trusts. Start it once per process, before the first send.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace Stubs
{
    public record Message(string Account, string From, string To, string Body);

    public class TwilioApi
    {
        private readonly Dictionary<string, string> accounts;
        private readonly X509Certificate2 certificate;

        public ConcurrentQueue<Message> Messages { get; } = new();

        /// <param name="accounts">AccountSid to AuthToken of each account that the service knows.</param>
        public TwilioApi(Dictionary<string, string> accounts)
        {
            this.accounts = accounts;
            var request = new CertificateRequest("CN=api.twilio.com", ECDsa.Create(), HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("api.twilio.com");
            request.CertificateExtensions.Add(names.Build());
            certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=api.twilio.com", false));
            store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            HttpClient.DefaultProxy = new WebProxy("http://" + listener.LocalEndpoint);
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                ReadHead(client.GetStream());
                client.GetStream().Write("HTTP/1.1 200 Connection Established\r\n\r\n"u8);
                using var tls = new SslStream(client.GetStream());
                tls.AuthenticateAsServer(certificate);
                var head = ReadHead(tls).Split("\r\n");
                var headers = head.Skip(1).Select(h => h.Split(": ", 2)).ToDictionary(h => h[0].ToLowerInvariant(), h => h[1]);
                var body = new byte[int.Parse(headers.GetValueOrDefault("content-length", "0"))];
                tls.ReadExactly(body);
                var (status, json) = Answer(head[0], headers.GetValueOrDefault("authorization", ""), Encoding.UTF8.GetString(body));
                var content = JsonSerializer.SerializeToUtf8Bytes(json);
                tls.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json\r\n" +
                    $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n"));
                tls.Write(content);
            }
        }

        private (int, object) Answer(string requestLine, string authorization, string body)
        {
            var account = Regex.Match(requestLine, "^POST /2010-04-01/Accounts/([^/]+)/Messages.json ").Groups[1].Value;
            if (account == "")
                return Error(404, 20404, "The requested resource was not found");
            var credentials = authorization.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])) : "";
            if (!accounts.TryGetValue(account, out var token) || credentials != account + ":" + token)
                return Error(401, 20003, "Authenticate");
            var form = HttpUtility.ParseQueryString(body);
            var message = new Message(account, form["From"], form["To"], form["Body"]);
            if (string.IsNullOrEmpty(message.To)) return Error(400, 21604, "A 'To' phone number is required.");
            // From is required here, unlike Twilio, which accepts MessagingServiceSid in its
            // place.
            if (string.IsNullOrEmpty(message.From)) return Error(400, 21603, "A 'From' phone number is required.");
            // Body is required even when media is sent, unlike Twilio, which accepts MediaUrl or
            // ContentSid instead.
            if (string.IsNullOrEmpty(message.Body)) return Error(400, 21602, "Message body is required.");
            Messages.Enqueue(message);
            var sid = "SM" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // The reply carries only a few of the fields Twilio returns for a message, and its
            // status is fixed at queued.
            return (201, new { sid, account_sid = account, to = message.To, from = message.From, body = message.Body, status = "queued" });
        }

        private static (int, object) Error(int status, int code, string message) => (status, new { code, message, status });

        private static string ReadHead(Stream stream)
        {
            var head = "";
            for (int b; !head.EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0;)
                head += (char)b;
            return head[..^4];
        }
    }
}
