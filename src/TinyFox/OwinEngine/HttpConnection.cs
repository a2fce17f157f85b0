/*
 * Runs the HTTP/1.1 request loop for one accepted transport. RunAsync calls ServeRequestAsync
 * until it returns false, then disconnects. In each round, ReadHeadAsync finds the blank line in a
 * growable buffer whose unused bytes lie between start and end, and the head is parsed. The
 * request then goes to StaticFiles when it is a GET or HEAD for a file that exists, or otherwise
 * to the OWIN app through CallAppAsync. CallAppAsync buffers the whole response and sends the head
 * and body in one write. Bytes left past the head reach the body and WebSocket streams through
 * ReadAsync.
 */
namespace TinyFox.OwinEngine
{
    using global::Connections;
    using global::Transport;

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// One accepted connection. Reads request heads, answers each from the web root or from the
    /// OWIN app, until the client closes, asks to close, or a read times out.
    /// </summary>
    internal sealed class HttpConnection
    {
        /// <summary>
        /// The CRLF CRLF that ends a head. Its 4-byte length is used both to trim the head and to
        /// step past it.
        /// </summary>
        private static readonly byte[] HeadEnd = Encoding.ASCII.GetBytes("\r\n\r\n");

        private readonly ITransport transport;

        /// <summary>
        /// Bytes read from the transport and not yet used lie between start and end.
        /// </summary>
        private byte[] buffer = new byte[8192];
        /// <summary>
        /// ReadHeadAsync resets both indexes when it compacts the buffer. Otherwise they only grow
        /// within one buffer.
        /// </summary>
        private int start;
        private int end;

        public HttpConnection(ITransport transport)
        {
            this.transport = transport;
        }

        /// <summary>
        /// Exposed so ConnectionStream can write straight to the transport.
        /// </summary>
        public ITransport Transport
        {
            get { return this.transport; }
        }

        public async Task RunAsync()
        {
            try
            {
                // The loop body is empty. Each call serves one request, and its bool decides
                // whether to read another.
                while (await this.ServeRequestAsync())
                {
                }
            }
            catch (Exception error)
            {
                // An exception ends only this connection. It is logged with the client's address
                // and port, and the disconnect below still runs.
                Console.WriteLine("* TinyFox: connection {0}:{1} closed on error: {2}", this.transport.Address, this.transport.Port, error.Message);
            }
            // Reached on every path: a normal end, an error, or the end of a WebSocket session.
            this.transport.Disconnect();
        }

        /// <summary>
        /// Bytes already read past the head come first, then one read of the transport, whose 0
        /// (the idle timeout) and -1 (the peer has gone) are passed on.
        /// </summary>
        public Task<int> ReadAsync(byte[] destination, int offset, int count)
        {
            // Buffered bytes are served first and are never mixed with a socket read in the same
            // call, so a call can return fewer bytes than asked. For example, 10 buffered bytes
            // and a count of 4096 give 10, and the next call reads the transport.
            if (this.end > this.start)
            {
                int length = Math.Min(count, this.end - this.start);
                Buffer.BlockCopy(this.buffer, this.start, destination, offset, length);
                this.start += length;
                return Task.FromResult(length);
            }
            return this.transport.ReadAsync(destination, offset, count);
        }

        /// <summary>
        /// Serves one request; true when the connection stays open for the next.
        /// </summary>
        private async Task<bool> ServeRequestAsync()
        {
            // 0 means the connection ended or timed out before a full head arrived. The loop stops
            // without sending an answer.
            int headLength = await this.ReadHeadAsync();
            if (headLength == 0)
            {
                return false;
            }
            // Latin-1 maps each byte to one char, so the head text keeps every byte. The trailing
            // blank line is cut off before parsing.
            HttpRequestHead request = HttpRequestHead.Parse(Encoding.Latin1.GetString(this.buffer, this.start, headLength - HeadEnd.Length));
            // A head that does not parse gets a 400, and the connection closes.
            if (request == null)
            {
                await this.WriteStatusAsync(400);
                return false;
            }
            // Moved only after parsing, so the first body bytes now lie at start, where
            // RequestBodyStream reads them through ReadAsync.
            this.start += headLength;

            // For Expect: 100-continue, the interim answer goes out before the body is read. A
            // failed write ends the connection.
            if (request.ExpectsContinue)
            {
                byte[] interim = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                if (!await this.transport.WriteAsync(interim, 0, interim.Length))
                {
                    return false;
                }
            }

            RequestBodyStream body = new RequestBodyStream(this, request.ContentLength);
            bool keepAlive = request.KeepAlive;
            // Static files are tried only for GET and HEAD, and only when OwinOnly is off. A null
            // from Find, or any other method, goes to the app.
            string file = ServerConfig.OwinOnly || (request.Method != "GET" && request.Method != "HEAD") ? null : StaticFiles.Find(request.Path);
            if (file != null)
            {
                // SendAsync's result can lower keep-alive but never raise it.
                keepAlive &= await StaticFiles.SendAsync(this.transport, file, request.Method == "HEAD", keepAlive);
            }
            else
            {
                // null means the app took the connection for a WebSocket, true means the answer
                // went out and allows keep-alive, and false means the connection should close.
                bool? answered = await this.CallAppAsync(request, body);
                if (answered == null)
                {
                    // The app accepted a WebSocket: it has had the connection to itself.
                    return false;
                }
                keepAlive &= answered.Value;
            }
            // Keep-alive also needs SkipAsync on the body to return true before the next head is
            // read.
            return keepAlive && await body.SkipAsync();
        }

        /// <summary>
        /// The length of the head, its blank line included, at start; 0 when the connection ends
        /// first.
        /// </summary>
        private async Task<int> ReadHeadAsync()
        {
            // The point where the terminator search resumes. It starts at start and later moves
            // forward, so each byte is searched only about once.
            int searched = this.start;
            while (true)
            {
                int found = this.buffer.AsSpan(searched, this.end - searched).IndexOf(HeadEnd);
                if (found >= 0)
                {
                    // The length from start through the blank line. For example, start 0 with the
                    // terminator found 96 bytes after searched 0 gives 0 + 96 + 4 - 0 = 100.
                    return searched + found + HeadEnd.Length - this.start;
                }
                // The next search starts 3 bytes before end, so a terminator split across two
                // reads is still found. For example, end 50 gives 47.
                searched = Math.Max(this.start, this.end - HeadEnd.Length + 1);
                // Compaction happens only when the buffer is full. Otherwise the next read simply
                // goes after end.
                if (this.end == this.buffer.Length)
                {
                    // Moves the unread bytes to the front, growing the buffer when they fill it.
                    byte[] target = this.end - this.start > this.buffer.Length / 2 ? new byte[this.buffer.Length * 2] : this.buffer;
                    // For an 8192-byte buffer with start 5000, the 3192 unread bytes fit in half,
                    // so they move to the front of the same buffer and end becomes 3192. With
                    // start 1000, the 7192 unread bytes exceed 4096 and go to a new 16384-byte
                    // buffer.
                    Buffer.BlockCopy(this.buffer, this.start, target, 0, this.end - this.start);
                    // searched, end and start shift by the same amount, so they still point at the
                    // same bytes.
                    searched -= this.start;
                    this.end -= this.start;
                    this.start = 0;
                    this.buffer = target;
                }
                // Compaction either frees at least half the buffer or doubles it, so the read
                // length is never 0.
                int read = await this.transport.ReadAsync(this.buffer, this.end, this.buffer.Length - this.end);
                // Both 0 (idle timeout) and -1 (peer gone) end the connection, even when part of a
                // head is already buffered.
                if (read <= 0)
                {
                    return 0;
                }
                this.end += read;
            }
        }

        /// <summary>
        /// Runs the app off the threads that complete socket waits and writes its answer. True
        /// when the answer went out and allows keep-alive; null when the app accepted a WebSocket.
        /// </summary>
        private async Task<bool?> CallAppAsync(HttpRequestHead request, RequestBodyStream body)
        {
            // The app writes into memory, so the full length is known before any header is sent
            // and Content-Length can be added.
            MemoryStream responseBody = new MemoryStream();
            HeaderDictionary responseHeaders = new HeaderDictionary();
            // Ordinal keys make OWIN names match case-sensitively.
            Dictionary<string, object> environment = new Dictionary<string, object>(StringComparer.Ordinal);
            environment["owin.Version"] = "1.0";
            environment["owin.CallCancelled"] = CancellationToken.None;
            environment["owin.RequestMethod"] = request.Method;
            environment["owin.RequestScheme"] = this.transport.Enabled ? "https" : "http";
            environment["owin.RequestPathBase"] = "";
            environment["owin.RequestPath"] = request.Path;
            environment["owin.RequestQueryString"] = request.QueryString;
            environment["owin.RequestProtocol"] = request.Protocol;
            environment["owin.RequestHeaders"] = request.Headers;
            environment["owin.RequestBody"] = body;
            environment["owin.ResponseHeaders"] = responseHeaders;
            environment["owin.ResponseBody"] = responseBody;
            // Stays 200 unless the app replaces it.
            environment["owin.ResponseStatusCode"] = 200;
            environment["server.RemoteIpAddress"] = this.transport.Address;
            environment["server.RemotePort"] = this.transport.Port.ToString();
            environment["server.LocalIpAddress"] = this.transport.Host;
            environment["server.LocalPort"] = this.transport.Timeout.ToString();

            // Set by the wrapper below when the app calls websocket.Accept. After that, no HTTP
            // answer is written here, and ServeRequestAsync ends the HTTP loop.
            bool accepted = false;
            if (request.IsWebSocket)
            {
                // Both streams read and write the same connection, so bytes already buffered past
                // the head reach the WebSocket first.
                WebSocketConnection webSocket = new WebSocketConnection(new ConnectionStream(this), new ConnectionStream(this), request.Headers);
                Action<IDictionary<string, object>, Func<IDictionary<string, object>, Task>> accept = webSocket.GetAppHandler();
                environment["websocket.Accept"] = new Action<IDictionary<string, object>, Func<IDictionary<string, object>, Task>>((options, callback) =>
                {
                    accepted = true;
                    accept(options, callback);
                });
            }

            Func<IDictionary<string, object>, Task> app = ServerConfig.GetRequestHandler();
            try
            {
                // Task.Run keeps the app off the thread that completed the socket read. The await
                // also waits for the Task the app returns.
                await Task.Run(() => app(environment));
            }
            catch (Exception error)
            {
                // Once a WebSocket has been accepted, an app failure is not answered with 500 and
                // is not logged here.
                if (accepted)
                {
                    return null;
                }
                Console.WriteLine("* TinyFox: the app failed on {0} {1}: {2}", request.Method, request.Path, error);
                await this.WriteStatusAsync(500);
                return false;
            }
            if (accepted)
            {
                return null;
            }

            object statusCode;
            object reasonPhrase;
            // A missing or non-int status falls back to 200. The reason phrase is used only when
            // it is a string.
            int status = environment.TryGetValue("owin.ResponseStatusCode", out statusCode) && statusCode is int ? (int)statusCode : 200;
            environment.TryGetValue("owin.ResponseReasonPhrase", out reasonPhrase);
            // The app can turn keep-alive off with a Connection header holding the close token. It
            // can never turn keep-alive on for a request that did not allow it.
            bool keepAlive = request.KeepAlive && !HttpRequestHead.HasToken(responseHeaders, "Connection", "close");
            byte[] content = responseBody.ToArray();
            StringBuilder head = new StringBuilder();
            head.AppendFormat("HTTP/1.1 {0} {1}\r\n", status, reasonPhrase as string ?? ReasonPhrase(status));
            // Each value of a header gets its own line. For example, two Set-Cookie values give
            // two Set-Cookie lines.
            foreach (KeyValuePair<string, string[]> header in responseHeaders)
            {
                foreach (string value in header.Value)
                {
                    head.AppendFormat("{0}: {1}\r\n", header.Key, value);
                }
            }
            // A Content-Length set by the app is written as the app gave it. Otherwise the
            // buffered length is added.
            if (!responseHeaders.ContainsKey("Content-Length"))
            {
                head.AppendFormat("Content-Length: {0}\r\n", content.Length);
            }
            AppendServerHeaders(head, responseHeaders, keepAlive);
            byte[] headBytes = Encoding.Latin1.GetBytes(head.ToString());
            // HEAD keeps the Content-Length of the body the app wrote but sends no body bytes. For
            // example, 5 bytes written give Content-Length: 5 and an answer that is only a head.
            int bodyLength = request.Method == "HEAD" ? 0 : content.Length;
            byte[] answer = new byte[headBytes.Length + bodyLength];
            Buffer.BlockCopy(headBytes, 0, answer, 0, headBytes.Length);
            Buffer.BlockCopy(content, 0, answer, headBytes.Length, bodyLength);
            // Head and body go out in one write. Keep-alive needs both a successful write and the
            // flag.
            return await this.transport.WriteAsync(answer, 0, answer.Length) && keepAlive;
        }

        /// <summary>
        /// Server, Date and Connection, each unless the app set it.
        /// </summary>
        internal static void AppendServerHeaders(StringBuilder head, HeaderDictionary responseHeaders, bool keepAlive)
        {
            // responseHeaders is null for the server's own answers, which then get all three
            // headers.
            if (responseHeaders == null || !responseHeaders.ContainsKey("Server"))
            {
                head.AppendFormat("Server: {0}\r\n", ServerConfig.ServerIdentity);
            }
            if (responseHeaders == null || !responseHeaders.ContainsKey("Date"))
            {
                // The r format gives the RFC 1123 form in UTC that HTTP dates use.
                head.AppendFormat("Date: {0}\r\n", DateTime.UtcNow.ToString("r"));
            }
            if (responseHeaders == null || !responseHeaders.ContainsKey("Connection"))
            {
                // Written only when the app did not set Connection. A false keepAlive gives close.
                head.AppendFormat("Connection: {0}\r\n", keepAlive ? "keep-alive" : "close");
            }
            // The blank line that ends the head. Only the body may follow it.
            head.Append("\r\n");
        }

        /// <summary>
        /// An answer of the server's own with no body, after which the connection closes.
        /// </summary>
        private async Task WriteStatusAsync(int status)
        {
            StringBuilder head = new StringBuilder();
            // Content-Length 0 tells the client that the answer has no body.
            head.AppendFormat("HTTP/1.1 {0} {1}\r\nContent-Length: 0\r\n", status, ReasonPhrase(status));
            // Null headers add Server, Date and Connection: close.
            AppendServerHeaders(head, null, false);
            byte[] bytes = Encoding.ASCII.GetBytes(head.ToString());
            // The write's result is ignored, because both callers end the connection afterwards.
            await this.transport.WriteAsync(bytes, 0, bytes.Length);
        }

        internal static string ReasonPhrase(int status)
        {
            // An unlisted status gives an empty phrase. For example, 418 yields the status line
            // HTTP/1.1 418 followed by a space.
            switch (status)
            {
                case 200: return "OK";
                case 201: return "Created";
                case 204: return "No Content";
                case 301: return "Moved Permanently";
                case 302: return "Found";
                case 304: return "Not Modified";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 500: return "Internal Server Error";
                case 503: return "Service Unavailable";
                default: return "";
            }
        }
    }
}
