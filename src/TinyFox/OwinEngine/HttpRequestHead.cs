namespace TinyFox.OwinEngine
{
    using System;

    /// <summary>
    /// The request line and headers of one request.
    /// </summary>
    internal sealed class HttpRequestHead
    {
        public string Method;
        public string Path;
        public string QueryString;
        public string Protocol;
        public HeaderDictionary Headers;
        public long ContentLength;
        public bool KeepAlive;
        public bool ExpectsContinue;
        public bool IsWebSocket;

        /// <summary>
        /// head is everything before the blank line. Null when the request line, a header or
        /// Content-Length does not parse.
        /// </summary>
        public static HttpRequestHead Parse(string head)
        {
            // An empty head still gives one empty line, so the request-line check below returns
            // null instead of indexing past the array.
            string[] lines = head.Split("\r\n");
            string[] requestLine = lines[0].Split(' ');
            // Only origin-form targets starting with "/" pass, and an empty method from a leading
            // space is rejected.
            if (requestLine.Length != 3 || requestLine[0].Length == 0 || !requestLine[1].StartsWith("/")
                || !requestLine[2].StartsWith("HTTP/", StringComparison.Ordinal))
            {
                return null;
            }
            HttpRequestHead request = new HttpRequestHead();
            request.Method = requestLine[0];
            request.Protocol = requestLine[2];
            string target = requestLine[1];
            int question = target.IndexOf('?');
            // Only the path is unescaped. For example, "/a%20b?x=%20" gives Path "/a b" and
            // QueryString "x=%20".
            request.QueryString = question < 0 ? "" : target.Substring(question + 1);
            request.Path = Uri.UnescapeDataString(question < 0 ? target : target.Substring(0, question));

            request.Headers = new HeaderDictionary();
            for (int index = 1; index < lines.Length; index++)
            {
                int colon = lines[index].IndexOf(':');
                // A result below 1 means the line has no colon or starts with one, leaving an
                // empty name; either way the whole head is refused.
                if (colon < 1)
                {
                    return null;
                }
                string name = lines[index].Substring(0, colon).Trim();
                string value = lines[index].Substring(colon + 1).Trim();
                string[] values;
                // A repeated name appends in arrival order, so "Accept: a" then "Accept: b" gives
                // ["a", "b"].
                if (request.Headers.TryGetValue(name, out values))
                {
                    Array.Resize(ref values, values.Length + 1);
                    values[values.Length - 1] = value;
                    request.Headers[name] = values;
                }
                else
                {
                    request.Headers.Add(name, new string[] { value });
                }
            }

            string[] contentLength;
            // Only the first Content-Length value is checked. Without the header ContentLength
            // stays 0.
            if (request.Headers.TryGetValue("Content-Length", out contentLength)
                && (!long.TryParse(contentLength[0], out request.ContentLength) || request.ContentLength < 0))
            {
                return null;
            }
            // HTTP/1.1 keeps the connection unless "close" is listed; any other protocol keeps it
            // only with an explicit "keep-alive".
            request.KeepAlive = request.Protocol == "HTTP/1.1"
                ? !HasToken(request.Headers, "Connection", "close")
                : HasToken(request.Headers, "Connection", "keep-alive");
            // 100-continue is ignored when no body is announced.
            request.ExpectsContinue = request.ContentLength > 0 && HasToken(request.Headers, "Expect", "100-continue");
            // The Upgrade token alone is not enough; the key header must also be present.
            request.IsWebSocket = HasToken(request.Headers, "Upgrade", "websocket") && request.Headers.ContainsKey("Sec-WebSocket-Key");
            return request;
        }

        /// <summary>
        /// Whether a value of the header, a comma-separated list, holds token (any case).
        /// </summary>
        public static bool HasToken(HeaderDictionary headers, string name, string token)
        {
            string[] values;
            if (!headers.TryGetValue(name, out values))
            {
                return false;
            }
            foreach (string value in values)
            {
                foreach (string item in value.Split(','))
                {
                    // Items are trimmed and compared without case, so "Keep-Alive , Upgrade" holds
                    // "upgrade".
                    if (string.Equals(item.Trim(), token, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
