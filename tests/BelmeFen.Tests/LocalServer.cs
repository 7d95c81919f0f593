/*
 * Serves HTTP, or HTTPS when tls is set, on a free loopback port so tests can point real network
 * code at canned answers. The constructor starts listening, then a background loop takes one
 * connection at a time. For each one it reads the request line, skips the headers, hands the line
 * to the handler and writes back the handler's string as the whole response. Response builds that
 * string, and SelfSigned makes the certificate the TLS mode presents. Dispose stops the listener,
 * which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BelmeFen.Tests
{
    /// <summary>
    /// A small HTTP (or, with a self-signed certificate, HTTPS) server on 127.0.0.1 that answers
    /// each request line with the handler's raw response head and body.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, so parallel servers never collide on a fixed
        /// number.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        internal readonly int Port;

        internal LocalServer(Func<string, string> handler, bool tls = false)
        {
            listener.Start();
            // The real port is only known once Start has bound the socket, so it is read here and
            // not earlier.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            X509Certificate2 certificate = tls ? SelfSigned() : null;
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    // When Dispose stops the listener, the pending accept throws, and returning
                    // here is what ends the loop.
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch (Exception) { return; }
                    using (client)
                    {
                        Stream stream = client.GetStream();
                        // Both the handshake and all later reads and writes go through the
                        // SslStream, because stream is replaced by it.
                        if (tls) { var ssl = new SslStream(stream); ssl.AuthenticateAsServer(certificate); stream = ssl; }
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string requestLine = reader.ReadLine() ?? "";
                        // Header lines are read and dropped until the blank line or the end of the
                        // stream. No request body is read, so handlers see only the request line.
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        // The handler's string is sent as UTF-8 exactly as returned, so it must
                        // already hold the status line, headers, blank line and body.
                        byte[] response = Encoding.UTF8.GetBytes(handler(requestLine));
                        stream.Write(response, 0, response.Length);
                        stream.Flush();
                    }
                }
            });
        }

        internal static string Response(string status, string body, string headers = "")
        {
            // Content-Length counts UTF-8 bytes rather than characters, so a body of "pay here"
            // gives 8. Every extra header must end in \r\n, because it is placed directly before
            // Content-Length.
            return "HTTP/1.1 " + status + "\r\n" + headers + "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body;
        }

        public void Dispose() { listener.Stop(); }

        private static X509Certificate2 SelfSigned()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            var builder = new X509V3CertificateGenerator();
            var name = new X509Name("CN=127.0.0.1");
            builder.SetSerialNumber(BigInteger.One);
            builder.SetIssuerDN(name);
            builder.SetSubjectDN(name);
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddDays(1));
            builder.SetPublicKey(pair.Public);
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private))) });
            var bytes = new MemoryStream();
            store.Save(bytes, "test".ToCharArray(), new SecureRandom());
            return new X509Certificate2(bytes.ToArray(), "test", X509KeyStorageFlags.Exportable);
        }
    }
}
