/*
 * Runs a small HTTPS server that hands phones the embedded controller page and turns their input
 * posts into PhoneInputHub entries. Boot runs before the first scene loads. It reads the page into
 * memory, makes a self-signed ECDSA certificate, and listens on every interface. It then starts an
 * accept thread that gives each connection its own thread. Each connection does a TLS handshake,
 * then reads requests one after another until the phone closes the connection or Running goes
 * false. Stop closes the listener, which ends the accept loop, and clears the hub.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using UnityEngine;

namespace MIBENIX.Net
{
    /// <summary>
    /// Serves the phone controller page over HTTPS on every interface and feeds what the phones
    /// post into <see cref="PhoneInputHub"/>. HTTPS because phone browsers give tilt only to
    /// secure pages; the certificate is made here, so the browser warns once.
    /// The port is 8443 unless MIBENIX_PHONE_PORT says otherwise.
    /// </summary>
    public static class PhoneControllerServer
    {
        const int DefaultPort = 8443;

        /// <summary>What the QR code shows: https://LAN-address:port, or null with no network.</summary>
        public static string Url { get; private set; }
        public static bool Running { get; private set; }
        /// <summary>Why the server is not running.</summary>
        public static string Status { get; private set; } = "PHONE SERVER OFF";

        static TcpListener _listener;
        static X509Certificate2 _cert;
        static byte[] _page;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // A second call while the server is up changes nothing.
            if (Running) return;
            // A missing or non-numeric MIBENIX_PHONE_PORT fails TryParse and leaves 8443.
            int port = int.TryParse(Environment.GetEnvironmentVariable("MIBENIX_PHONE_PORT"), out int p) ? p : DefaultPort;
            try
            {
                // A missing resource gives a null stream, so CopyTo throws and the catch reports
                // PHONE SERVER FAILED.
                using (var page = typeof(PhoneControllerServer).Assembly.GetManifestResourceStream("MIBENIX.Net.phone.html"))
                using (var copy = new MemoryStream()) { page.CopyTo(copy); _page = copy.ToArray(); }
                _cert = MakeCertificate();
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
            }
            catch (Exception e)
            {
                Debug.LogWarning("Phone controller: " + e.Message);
                _listener = null;
                // Only a socket error from Start, such as the port already in use, names the port
                // in the status.
                Status = e is SocketException ? "PORT " + port + " UNAVAILABLE" : "PHONE SERVER FAILED";
                return;
            }
            // With no IPv4 address found, the server still runs but Url stays null.
            Url = LanAddress() is string ip ? "https://" + ip + ":" + port : null;
            Running = true;
            // The accept thread keeps this instance even after Stop sets the field to null.
            var listener = _listener;
            new Thread(() => Accept(listener)) { IsBackground = true, Name = "PhoneControllerServer" }.Start();
        }

        /// <summary>Closes the port and forgets the phones.</summary>
        public static void Stop()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends the accept thread.
            // Open connections finish their current request, then see Running false.
            _listener?.Stop();
            _listener = null;
            Running = false;
            Status = "PHONE SERVER OFF";
            PhoneInputHub.Clear();
        }

        static X509Certificate2 MakeCertificate()
        {
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=FULL BOOST phone controller", key, HashAlgorithmName.SHA256);
                // Starting validity a day back keeps a phone whose clock runs slightly behind from
                // seeing a not-yet-valid certificate.
                using (var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                    // Re-imported from PKCS#12: on Linux SslStream cannot use the ephemeral key.
                    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
            }
        }

        static string LanAddress()
        {
            try
            {
                // An interface with a gateway (the Wi-Fi or LAN router) before virtual adapters.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetIPProperties())
                    .OrderBy(ip => ip.GatewayAddresses.Count == 0)
                    .SelectMany(ip => ip.UnicastAddresses)
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
            }
            catch (NetworkInformationException) { return null; }
        }

        static void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    // Each phone gets its own background thread, so one slow handshake does not
                    // block the others.
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }        // Stop closed the listener
            catch (ObjectDisposedException) { }
        }

        static void Serve(TcpClient client)
        {
            // A phone that goes quiet lets its connection time out rather than hold the thread.
            client.ReceiveTimeout = 10000;
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(_cert);
                    var reader = new StreamReader(ssl, Encoding.ASCII);
                    // Handle returns false when the phone closes the connection; Running going
                    // false ends the loop after the current request.
                    while (Running && Handle(reader, ssl)) { }
                }
                catch (Exception) { }   // the phone left mid-request or refused the certificate
            }
        }

        // One HTTP/1.1 request on a kept-alive connection; false when the phone has closed it.
        static bool Handle(StreamReader reader, Stream output)
        {
            string line = reader.ReadLine();
            // ReadLine gives null at end of stream, which counts as the phone closing the
            // connection.
            if (string.IsNullOrEmpty(line)) return false;
            int length = 0;
            // Headers are read up to the blank line, and only Content-Length is kept, so a request
            // without it has an empty body.
            for (string h; !string.IsNullOrEmpty(h = reader.ReadLine());)
                if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(h.Substring(15).Trim());
            var body = new char[length];
            // With an ASCII reader, one char is one byte, so the byte count in Content-Length
            // matches the chars read.
            reader.ReadBlock(body, 0, length);

            string[] request = line.Split(' ');
            // "GET / HTTP/1.1" splits into method, path and version; a path with a query string,
            // such as "/?x", gets the 404.
            if (request[0] == "GET" && request[1] == "/")
                Respond(output, "200 OK", "text/html; charset=utf-8", _page);
            else if (request[0] == "POST" && request[1] == "/input")
            {
                var state = Parse(new string(body), out string id);
                int slot = PhoneInputHub.Receive(id, state);
                // The reply is the 1-based player number, so slot 0 answers "1".
                Respond(output, "200 OK", "text/plain", Encoding.ASCII.GetBytes((slot + 1).ToString()));
            }
            else
                Respond(output, "404 Not Found", "text/plain", new byte[0]);
            // Even a 404 keeps the connection open for the next request.
            return true;
        }

        static void Respond(Stream output, string status, string type, byte[] body)
        {
            // Content-Length lets the phone find where this response ends on a kept-alive
            // connection.
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type
                + "\r\nContent-Length: " + body.Length + "\r\nCache-Control: no-store\r\n\r\n");
            output.Write(head, 0, head.Length);
            output.Write(body, 0, body.Length);
            output.Flush();
        }

        // The page posts "id=...&steer=-0.25&throttle=1&...", one pair per PhoneState field.
        static PhoneState Parse(string body, out string id)
        {
            var s = new PhoneState();
            // Fields absent from the body keep their defaults of 0 and false, and id stays null.
            id = null;
            foreach (var pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq < 0) continue;
                string v = pair.Substring(eq + 1);
                // A value that fails to parse leaves f at 0, so "steer=abc" gives 0. The invariant
                // culture reads "-0.25" with a dot on any system locale.
                float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f);
                switch (pair.Substring(0, eq))
                {
                    case "id": id = v; break;
                    case "steer": s.steer = f; break;
                    case "throttle": s.throttle = f; break;
                    case "brake": s.brake = f; break;
                    // Any nonzero value counts as held.
                    case "drift": s.drift = f != 0f; break;
                    case "boost": s.boost = f != 0f; break;
                    // The cast truncates, so "2.9" gives 2 taps.
                    case "powerupTaps": s.powerupTaps = (int)f; break;
                    case "resetTaps": s.resetTaps = (int)f; break;
                    case "cameraTaps": s.cameraTaps = (int)f; break;
                }
            }
            return s;
        }
    }
}
