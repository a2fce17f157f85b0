using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TinyFox;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TinyFox.Tests
{
    /// <summary>
    /// Starts TinyFoxService once, as the example does, on a free port with a web root of its
    /// own: index.html, and bin/ holding an assembly that nothing references.
    /// </summary>
    public sealed class ServerFixture
    {
        public const string PluginName = "TinyFoxTestPlugin";

        public ServerFixture()
        {
            this.WebRoot = Path.Combine(Path.GetTempPath(), "tinyfox-tests-" + Guid.NewGuid().ToString("N"), "wwwroot");
            Directory.CreateDirectory(Path.Combine(this.WebRoot, "bin"));
            File.WriteAllText(Path.Combine(this.WebRoot, "index.html"), "<html><body>tests</body></html>");
            File.WriteAllText(Path.Combine(this.WebRoot, "..", "secret.txt"), "outside the web root");
            WritePlugin(Path.Combine(this.WebRoot, "bin", PluginName + ".dll"));

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            TinyFoxService.Port = this.Port;
            TinyFoxService.WebRoot = this.WebRoot;
            TinyFoxService.Start(App);
        }

        public string WebRoot { get; private set; }

        public int Port { get; private set; }

        /// <summary>
        /// The example's app, with a path that fails and WebSocket sessions of its own.
        /// </summary>
        private static Task App(IDictionary<string, object> environment)
        {
            string path = (string)environment["owin.RequestPath"];
            switch (path)
            {
                case "/throw":
                    throw new InvalidOperationException("the app failed");
                case "/ws-close":
                case "/ws-receive-cancelled":
                case "/ws-send-cancelled":
                    Task session = null;
                    ((Action<IDictionary<string, object>, Func<IDictionary<string, object>, Task>>)environment["websocket.Accept"])(null, webSocket => session = Session(webSocket, path));
                    return session;
                default:
                    return Example.Program.App(environment);
            }
        }

        /// <summary>
        /// /ws-close closes while a receive waits; the other two receive or send the client's
        /// first message with a cancelled token.
        /// </summary>
        private static async Task Session(IDictionary<string, object> webSocket, string path)
        {
            var receive = (Func<ArraySegment<byte>, CancellationToken, Task<Tuple<int, bool, int>>>)webSocket["websocket.ReceiveAsync"];
            var send = (Func<ArraySegment<byte>, int, bool, CancellationToken, Task>)webSocket["websocket.SendAsync"];
            var close = (Func<int, string, CancellationToken, Task>)webSocket["websocket.CloseAsync"];
            ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[1024]);
            CancellationToken cancelled = new CancellationToken(true);
            if (path == "/ws-close")
            {
                Task waiting = receive(buffer, CancellationToken.None);
                await close(1000, "", CancellationToken.None);
                await waiting;
            }
            else if (path == "/ws-receive-cancelled")
            {
                await receive(buffer, cancelled);
            }
            else
            {
                Tuple<int, bool, int> message = await receive(buffer, CancellationToken.None);
                await send(new ArraySegment<byte>(buffer.Array, 0, message.Item3), 1, true, cancelled);
            }
        }

        private static void WritePlugin(string path)
        {
            PersistedAssemblyBuilder assembly = new PersistedAssemblyBuilder(new AssemblyName(PluginName), typeof(object).Assembly);
            ModuleBuilder module = assembly.DefineDynamicModule(PluginName);
            module.DefineType(PluginName + ".Marker", TypeAttributes.Public | TypeAttributes.Class).CreateType();
            assembly.Save(path);
        }

        /// <summary>
        /// Sends raw bytes on a new connection and reads until the server closes it.
        /// </summary>
        public string Exchange(string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", this.Port))
            {
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                return Encoding.UTF8.GetString(ReadToEnd(stream));
            }
        }

        /// <summary>
        /// Reads until the server closes; a wait of 10 s for the next byte throws.
        /// </summary>
        public static byte[] ReadToEnd(NetworkStream stream)
        {
            stream.ReadTimeout = 10000;
            MemoryStream answer = new MemoryStream();
            stream.CopyTo(answer);
            return answer.ToArray();
        }

        /// <summary>
        /// Asks for a WebSocket on path and reads the answer's head, which must be a 101.
        /// </summary>
        public NetworkStream OpenWebSocket(TcpClient client, string path)
        {
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 10000;
            byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: x\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
            stream.Write(request, 0, request.Length);
            string head = "";
            int next;
            while (!head.EndsWith("\r\n\r\n") && (next = stream.ReadByte()) >= 0)
            {
                head += (char)next;
            }
            Assert.StartsWith("HTTP/1.1 101 ", head);
            return stream;
        }
    }

    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
