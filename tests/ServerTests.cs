/*
 * Integration tests that drive a running server from a shared fixture, over HttpClient,
 * ClientWebSocket and raw TCP with hand-written requests and WebSocket frames. Each test checks
 * the bytes or the response the server sends back. The app behind the server echoes the method,
 * path, query and body, so many asserts compare against that echo to tell app answers from static
 * files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Connections;
using Xunit;

namespace TinyFox.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, which matters because one test changes a
    /// static flag on TinyFoxService.
    /// </summary>
    [Collection("server")]
    public sealed class ServerTests
    {
        private readonly ServerFixture server;
        private readonly HttpClient client;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
            // xUnit builds a new instance for each test, so each test gets its own client pointed
            // at the fixture's port.
            this.client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + server.Port) };
        }

        [Fact]
        public async Task TheAppAnswersARequest()
        {
            HttpResponseMessage response = await this.client.GetAsync("/hello?x=1");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The query is echoed without its leading question mark, and a GET with no body echoes
            // an empty body line.
            Assert.Equal("method: GET\npath: /hello\nquery: x=1\nbody: \n", await response.Content.ReadAsStringAsync());
            Assert.Equal("Quarino/6.4.0", string.Join(",", response.Headers.GetValues("Server")));
        }

        [Fact]
        public void TwoRequestsShareOneConnection()
        {
            // Both requests go out in one write. Content-Length 3 makes the server take exactly
            // abc as the first body, so the second request must start right after it. Connection:
            // close on the second lets the server end the connection after answering.
            string answer = this.server.Exchange(
                "POST /first HTTP/1.1\r\nHost: x\r\nContent-Length: 3\r\n\r\nabc" +
                "GET /second HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n");

            Assert.Contains("path: /first\nquery: \nbody: abc\n", answer);
            Assert.Contains("path: /second\n", answer);
            Assert.Contains("Connection: keep-alive", answer);
            // The response to the closing request must come last.
            Assert.EndsWith("body: \n", answer);
        }

        [Fact]
        public async Task AFileOfTheWebRootIsServed()
        {
            HttpResponseMessage response = await this.client.GetAsync("/index.html");
            HttpResponseMessage head = await this.client.SendAsync(new HttpRequestMessage(HttpMethod.Head, "/index.html"));

            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("<html><body>tests</body></html>", await response.Content.ReadAsStringAsync());
            // HEAD reports the 31-byte length of the file but sends no body.
            Assert.Equal(31, head.Content.Headers.ContentLength);
            Assert.Empty(await head.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public void NoFileOutsideTheWebRootIsSent()
        {
            string climbing = this.server.Exchange("GET /../secret.txt HTTP/1.1\r\nConnection: close\r\n\r\n");

            // A path that climbs above the root is not served as a file and falls through to the
            // app, which echoes it.
            Assert.DoesNotContain("outside the web root", climbing);
            Assert.Contains("method: GET\npath: /../secret.txt", climbing);
        }

        [Fact]
        public async Task WithOwinOnlyTheAppAnswersForTheFiles()
        {
            TinyFoxService.OwinOnly = true;
            try
            {
                HttpResponseMessage response = await this.client.GetAsync("/index.html");

                Assert.Equal("method: GET\npath: /index.html\nquery: \nbody: \n", await response.Content.ReadAsStringAsync());
            }
            finally
            {
                // The flag is reset in finally so a failed assert cannot leave later tests without
                // file serving.
                TinyFoxService.OwinOnly = false;
            }
        }

        [Fact]
        public async Task AWebSocketEchoesTextUntilTheClientCloses()
        {
            using (ClientWebSocket socket = new ClientWebSocket())
            {
                await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + this.server.Port + "/ws"), CancellationToken.None);
                byte[] buffer = new byte[1024];
                // The 300-character message is longer than 125 bytes, so its frame needs the
                // extended length field, while hello fits the short form.
                foreach (string text in new[] { "hello", new string('x', 300) })
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);

                    Assert.Equal(text, Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
        }

        private static readonly byte[] NormalClosure = { 0x88, 2, 0x03, 0xE8 };

        [Fact]
        public void APingIsAnsweredWithItsPongAndTheNextMessageStillArrives()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", this.server.Port))
            {
                NetworkStream stream = this.server.OpenWebSocket(client, "/ws");
                // A ping and a text frame go out in one write, so the server must send the pong
                // before the echoed text.
                stream.Write(FrameReaderTests.MaskedFrame(9, Encoding.ASCII.GetBytes("p")).Concat(FrameReaderTests.MaskedFrame(1, Encoding.ASCII.GetBytes("hi"))).ToArray());
                byte[] answer = new byte[7];
                stream.ReadExactly(answer);

                // Frames from the server are not masked, so the expected bytes can be written out
                // literally.
                Assert.Equal(new byte[] { 0x8A, 1, (byte)'p', 0x81, 2, (byte)'h', (byte)'i' }, answer);
            }
        }

        [Fact]
        public void AReceiveWaitingWhenTheAppClosesEndsAndTheConnectionCloses()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", this.server.Port))
            {
                // On this path the app closes the socket while a receive is waiting, so the close
                // frame arrives before the test sends anything.
                NetworkStream stream = this.server.OpenWebSocket(client, "/ws-close");
                byte[] closing = new byte[4];
                stream.ReadExactly(closing);
                Assert.Equal(NormalClosure, closing);
                // The client answers with its own empty close frame, after which the server must
                // close with no further bytes.
                stream.Write(FrameReaderTests.MaskedFrame(8, new byte[0]));

                Assert.Empty(ServerFixture.ReadToEnd(stream));
            }
        }

        [Theory]
        [InlineData("/ws-receive-cancelled", "")]
        [InlineData("/ws-send-cancelled", "\x81\x02hi")]
        public void ACancelledReceiveOrSendClosesTheWebSocketAndEnds(string path, string sentFirst)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", this.server.Port))
            {
                NetworkStream stream = this.server.OpenWebSocket(client, path);
                stream.Write(FrameReaderTests.MaskedFrame(1, Encoding.ASCII.GetBytes("hi")));

                // Latin1 turns each character into one byte of the same value, so the escaped
                // frame header survives, where UTF-8 would split the 0x81 character into two
                // bytes.
                Assert.Equal(Encoding.Latin1.GetBytes(sentFirst).Concat(NormalClosure), ServerFixture.ReadToEnd(stream));
            }
        }

        [Fact]
        public async Task AFailingAppGives500()
        {
            HttpResponseMessage response = await this.client.GetAsync("/throw");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        }

        [Fact]
        public void AMalformedRequestGives400AndCloses()
        {
            // A valid request follows the garbage. The server must answer 400 and close without
            // handing the second request to the app.
            string answer = this.server.Exchange("GARBAGE\r\n\r\nGET / HTTP/1.1\r\n\r\n");

            Assert.StartsWith("HTTP/1.1 400 Bad Request\r\n", answer);
            Assert.Contains("Connection: close", answer);
            Assert.DoesNotContain("method:", answer);
        }

        [Fact]
        public void AnAssemblyUnderTheWebRootsBinLoadsByName()
        {
            Assembly plugin = Assembly.Load(ServerFixture.PluginName);

            // The assert checks that loading by name resolved to the DLL under the web root's bin
            // folder.
            Assert.Equal(Path.Combine(this.server.WebRoot, "bin", ServerFixture.PluginName + ".dll"), plugin.Location);
            Assert.NotNull(plugin.GetType(ServerFixture.PluginName + ".Marker"));
        }
    }
}
