namespace TinyFox.OwinEngine
{
    using global::Connections;
    using global::Transport;

    using System;
    using System.IO;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// The files of the web root, which the server answers itself unless TinyFoxService.OwinOnly
    /// is set.
    /// </summary>
    internal static class StaticFiles
    {
        /// <summary>
        /// The full path of the file that the request path names under the web root; null when
        /// there is none or the path leads outside the web root.
        /// </summary>
        public static string Find(string path)
        {
            string root = ServerConfig.GetWebRootPath();
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }
            try
            {
                root = Path.GetFullPath(root);
                string full = Path.GetFullPath(Path.Combine(root, path.TrimStart('/', '\\')));
                string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
                return full.StartsWith(prefix, StringComparison.Ordinal) && File.Exists(full) ? full : null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// 200 with the file's type and length, the header bytes and then the file through
        /// ITransport.SendToAsync; only the header for HEAD. True when all of it went out.
        /// </summary>
        public static async Task<bool> SendAsync(ITransport transport, string file, bool headOnly, bool keepAlive)
        {
            long length = new FileInfo(file).Length;
            StringBuilder head = new StringBuilder();
            head.Append("HTTP/1.1 200 OK\r\n");
            head.AppendFormat("Content-Type: {0}\r\n", ContentType(file));
            head.AppendFormat("Content-Length: {0}\r\n", length);
            HttpConnection.AppendServerHeaders(head, null, keepAlive);
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            if (headOnly)
            {
                return await transport.WriteAsync(headBytes, 0, headBytes.Length);
            }
            return await transport.SendToAsync(headBytes, 0, headBytes.Length, file, 0, (int)length);
        }

        public static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".htm":
                case ".html": return "text/html";
                case ".css": return "text/css";
                case ".js": return "application/javascript";
                case ".json": return "application/json";
                case ".xml": return "text/xml";
                case ".txt": return "text/plain";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".svg": return "image/svg+xml";
                case ".ico": return "image/x-icon";
                default: return "application/octet-stream";
            }
        }
    }
}
