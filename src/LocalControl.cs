/*
 * Runs a loopback-only HTTP endpoint that lets a browser page from an allowed origin read
 * connection status and ask for a connect or disconnect. The constructor creates a random
 * capability string, starts the listener and begins the accept loop. Each accepted client is
 * handled by Serve while it holds one of four semaphore slots, and Reply writes the JSON answer.
 * GET /status hands out the capability, and a POST must echo it in a header, so a page has to read
 * status before it can change anything.
 */
namespace VeldeRex {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Web.Script.Serialization;

	public sealed class LocalControl : IDisposable {
		public const int Port = 48125;
		private readonly TcpListener listener;
		private readonly Func<object> status;
		private readonly Action<bool> change;
		private readonly string capability;
		/// <summary>
		/// Limits the server to four clients at once. Run takes a slot without waiting, and the
		/// finally in Serve gives it back.
		/// </summary>
		private readonly SemaphoreSlim slots = new SemaphoreSlim(4);
		private bool stopped;

		public LocalControl(Func<object> readStatus, Action<bool> requestChange, int port = Port) {
			status = readStatus;
			change = requestChange;
			var random = new byte[32];
			using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
			// 32 random bytes encode to a 44-character Base64 capability, which is new for each
			// instance.
			capability = Convert.ToBase64String(random);
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start(8);
			// Run is async void and returns at its first await, so the constructor does not block.
			Run();
		}

		private async void Run() {
			while (!stopped) {
				TcpClient client;
				try { client = await listener.AcceptTcpClientAsync(); }
				catch (ObjectDisposedException) { break; }
				catch (SocketException) { if (stopped) break; continue; }
				// When all four slots are taken, the client is closed at once rather than queued.
				if (!slots.Wait(0)) client.Close();
				else Serve(client);
			}
		}

		private async void Serve(TcpClient client) {
			try {
				// The registration closes the socket after 4000 ms, which limits the header read,
				// the body read and the reply together.
				using (client)
				using (NetworkStream stream = client.GetStream())
				using (var timeout = new CancellationTokenSource(4000))
				using (timeout.Token.Register(() => client.Close())) {
					var bytes = new List<byte>();
					var one = new byte[1];
					bool headersDone = false;
					// Reads one byte at a time so nothing after the blank line is consumed. If
					// 8192 bytes arrive without CR LF CR LF, the connection is dropped without a
					// reply.
					while (bytes.Count < 8192) {
						if (await stream.ReadAsync(one, 0, 1, timeout.Token) == 0) return;
						bytes.Add(one[0]);
						int n = bytes.Count;
						if (n >= 4 && bytes[n-4] == 13 && bytes[n-3] == 10 && bytes[n-2] == 13 && bytes[n-1] == 10) {
							headersDone = true;
							break;
						}
					}
					if (!headersDone) return;
					var text = Encoding.ASCII.GetString(bytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
					var first = text[0].Split(' ');
					if (first.Length != 3) return;
					var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					foreach (var line in text) {
						int index = line.IndexOf(':');
						if (index <= 0) continue;
						string name = line.Substring(0, index);
						// A header name that repeats, compared without case, drops the connection
						// with no reply.
						if (headers.ContainsKey(name)) return;
						headers[name] = line.Substring(index + 1).Trim();
					}
					string body = "";
					// Only a POST whose Content-Length is between 0 and 256 has its body read.
					// Otherwise body stays empty.
					if (first[0] == "POST" && headers.TryGetValue("Content-Length", out string length) && int.TryParse(length, out int size) && size >= 0 && size <= 256) {
						var buffer = new byte[size];
						int offset = 0;
						while (offset < buffer.Length) {
							int received = await stream.ReadAsync(buffer, offset, buffer.Length - offset, timeout.Token);
							if (received == 0) return;
							offset += received;
						}
						body = Encoding.ASCII.GetString(buffer);
					}
					string origin;
					if (!headers.TryGetValue("Origin", out origin) || !AllowedOrigin(origin) ||
						!headers.TryGetValue("Host", out string host) || host != "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port) {
						await Reply(stream, 403, null, new { error = "This website cannot control the connector." });
					} else if (first[0] == "OPTIONS") {
						await Reply(stream, 200, origin, new { ok = true });
					} else if (first[0] == "GET" && first[1] == "/status") {
						await Reply(stream, 200, origin, new { version = 1, capability = capability, connection = status() });
					} else if (!(first[0] == "POST" && (first[1] == "/connect" || first[1] == "/disconnect") &&
					           headers.TryGetValue("X-IXVELIA-Control", out string token) && token == capability &&
					           headers.TryGetValue("Content-Type", out string mime) && mime == "application/json" &&
					           !headers.ContainsKey("Transfer-Encoding") && headers.TryGetValue("Content-Length", out string contentLength) &&
					           int.TryParse(contentLength, out int contentSize) && contentSize == 2)) {
						await Reply(stream, 403, origin, new { error = "Open the IXVELIA platform to control this connection." });
					} else if (body != "{}") {
						await Reply(stream, 400, origin, new { error = "Invalid request." });
					} else {
						// true means /connect and false means /disconnect. The 202 is sent after
						// change returns.
						change(first[1] == "/connect");
						await Reply(stream, 202, origin, new { accepted = true });
					}
				}
			} catch (Exception) { }
			finally { slots.Release(); }
		}

		private static async Task Reply(NetworkStream stream, int code, string origin, object value) {
			byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
			// The CORS headers echo the request's origin and are left out when origin is null.
			string cors = origin == null ? "" : "Access-Control-Allow-Origin: " + origin +
				"\r\nVary: Origin\r\n" +
				"Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
				"Access-Control-Allow-Headers: Content-Type, X-IXVELIA-Control\r\n" +
				"Access-Control-Allow-Private-Network: true\r\n";
			// The status text is "OK" for codes below 300 and "Rejected" otherwise. Content-Length
			// counts the UTF-8 bytes of the JSON.
			byte[] headers = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " " + (code < 300 ? "OK" : "Rejected") +
				"\r\nContent-Type: application/json\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n" +
				cors + "Content-Length: " + body.Length + "\r\n\r\n");
			await stream.WriteAsync(headers, 0, headers.Length);
			await stream.WriteAsync(body, 0, body.Length);
		}

		public static bool AllowedOrigin(string origin) {
			return origin == "https://ixvelia.com" || origin == "https://platform.ixvelia.com";
		}

		/// <summary>
		/// Stopping the listener makes the pending accept throw, which Run takes as the end of its
		/// loop.
		/// </summary>
		public void Dispose() { stopped = true; listener.Stop(); }
	}
}
