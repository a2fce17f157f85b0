using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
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
        /// The example's app, with a path that fails.
        /// </summary>
        private static Task App(IDictionary<string, object> environment)
        {
            switch ((string)environment["owin.RequestPath"])
            {
                case "/throw":
                    throw new InvalidOperationException("the app failed");
                default:
                    return Example.Program.App(environment);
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
                stream.ReadTimeout = 10000;
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                MemoryStream answer = new MemoryStream();
                stream.CopyTo(answer);
                return Encoding.UTF8.GetString(answer.ToArray());
            }
        }
    }

    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
