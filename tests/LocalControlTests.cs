/*
 * Drives the local HTTP control server with hand-built requests over TCP on a loopback port. Each
 * test starts a LocalControl whose status callback returns selected = true and records every
 * change it reports in a list. The accepted flow reads /status for a capability token, then sends
 * that token in a header on POST. Requests that break the origin, host, token or body rules must
 * get 403 or 400 and leave the list empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace VeldeRex.Tests
{
    public sealed class LocalControlTests : IDisposable
    {
        readonly int port;
        readonly LocalControl control;
        readonly List<bool> changes = new List<bool>();

        public LocalControlTests()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Port 0 lets the OS pick a free port. Its number is kept, and the listener is stopped
            // so LocalControl can bind it.
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            control = new LocalControl(() => new { selected = true }, changes.Add, port);
        }

        public void Dispose() { control.Dispose(); }

        (int Code, string Body) Send(string method, string path, string origin = "https://ixvelia.com", string host = null, string headers = "", string body = null)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            using (NetworkStream stream = client.GetStream())
            {
                // The request is built by hand so tests can send any Host and Origin.
                // Content-Length uses the string length, which equals the byte count because the
                // body is ASCII.
                string request = method + " " + path + " HTTP/1.1\r\nHost: " + (host ?? "127.0.0.1:" + port) + "\r\nOrigin: " + origin + "\r\n" + headers +
                    (body == null ? "" : "Content-Type: application/json\r\nContent-Length: " + body.Length + "\r\n") + "\r\n" + body;
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                // Reads until the server closes the connection, then splits the head from the body
                // at the first blank line. The status code is the second word of the status line.
                string[] reply = new StreamReader(stream).ReadToEnd().Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None);
                return (int.Parse(reply[0].Split(' ')[1]), reply[1]);
            }
        }

        string Capability()
        {
            var (code, body) = Send("GET", "/status");
            Assert.Equal(200, code);
            var status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
            // Status echoes the callback's object under connection, next to the capability token.
            Assert.Equal(true, ((Dictionary<string, object>)status["connection"])["selected"]);
            return (string)status["capability"];
        }

        [Fact]
        public void TheWebsiteReadsStatusAndConnects()
        {
            string capability = Capability();
            Assert.Equal(44, capability.Length);
            // A valid POST /connect returns 202 and reports true to the change callback exactly
            // once. OPTIONS on the same path answers 200.
            Assert.Equal(202, Send("POST", "/connect", headers: "X-IXVELIA-Control: " + capability + "\r\n", body: "{}").Code);
            Assert.Equal(new[] { true }, changes);
            Assert.Equal(200, Send("OPTIONS", "/connect").Code);
        }

        [Theory]
        [InlineData(403, "https://evil.example", null, "valid", "{}")]
        [InlineData(403, "https://ixvelia.com", "localhost:48125", "valid", "{}")]
        [InlineData(403, "https://ixvelia.com", null, "wrong", "{}")]
        [InlineData(403, "https://ixvelia.com", null, null, "{}")]
        [InlineData(400, "https://ixvelia.com", null, "valid", "[]")]
        public void RequestsOutsideTheRulesChangeNothing(int expected, string origin, string host, string token, string body)
        {
            if (token == "valid") token = Capability();
            string headers = token == null ? "" : "X-IXVELIA-Control: " + token + "\r\n";
            Assert.Equal(expected, Send("POST", "/disconnect", origin, host, headers, body).Code);
            Assert.Empty(changes);
        }
    }
}
