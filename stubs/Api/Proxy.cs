// Part of the stand-in for the school's web API (stubs/Api): it listens on 127.0.0.1 as an HTTP proxy, so
// the hosts the app names all reach it. Plain requests come with the whole address; https ones come as
// CONNECT and are answered with TLS under a certificate for the asked host, signed by stubs/Api/ca.pem.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Api
{
    public class Proxy
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Func<Uri, (int status, string body)> answer;
        readonly X509Certificate2 ca;
        readonly ConcurrentDictionary<string, X509Certificate2> certificates = new ConcurrentDictionary<string, X509Certificate2>();
        int pending;

        public Proxy(Func<Uri, (int status, string body)> answer)
        {
            this.answer = answer;
            var folder = AppContext.BaseDirectory;
            ca = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "ca.pem"), Path.Combine(folder, "ca.key"));
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Connections accepted and not yet answered.</summary>
        public int Pending => Volatile.Read(ref pending);

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    Interlocked.Increment(ref pending);
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        async Task Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    var (method, target) = await ReadRequest(stream);
                    if (method == "CONNECT")
                    {
                        var host = target.Split(':')[0];
                        await Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        var tls = new SslStream(stream);
                        await tls.AuthenticateAsServerAsync(Certificate(host));
                        stream = tls;
                        (method, target) = await ReadRequest(stream);
                        target = "https://" + host + target;
                    }
                    // The answer is chosen from the address alone: the method, the headers and any
                    // request body are not passed on, so every method gets the same reply for the
                    // same URL.
                    var (status, body) = answer(new Uri(target));
                    var bytes = Encoding.UTF8.GetBytes(body);
                    // Each connection carries exactly one request. The Connection: close header
                    // makes the client open a new connection for the next request, whereas an
                    // HTTP/1.1 server keeps the connection open by default.
                    await Write(stream, "HTTP/1.1 " + status + (status == 200 ? " OK" : " Not Found") + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(bytes);
                    await stream.FlushAsync();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("api: " + e.Message);
            }
            finally
            {
                Interlocked.Decrement(ref pending);
            }
        }

        static async Task<(string method, string target)> ReadRequest(Stream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one) == 0)
                    throw new IOException("the request ended early");
                head.Append((char)one[0]);
            }
            var line = head.ToString().Split("\r\n")[0].Split(' ');
            return (line[0], line[1]);
        }

        static Task Write(Stream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

        X509Certificate2 Certificate(string host) => certificates.GetOrAdd(host, _ =>
        {
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(host);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                var serial = new byte[8];
                RandomNumberGenerator.Fill(serial);
                using (var signed = request.Create(ca, ca.NotBefore, DateTimeOffset.UtcNow.AddDays(30), serial))
                using (var withKey = signed.CopyWithPrivateKey(key))
                    return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
            }
        });
    }
}
