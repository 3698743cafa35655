/*
 * A plain stand-in for the avatar site, not the site itself: an HTTP proxy on 127.0.0.1 that lets
 * DMLib's own code run here. Every answer is computed from the request and site.json; the site's
 * domain is taken from each request's host (the host less its first label). An https request comes
 * as CONNECT and is served over TLS with a certificate for its host, signed by a certificate
 * authority that is made at start and written as PEM, so that a program can trust it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace SiteStandIn
{
    public static class Program
    {
        static readonly string[] Hosts = { "avatars", "www", "secure", "client-dynamic", "userimages-akm" };
        const string PicFolder = "/catalog/includes/modules/phpbb2/images/avatars/";
        static readonly JsonNode Site = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "site.json")))!;
        static readonly ConcurrentDictionary<string, X509Certificate2> Certs = new();
        static readonly ConcurrentDictionary<string, bool> Sessions = new();
        static X509Certificate2 ca = null!;

        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? int.Parse(args[0]) : 8080, args.Length > 1 ? args[1] : "standin.pem");
            Console.WriteLine("Listening; press Ctrl+C to stop.");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Writes the certificate authority to pemFile, listens on 127.0.0.1 at port (0 takes a
        /// free one) and returns the port.
        /// </summary>
        public static int Start(int port, string pemFile)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Avatar site stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            ca = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllText(pemFile, ca.ExportCertificatePem());
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static X509Certificate2 Leaf(string host)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            byte[] serial = RandomNumberGenerator.GetBytes(8);
            serial[0] &= 0x7F;
            return request.Create(ca, ca.NotBefore, ca.NotAfter, serial).CopyWithPrivateKey(key);
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                var (method, target, headers, body) = Read(stream);
                if (method == "CONNECT")
                {
                    string host = target.Split(':')[0];
                    if (!Hosts.Contains(host.Split('.')[0]))
                    {
                        Write(stream, (502, "", ""));
                        return;
                    }
                    stream.Write("HTTP/1.1 200 Connection established\r\n\r\n"u8);
                    var tls = new SslStream(stream);
                    tls.AuthenticateAsServer(Certs.GetOrAdd(host, Leaf));
                    stream = tls;
                    (method, target, headers, body) = Read(stream);
                }
                Write(stream, Answer(method, new Uri(target.StartsWith('/') ? "http://" + headers["Host"] + target : target), headers, body));
            }
        }

        static (string, string, Dictionary<string, string>, string) Read(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
            string[] line = reader.ReadLine()!.Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string? header; !string.IsNullOrEmpty(header = reader.ReadLine());)
            {
                int colon = header.IndexOf(':');
                headers[header[..colon]] = header[(colon + 1)..].Trim();
            }
            if (headers.ContainsKey("Expect"))
            {
                stream.Write("HTTP/1.1 100 Continue\r\n\r\n"u8);
            }
            var body = new char[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
            reader.ReadBlock(body);
            return (line[0], line[1], headers, new string(body));
        }

        static void Write(Stream stream, (int Code, string Body, string Headers) answer)
        {
            byte[] body = Encoding.UTF8.GetBytes(answer.Body);
            string reason = new HttpResponseMessage((HttpStatusCode)answer.Code).ReasonPhrase!;
            stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {answer.Code} {reason}\r\n{answer.Headers}Content-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            stream.Write(body);
        }

        static (int, string, string) Answer(string method, Uri uri, Dictionary<string, string> headers, string body)
        {
            string host = uri.Host, path = uri.AbsolutePath, label = host.Split('.')[0], d = host[(host.IndexOf('.') + 1)..];
            var query = HttpUtility.ParseQueryString(uri.Query);
            if (host is "127.0.0.1" or "localhost")
            {
                return path == "/whitelist" && Site["whitelist"]![query["aviname"] ?? ""] is JsonNode permission ? (200, (string)permission!, "") : (404, "", "");
            }
            if (!Hosts.Contains(label))
            {
                return (502, "", "");
            }
            var avatars = Site["avatars"]!.AsArray();
            JsonNode? ByName(string? name) => avatars.FirstOrDefault(a => string.Equals((string?)a!["name"], name, StringComparison.OrdinalIgnoreCase));
            string Picture(JsonNode? a) => "http://userimages-akm." + d + PicFolder + ((bool?)a?["picture"] == true ? a!["cid"] + "_" + (string?)a["name"] + ".jpg" : "default_avatar.jpg");
            switch (label, path)
            {
                case ("avatars", _):
                    var avatar = ByName(Uri.UnescapeDataString(path[1..]));
                    return (string?)avatar?["profile"] switch
                    {
                        "page" => (200, $"<html><body><a id='block_id4test' href='http://www.{d}/catalog/web_mypage.php?block={avatar!["cid"]}'>Block</a></body></html>", ""),
                        "redirect" => (302, "", $"Location: http://www.{d}/catalog/web_mypage_inter.php?user={avatar!["cid"]}\r\n"),
                        _ => (404, "", "")
                    };
                case ("www", "/catalog/web_mypage_inter.php"):
                    return (200, "<html><body></body></html>", "");
                case ("www", "/catalog/web_av_pic.php"):
                    return (302, "", "Location: " + Picture(ByName(query["av"])) + "\r\n");
                case ("userimages-akm", _) when path.StartsWith(PicFolder):
                    // Any path under the picture folder gets 200 with an empty body, whether or
                    // not that picture exists, where a real image host would send the image's
                    // bytes.
                    return (200, "", "");
                case ("userimages-akm", _) when path.StartsWith("/productdata/") && path.EndsWith("/index.xml"):
                    string[] parts = path.Split('/');
                    var product = Site["products"]!.AsArray().FirstOrDefault(p => (string?)p!["id"] == parts[2]);
                    return product != null && parts.Length == 5 && parts[3] == product["folder"]!.ToString()
                        ? (200, "<index>" + string.Concat(product["triggers"]!.AsArray().Select(t => "<name>" + (string?)t + "</name>")) + "</index>", "")
                        : (404, "", "");
                case ("secure", "/login/login/") when method == "POST":
                    var form = HttpUtility.ParseQueryString(body);
                    var user = ByName(form["avatarname"]);
                    if (user == null || (string?)user["password"] != form["password"])
                    {
                        return (200, "<html><body>Wrong name or password</body></html>", "");
                    }
                    string session = Guid.NewGuid().ToString("N");
                    Sessions[session] = true;
                    return (200, "<html><body>Welcome</body></html>", $"Set-Cookie: login_interstitial_seen=1; Domain=.{d}; Path=/\r\nSet-Cookie: session={session}; Domain=.{d}; Path=/\r\n");
                case ("client-dynamic" or "www", "/api/avatarcard.php"):
                    string cookies = headers.GetValueOrDefault("Cookie", "");
                    if (!Sessions.Keys.Any(s => cookies.Contains("session=" + s)))
                    {
                        return (401, "", "");
                    }
                    var subject = avatars.FirstOrDefault(a => a!["cid"]!.ToString() == query["cid"]);
                    if (subject == null)
                    {
                        return (200, "{\"error\":\"No avatar was specified\"}", "");
                    }
                    var json = subject["card"]!.DeepClone().AsObject();
                    json["avname"] = (string?)subject["name"];
                    json["url"] = "http://avatars." + d + "/" + (string?)subject["name"];
                    json["avpic_url"] = Picture(subject);
                    json["cid"] = subject["cid"]!.ToString();
                    return (200, json.ToJsonString(), "Content-Type: application/json\r\n");
            }
            return (404, "", "");
        }
    }
}
