/*
 * A sample host for the TinyFox library. Main takes the port from the first argument and the web
 * root from assembly metadata, starts the service with App, blocks until Ctrl+C and then stops it.
 * App sends WebSocket upgrades to Echo, which returns each text message to the client, and answers
 * every other request that reaches it with Answer, which reports the method, path, query and body
 * as plain text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TinyFox;

namespace Example
{
    /// <summary>
    /// The library's caller: serves example/wwwroot and answers everything else from App.
    /// Usage: dotnet run --project example [port]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port;
            // A first argument that does not parse as an int is ignored, and the service keeps the
            // port it already has.
            if (args.Length > 0 && int.TryParse(args[0], out port))
            {
                TinyFoxService.Port = port;
            }
            // example/wwwroot, whose place the build records.
            foreach (AssemblyMetadataAttribute metadata in typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                // Only the metadata entry keyed WebRoot is used. If there are several, the last
                // one wins, because each overwrites WebRoot.
                if (metadata.Key == "WebRoot")
                {
                    TinyFoxService.WebRoot = metadata.Value;
                }
            }
            TinyFoxService.Start(App);

            ManualResetEvent interrupted = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the event stops Ctrl+C from ending the process at once, so control
                // returns to Main and Stop runs.
                e.Cancel = true;
                interrupted.Set();
            };
            // The main thread waits here while the server works on other threads.
            interrupted.WaitOne();
            TinyFoxService.Stop();
        }

        public static Task App(IDictionary<string, object> environment)
        {
            object accept;
            // HttpConnection adds websocket.Accept to the environment only for WebSocket upgrade
            // requests, so its presence selects the echo path.
            if (environment.TryGetValue("websocket.Accept", out accept))
            {
                // Accept is called with no options. Its callback starts Echo on the socket
                // environment and stores the Echo task in session, which App returns to the
                // server.
                Task session = null;
                ((Action<IDictionary<string, object>, Func<IDictionary<string, object>, Task>>)accept)(null, webSocket => session = Echo(webSocket));
                return session;
            }
            return Answer(environment);
        }

        /// <summary>
        /// Reads the whole body as UTF-8 before replying. The status stays at the server's default
        /// of 200, and the server adds Content-Length from the buffered response body.
        /// </summary>
        private static async Task Answer(IDictionary<string, object> environment)
        {
            string body;
            using (StreamReader reader = new StreamReader((Stream)environment["owin.RequestBody"], Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }
            string text = string.Format("method: {0}\npath: {1}\nquery: {2}\nbody: {3}\n",
                environment["owin.RequestMethod"], environment["owin.RequestPath"], environment["owin.RequestQueryString"], body);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            IDictionary<string, string[]> headers = (IDictionary<string, string[]>)environment["owin.ResponseHeaders"];
            headers["Content-Type"] = new string[] { "text/plain; charset=utf-8" };
            await ((Stream)environment["owin.ResponseBody"]).WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sends each text message back until the client closes.
        /// </summary>
        private static async Task Echo(IDictionary<string, object> webSocket)
        {
            // These are the OWIN WebSocket delegates. A receive gives (message type, end of
            // message, byte count).
            var receive = (Func<ArraySegment<byte>, CancellationToken, Task<Tuple<int, bool, int>>>)webSocket["websocket.ReceiveAsync"];
            var send = (Func<ArraySegment<byte>, int, bool, CancellationToken, Task>)webSocket["websocket.SendAsync"];
            var close = (Func<int, string, CancellationToken, Task>)webSocket["websocket.CloseAsync"];
            // One 64 KiB buffer is reused for every receive. Each echo is sent from it before the
            // next receive overwrites it.
            byte[] buffer = new byte[65536];
            while (true)
            {
                Tuple<int, bool, int> message = await receive(new ArraySegment<byte>(buffer), CancellationToken.None);
                // Type 8 is a close frame. The session answers with close status 1000 (normal
                // closure) and ends.
                if (message.Item1 == 8)
                {
                    await close(1000, "", CancellationToken.None);
                    return;
                }
                // Type 1 is text. Other types, such as binary (2), are received and dropped. The
                // echo keeps the received end-of-message flag, so a fragmented message goes back
                // in the same fragments.
                if (message.Item1 == 1)
                {
                    await send(new ArraySegment<byte>(buffer, 0, message.Item3), 1, message.Item2, CancellationToken.None);
                }
            }
        }
    }
}
