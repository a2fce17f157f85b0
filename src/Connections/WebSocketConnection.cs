/*
 * Serves one upgraded WebSocket connection over a pair of streams. WebSocketConnection writes the
 * handshake reply in Accept, then gives the application a dictionary of send, receive and close
 * delegates. Each receive either takes a frame already queued in FrameReader or starts an
 * asynchronous read. FrameReader turns the read bytes into frames and holds partial data until the
 * rest arrives. Sends pass through one semaphore so a single write is in flight, and after the
 * application's task succeeds a timer pings the peer when reads go idle; the closed flag and the
 * state field (0 open, 1 closed) stop reads, writes and pings once the connection is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Connections {
    /// <summary>
    /// WebSocket 接收数据解析类
    /// </summary>
    internal class FrameReader {
        /// <summary>
        /// Serializes calls to ReceiveBytes, including its recursive call for the bytes left after
        /// a frame; the lock is re-entrant on the same thread.
        /// </summary>
        public object syncLock = new object();
        /// <summary>
        /// Completed frames waiting for a reader; DequeueFrame takes them in arrival order.
        /// </summary>
        private readonly Queue<FrameReader.Frame> frames = new Queue<FrameReader.Frame>();
        /// <summary>
        /// Bytes of an incomplete frame, kept until more data arrives. pendingLength counts the
        /// used part, since the array can be larger after it grows.
        /// </summary>
        private byte[] pending;
        private int pendingLength;
        /// <summary>
        /// Sticky error flags: nothing here ever clears them, and the connection reads them to
        /// close with the matching status.
        /// </summary>
        private bool invalidFrame;
        private bool oversized;

        /// <summary>
        /// Returns null rather than throwing when no frame is queued.
        /// </summary>
        public FrameReader.Frame DequeueFrame() {
            lock (this.frames) {
                return this.frames.Count >= 1 ? this.frames.Dequeue() : (FrameReader.Frame)null;
            }
        }

        public int QueuedFrameCount() {
            lock (this.frames) {
                return this.frames.Count;
            }
        }

        public bool IsInvalidFrame() {
            return this.invalidFrame;
        }

        private void SetInvalidFrame(bool value) {
            this.invalidFrame = value;
        }

        public bool IsOversized() {
            return this.oversized;
        }

        private void SetOversized(bool value) {
            this.oversized = value;
        }

        public void ReceiveBytes(byte[] buffer, int offset, int count) {
            lock (this.syncLock) {
                this.ParseFrames(buffer, offset, count);
            }
        }

        /// <summary>
        /// Parses frames from buffer[offset..offset+count). When a partial frame is pending, the
        /// new bytes are appended and parsing restarts from the start of the pending data, so a
        /// header split across reads is read again whole. Each branch that lacks bytes saves the
        /// whole input as pending and returns. A complete frame is unmasked and queued unless it is
        /// a pong, and any bytes after it are parsed by a recursive call.
        /// </summary>
        public void ParseFrames(byte[] buffer, int offset, int count) {
            if (count < 1)
                return;
            if (this.pending != null) {
                this.AppendPending(buffer, offset, count);
                buffer = this.pending;
                offset = 0;
                count = this.pendingLength;
            }
            // A single byte cannot hold a header, so it is kept. The exception is a lone byte
            // whose low four bits are 8 (close), which is taken as a close frame with an empty
            // payload.
            if (count < 2) {
                if (((int)buffer[offset] & 15) == 8) {
                    this.ReleasePending();
                    this.frames.Enqueue(new FrameReader.Frame() {
                        Payload = new byte[0],
                        IsFinal = true,
                        Opcode = 8,
                        PayloadLength = 0
                    });
                } else
                    this.AppendPending(buffer, offset, count);
            } else if (count > 104857600) {
                // More than 104857600 bytes (100 MiB) of unconsumed input, pending data included,
                // marks the reader oversized and drops the buffer.
                this.ReleasePending();
                this.SetOversized(true);
                Console.WriteLine("WebSocket Error: Recvive Data Too Long, Size={0} bytes", (object)count);
            } else {
                int index = offset;
                // The high nibble holds FIN and the three reserved bits. Only 0x8 (final) or 0x0
                // (more to come) is accepted, so any reserved bit makes the frame invalid.
                int highNibble = ((int)buffer[index] >> 4 & 15);
                if (highNibble != 8 && highNibble != 0) {
                    Console.WriteLine("WebSocket: First byte illegal. Byte:{0}", (object)highNibble);
                    Console.WriteLine("bytes count:{0}, offset:{1}, first 4byte value:{2}", (object)count, (object)offset, (object)highNibble);
                    this.ReleasePending();
                    this.SetInvalidFrame(true);
                } else {
                    bool isFinal = highNibble == 8;
                    int opcode = (int)buffer[index] & 15;
                    ++index;
                    // In the second byte, the top bit is the mask flag and the low seven bits are
                    // the length code. Codes 0 to 125 are the length itself, 126 means a 16-bit
                    // length follows and 127 a 64-bit one; for example, 0x85 is a masked 5-byte
                    // payload.
                    bool isMasked = (int)buffer[index] >> 7 > 0;
                    ushort lengthCode = (ushort)((uint)buffer[index] & (uint)sbyte.MaxValue);
                    ++index;
                    ulong payloadLength = 0;
                    if (lengthCode < (ushort)126)
                        payloadLength = (ulong)lengthCode;
                    else if (lengthCode == (ushort)126) {
                        if (FrameReader.Remaining(offset, count, index) < 2) {
                            this.AppendPending(buffer, offset, count);
                            return;
                        }
                        // Big-endian 16-bit length; for example, 0x01 0x2C gives 300.
                        payloadLength = (ulong)((int)buffer[index] << 8) + (ulong)buffer[index + 1];
                        index += 2;
                    } else {
                        if (FrameReader.Remaining(offset, count, index) < 8) {
                            this.AppendPending(buffer, offset, count);
                            return;
                        }
                        // Builds the 64-bit big-endian length one byte at a time, then rejects
                        // anything above 100 MiB before it can size an array.
                        for (int i = 0; i < 8; ++i)
                            payloadLength = payloadLength << 8 | (ulong)buffer[index + i];
                        index += 8;
                        if (payloadLength > 104857600UL) {
                            Console.WriteLine("WebSocket Error: The data frame is too large, Size={0} bytes", (object)count);
                            this.ReleasePending();
                            this.SetOversized(true);
                            return;
                        }
                    }
                    byte[] mask = (byte[])null;
                    // Masked frames carry a 4-byte key after the length, and each payload byte is
                    // later XORed with key[i % 4].
                    if (isMasked) {
                        if (FrameReader.Remaining(offset, count, index) < 4) {
                            this.AppendPending(buffer, offset, count);
                            return;
                        }
                        mask = new byte[4];
                        Buffer.BlockCopy((Array)buffer, index, (Array)mask, 0, 4);
                        index += 4;
                    }
                    // Not enough payload yet: the whole frame, header included, is kept so it is
                    // parsed again from its first byte.
                    if (FrameReader.Remaining(offset, count, index) < (long)payloadLength) {
                        this.AppendPending(buffer, offset, count);
                    } else {
                        byte[] payload = new byte[payloadLength];
                        Buffer.BlockCopy((Array)buffer, index, (Array)payload, 0, (int)payloadLength);
                        index += (int)payloadLength;
                        // Pending is cleared before the recursive parse so leftover bytes start a
                        // fresh frame; the local buffer still refers to the old array, which stays
                        // readable.
                        this.ReleasePending();
                        if (isMasked) {
                            for (int i = 0; i < payload.Length; ++i)
                                payload[i] = (byte)((uint)payload[i] ^ (uint)mask[i % 4]);
                        }
                        // A ping is queued for its pong; a pong needs no answer.
                        if (opcode != 10) {
                            FrameReader.Frame frame = new FrameReader.Frame();
                            frame.Payload = payload;
                            frame.IsFinal = isFinal;
                            frame.PayloadLength = (int)payloadLength;
                            frame.Opcode = opcode;
                            this.frames.Enqueue(frame);
                        }
                        // Bytes after this frame belong to the next one. They go back through
                        // ReceiveBytes, which may queue more frames or keep them as pending.
                        int remaining = (int)FrameReader.Remaining(offset, count, index);
                        if (remaining <= 0)
                            return;
                        this.ReceiveBytes(buffer, index, remaining);
                    }
                }
            }
        }

        /// <summary>
        /// Copies bytes into the pending buffer. When full, the capacity doubles, or grows to the
        /// exact need if that is larger; with 10 of 10 used and 3 more bytes, it grows to max(13,
        /// 20) = 20. Passing the pending buffer itself with its full range does nothing, which
        /// covers the re-parse case where no new bytes arrived.
        /// </summary>
        private void AppendPending(byte[] buffer, int offset, int count) {
            if (buffer == this.pending && offset == 0 && count == this.pendingLength)
                return;
            if (this.pending == null) {
                this.pending = new byte[count];
                Buffer.BlockCopy((Array)buffer, offset, (Array)this.pending, 0, count);
                this.pendingLength = count;
            } else {
                int required = this.pendingLength + count;
                if (required > this.pending.Length) {
                    byte[] sourceArray = new byte[Math.Max(required, this.pending.Length * 2)];
                    Buffer.BlockCopy((Array)this.pending, 0, (Array)sourceArray, 0, this.pendingLength);
                    this.pending = sourceArray;
                }
                Buffer.BlockCopy((Array)buffer, offset, (Array)this.pending, this.pendingLength, count);
                this.pendingLength = required;
            }
        }

        private void ReleasePending() {
            this.pending = (byte[])null;
            this.pendingLength = 0;
        }

        /// <summary>
        /// Number of input bytes after index; for example, offset 0, count 10 and index 6 give 4.
        /// </summary>
        private static int Remaining(int offset, int count, int index) {
            return offset + count - index;
        }

        private static long ReadInt64(byte[] buffer, int index) {
            return (long)((int)buffer[index++] << 24 | (int)buffer[index++] << 16 | (int)buffer[index++] << 8 | (int)buffer[index++] |
                          (int)buffer[index++] << 24 | (int)buffer[index++] << 16 | (int)buffer[index++] << 8) | (long)buffer[index++];
        }

        /// <summary>
        /// One parsed frame; Payload is already unmasked, and PayloadLength equals its length.
        /// </summary>
        public sealed class Frame {
            public byte[] Payload;
            public int PayloadLength;
            public bool IsFinal;
            public int Opcode;

            public bool IsCloseFrame() {
                return this.Opcode == 8;
            }
        }
    }

    /// <summary>
    /// WebSocket 处理类
    /// </summary>
    internal sealed class WebSocketConnection {
        private Stream output;
        private Stream input;
        private FrameReader reader;
        /// <summary>
        /// Ping timer, created only in OnAppTaskCompleted after the application's task succeeds.
        /// Several paths dispose it and set it to null, and whether it is null also decides how an
        /// empty read is handled.
        /// </summary>
        private Timer pingTimer;
        private Action<IDictionary<string, object>, Func<IDictionary<string, object>, Task>> appHandler;
        private bool closed;
        /// <summary>
        /// Holds 0 while open and 1 once Close or an end-of-stream read marks the connection
        /// closed. The CompareExchange calls with -100 or -1000 as comparand never match, since
        /// only 0 and 1 are stored, so they act as atomic reads of the current value.
        /// </summary>
        private int state;
        private string subProtocol = "";
        private readonly string origin = "null";
        private readonly string secWebSocketKey = "";
        private readonly string location = "";
        /// <summary>
        /// Shared by every BeginRead; FrameReader copies whatever it keeps, so the next read can
        /// refill the buffer.
        /// </summary>
        private readonly byte[] readBuffer = new byte[8192];
        /// <summary>
        /// Allows one frame write at a time. SendAsync takes it, and OnWriteCompleted releases it,
        /// or SendAsync does when BeginWrite throws.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Updated on each completed read; the ping timer skips its ping while this is less than 15
        /// seconds old.
        /// </summary>
        private long lastActivity = TickClock.GetMilliseconds();

        public Action<IDictionary<string, object>, Func<IDictionary<string, object>, Task>> GetAppHandler() {
            return this.appHandler;
        }

        private void SetAppHandler(
            Action<IDictionary<string, object>, Func<IDictionary<string, object>, Task>> handler) {
            this.appHandler = handler;
        }

        public WebSocketConnection(Stream inputStream, Stream outputStream, IDictionary<string, string[]> headers) {
            this.secWebSocketKey = headers.Keys.Contains<string>("Sec-WebSocket-Key") ? ((IEnumerable<string>)headers["Sec-WebSocket-Key"])
                .FirstOrDefault<string>() : "";
            if (string.IsNullOrEmpty(this.secWebSocketKey))
                throw new Exception("WebSocket: Sec-WebSocket-Key Is Null.");
            this.secWebSocketKey = this.secWebSocketKey.Trim();
            this.origin = headers.Keys.Contains<string>("Origin")
                ? ((IEnumerable<string>)headers["Origin"]).FirstOrDefault<string>()
                : "";
            string str = headers.Keys.Contains<string>("Host")
                ? ((IEnumerable<string>)headers["Host"]).FirstOrDefault<string>()
                : "";
            if (!string.IsNullOrEmpty(str))
                this.location = string.Format("ws://{0}/", (object)str);
            this.output = outputStream;
            this.input = inputStream;
            this.SetAppHandler(new Action<IDictionary<string, object>, Func<IDictionary<string, object>, Task>>(this.Accept));
            this.reader = new FrameReader();
        }

        /// <summary>
        /// Releases the ping timer, if still set, and the send semaphore when the object is
        /// collected.
        /// </summary>
        ~WebSocketConnection() {
            if (this.pingTimer != null) {
                this.pingTimer.Dispose();
                this.pingTimer = (Timer)null;
            }

            if (this.sendLock == null)
                return;
            this.sendLock.Dispose();
        }

        /// <summary>
        /// Completes the upgrade. It takes an optional sub-protocol from options, writes the 101
        /// reply synchronously, then calls the application callback with the websocket.* delegates.
        /// A callback that throws or returns null closes the connection with 1011; a task that
        /// finishes, now or later, goes to OnAppTaskCompleted.
        /// </summary>
        private void Accept(IDictionary<string, object> options, Func<IDictionary<string, object>, Task> callback) {
            object obj;
            if (options != null && options.TryGetValue("websocket.SubProtocol", out obj))
                this.subProtocol = obj as string;
            // The accept value is Base64(SHA-1(key + the fixed GUID the WebSocket handshake
            // defines)), which the client checks against the key it sent.
            byte[] bytes = Encoding.ASCII.GetBytes(this.secWebSocketKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11");
            string base64String = Convert.ToBase64String(new SHA1CryptoServiceProvider().ComputeHash(bytes));
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("HTTP/1.1 101 Switching Protocols\r\n");
            stringBuilder.Append("Connection: Upgrade\r\n");
            stringBuilder.Append("Upgrade: WebSocket\r\n");
            stringBuilder.Append("Server: Quarino/6.0\r\n");
            if (!string.IsNullOrEmpty(this.origin))
                stringBuilder.AppendFormat("WebSocket-Origin: {0}\r\n", (object)this.origin);
            if (!string.IsNullOrEmpty(this.subProtocol))
                stringBuilder.AppendFormat("Sec-WebSocket-Protocol: {0}\r\n", (object)this.subProtocol);
            if (!string.IsNullOrEmpty(this.location))
                stringBuilder.AppendFormat("Sec-WebSocket-Location: {0}\r\n", (object)this.location);
            stringBuilder.AppendFormat("Date: {0}\r\n", (object)DateTime.Now.ToUniversalTime().ToString("r"));
            stringBuilder.AppendFormat("Sec-WebSocket-Accept: {0}\r\n\r\n", (object)base64String);
            byte[] bytes1 = Encoding.ASCII.GetBytes(stringBuilder.ToString());
            try {
                this.output.Write(bytes1, 0, bytes1.Length);
            } catch (Exception ex) {
                Console.WriteLine("* ERROR: WebSocketWorker: Failure to send handshake data.");
                Console.WriteLine((object)ex);
                throw ex;
            }

            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary["websocket.Version"] = (object)"1.0";
            dictionary["websocket.SendAsync"] = (object)new Func<ArraySegment<byte>, int, bool, CancellationToken, Task>(this.SendAsync);
            // Receive results are Tuple(opcode, endOfMessage, byteCount); an opcode of 8 tells the
            // application the connection is closed.
            dictionary["websocket.ReceiveAsync"] =
                (object)new Func<ArraySegment<byte>, CancellationToken, Task<Tuple<int, bool, int>>>(this.ReceiveAsync);
            dictionary["websocket.CloseAsync"] = (object)new Func<int, string, CancellationToken, Task>(this.CloseAsync);
            dictionary["websocket.CallCancelled"] = (object)CancellationToken.None;
            Task task = (Task)null;
            try {
                task = callback((IDictionary<string, object>)dictionary);
            } catch (Exception ex) {
                this.Close(1011, "", CancellationToken.None);
                throw ex;
            }

            if (task == null) {
                this.Close(1011, "", CancellationToken.None);
            } else {
                // A task that has already finished is handled inline instead of through a
                // continuation.
                if (task.IsCompleted) {
                    this.OnAppTaskCompleted(task);
                    return;
                }

                task.ContinueWith(new Action<Task>(this.OnAppTaskCompleted));
            }
        }

        /// <summary>
        /// Runs every 25 seconds on a timer thread. It sends an empty ping (opcode 9) only when no
        /// read has finished in the last 15 seconds and no send holds the lock. Once the connection
        /// is closed, it disposes the timer instead.
        /// </summary>
        private void OnPingTimer(object timerState) {
            if (TickClock.GetMilliseconds() - this.lastActivity < 15000L)
                return;
            if (this.sendLock == null || this.sendLock.CurrentCount == 0)
                return;
            // Reads state atomically; a nonzero value means the connection has been closed.
            if (this.closed || Interlocked.CompareExchange(ref this.state, 0, -100) != 0) {
                Timer timer = Interlocked.Exchange<Timer>(ref this.pingTimer, (Timer)null);
                if (timer == null)
                    return;
                timer.Dispose();
            } else {
                try {
                    Task task = this.SendAsync(new ArraySegment<byte>(new byte[0]), 9, true,
                        CancellationToken.None);
                    if (task.IsCompleted)
                        this.OnPingSent(task);
                    else
                        task.ContinueWith(new Action<Task>(this.OnPingSent));
                } catch (Exception ex) {
                    Console.WriteLine("* DEBUG：WebScoket向客户端发送 Ping 帧失败，可能对方已经断开链接");
                    Console.WriteLine((object)ex);
                    this.StopPingTimer();
                }
            }
        }

        /// <summary>
        /// 接收数据
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private Task<Tuple<int, bool, int>> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken) {
            // Each call gets its own completion source. The result is the close tuple (8, true, 0)
            // once closed, or the opcode, final flag and length of the delivered frame.
            TaskCompletionSource<Tuple<int, bool, int>> completionSource =
                new TaskCompletionSource<Tuple<int, bool, int>>();
            if (this.closed || this.reader.IsInvalidFrame()) {
                completionSource.SetException(new Exception("Web Socket Is Closed."));
                return completionSource.Task;
            }

            // A frame already queued is delivered at once; with none queued, ProcessFrame starts a
            // read.
            this.ProcessFrame(new WebSocketConnection.ReadRequest() {
                Buffer = buffer,
                cancellation = cancellationToken,
                completion = completionSource
            }, this.reader.DequeueFrame());
            return completionSource.Task;
        }

        /// <summary>
        /// IAsyncResult 为 Stream.BeginRead 创建的自定义类  
        /// </summary>
        /// <param name="ar"></param>
        private void OnReadCompleted(IAsyncResult ar) {
            // Completion of BeginRead. Zero bytes ends the connection when no ping timer runs, but
            // with the timer running another read starts instead. A negative count closes the
            // connection and stops the timer; otherwise the bytes are parsed, and the next queued
            // frame, or another read, serves the request.
            this.lastActivity = TickClock.GetMilliseconds();
            // Atomic read of state; when closed, the read result is not collected and the request
            // simply sees a close.
            if (this.closed || Interlocked.CompareExchange(ref this.state, 0, -1000) == 1) {
                ((WebSocketConnection.ReadRequest)ar.AsyncState).completion.TrySetResult(new Tuple<int, bool, int>(8, true, 0));
                return;
            }
            int num = this.input.EndRead(ar);
            WebSocketConnection.ReadRequest asyncState = (WebSocketConnection.ReadRequest)ar.AsyncState;
            if (num == 0) {
                if (this.pingTimer == null) {
                    this.closed = true;
                    this.state = 1;
                    this.input = (Stream)null;
                    this.output = (Stream)null;
                    asyncState.completion.TrySetResult(new Tuple<int, bool, int>(8, true, 0));
                } else
                    this.ProcessFrame(asyncState, (FrameReader.Frame)null);
            } else if (num < 0) {
                this.closed = true;
                this.state = 1;
                this.input = (Stream)null;
                this.output = (Stream)null;
                if (this.pingTimer != null) {
                    this.pingTimer.Dispose();
                    this.pingTimer = (Timer)null;
                }

                asyncState.completion.TrySetResult(new Tuple<int, bool, int>(8, true, 0));
            } else {
                if (num > 0)
                    this.reader.ReceiveBytes(this.readBuffer, 0, num);
                this.ProcessFrame(asyncState, this.reader.DequeueFrame());
            }
        }

        /// <summary>
        /// Central step of a receive. With no frame and no reader error, it starts the next read
        /// and returns; an oversized reader closes with 1009 and an invalid frame with 1003. A
        /// close frame marks the connection closed and drops both streams, so a later Close does
        /// nothing. A ping is answered while the same request keeps waiting, and any other frame is
        /// delivered.
        /// </summary>
        private void ProcessFrame(WebSocketConnection.ReadRequest request, FrameReader.Frame frame) {
            if (frame == null && !this.reader.IsOversized() && !this.reader.IsInvalidFrame()) {
                try {
                    this.input.BeginRead(this.readBuffer, 0, this.readBuffer.Length, new AsyncCallback(this.OnReadCompleted), (object)request);
                    return;
                } catch {
                    this.Close(1011, (string)null, CancellationToken.None);
                    request.completion.TrySetResult(new Tuple<int, bool, int>(8, true, 0));
                    return;
                }
            }

            if (this.reader.IsInvalidFrame() || this.reader.IsOversized()) {
                if (this.reader.IsOversized())
                    this.Close(1009, (string)null, CancellationToken.None);
                else
                    this.Close(1003, (string)null, CancellationToken.None);
                this.closed = true;
                request.completion.TrySetResult(new Tuple<int, bool, int>(8, true, 0));
            } else if (frame == null) {
                Console.WriteLine("** DEBUG: WebSocketWorker.OnRead: Frame Is Null.");
                this.Close(1011, (string)null, CancellationToken.None);
                request.completion.TrySetResult(new Tuple<int, bool, int>(8, true, 0));
            } else {
                if (frame.IsCloseFrame()) {
                    this.closed = true;
                    this.input = (Stream)null;
                    this.output = (Stream)null;
                    if (this.pingTimer != null) {
                        this.pingTimer.Dispose();
                        this.pingTimer = (Timer)null;
                    }

                    request.completion.TrySetResult(new Tuple<int, bool, int>(8, true, 0));
                } else if (frame.Opcode == 9) {
                    // A ping gets a pong with its payload; the request waits for the next frame.
                    this.SendAsync(new ArraySegment<byte>(frame.Payload), 10, true, CancellationToken.None).ContinueWith(new Action<Task>(this.OnPingSent));
                    this.ProcessFrame(request, this.reader.DequeueFrame());
                } else
                    this.DeliverFrame(request, frame);
            }
        }

        /// <summary>
        /// Completes the request with the frame. A canceled token closes with 1000 and cancels the
        /// task. A frame longer than the caller's segment closes with 1011, since this code never
        /// delivers part of a frame; otherwise the payload is copied to the segment's offset.
        /// </summary>
        private void DeliverFrame(WebSocketConnection.ReadRequest request, FrameReader.Frame frame) {
            if (request.cancellation != CancellationToken.None && request.cancellation.IsCancellationRequested) {
                this.Close(1000, (string)null, CancellationToken.None);
                request.completion.TrySetCanceled(request.cancellation);
            } else {
                if (request.Buffer.Count < frame.PayloadLength) {
                    this.Close(1011, (string)null, CancellationToken.None);
                    Console.WriteLine("Error: WebSocket 收到的客户端数据长度大于应用程序提供的缓冲区大小，已断开与客户端的连接.");
                    request.completion.TrySetResult(new Tuple<int, bool, int>(8, true, 0));
                } else {
                    Buffer.BlockCopy((Array)frame.Payload, 0, (Array)request.Buffer.Array, request.Buffer.Offset, frame.PayloadLength);
                    request.completion.TrySetResult(new Tuple<int, bool, int>(frame.Opcode, frame.IsFinal, frame.PayloadLength));
                }
            }
        }

        /// <summary>
        /// Builds a complete unmasked frame whose first byte is FIN (0x80 when endOfMessage) plus
        /// the opcode, so a final text frame starts with 0x81. Payloads up to 100 MiB are accepted.
        /// Lengths below 126 fit the second byte, 126 to 65534 use a 2-byte length and larger ones
        /// the 8-byte form; for example, 300 bytes gives 0x7E, 0x01, 0x2C and a 304-byte frame.
        /// </summary>
        private Task SendAsync(
            ArraySegment<byte> data,
            int opcode,
            bool endOfMessage,
            CancellationToken cancellationToken) {
            TaskCompletionSource<int> completionSource = new TaskCompletionSource<int>();
            if (this.closed) {
                completionSource.SetException(new Exception("The WebSocket is closed."));
                return completionSource.Task;
            }

            if (data.Count > 104857600) {
                completionSource.SetException(new Exception("WebSocket: Data is too big..."));
                return completionSource.Task;
            }

            byte lengthCode = 0;
            int length = 2;
            if (data.Count < 126)
                lengthCode = (byte)data.Count;
            else if (data.Count >= 126 && data.Count < (int)ushort.MaxValue) {
                length += 2;
                lengthCode = (byte)126;
            } else {
                length += 8;
                lengthCode = (byte)127;
            }

            byte[] frameBytes = new byte[length + data.Count];
            frameBytes[0] = (byte)((endOfMessage ? 128 : 0) + opcode);
            frameBytes[1] = lengthCode;
            int index = 2;
            if (lengthCode == (byte)126) {
                frameBytes[index++] = (byte)((data.Count & 65280) >> 8);
                frameBytes[index++] = (byte)(data.Count & (int)byte.MaxValue);
            } else if (lengthCode == (byte)127) {
                // The upper four bytes of the 64-bit length stay zero, because the 100 MiB limit
                // keeps the count within 32 bits.
                index += 4;
                frameBytes[index++] = (byte)(((long)data.Count & 4278190080L) >> 24);
                frameBytes[index++] = (byte)((data.Count & 16711680) >> 16);
                frameBytes[index++] = (byte)((data.Count & 65280) >> 8);
                frameBytes[index++] = (byte)(data.Count & (int)byte.MaxValue);
            }

            Buffer.BlockCopy((Array)data.Array, data.Offset, (Array)frameBytes, index, data.Count);
            // Waits at most 8 seconds for the previous write to release the semaphore, blocking
            // the calling thread rather than awaiting.
            if (!this.sendLock.Wait(8000)) {
                Console.WriteLine("*** 发送数据时，获取锁对象超时（8秒）");
                completionSource.SetException(new Exception("Error: lock failed."));
                return completionSource.Task;
            }

            try {
                this.output.BeginWrite(frameBytes, 0, frameBytes.Length, new AsyncCallback(this.OnWriteCompleted),
                    (object)new WebSocketConnection.WriteRequest() {
                        completion = completionSource,
                        cancellation = cancellationToken
                    });
            } catch {
                // BeginWrite threw, so the semaphore taken above is released here before the task
                // fails.
                try {
                    this.sendLock.Release();
                } catch {
                }

                completionSource.TrySetException(new Exception("Clent Socket Connection disconnection."));
            }

            return completionSource.Task;
        }

        /// <summary>
        /// Releases the semaphore first so the next send can start. The async result must be a
        /// Codes.SocketAsyncResult, whose error and abort flags decide success. A failed write
        /// marks the connection closed and faults the task, a canceled token closes with 1000, and
        /// success completes with 1.
        /// </summary>
        private void OnWriteCompleted(IAsyncResult ar) {
            try {
                this.sendLock.Release();
            } catch {
            }

            if (this.closed || Interlocked.CompareExchange(ref this.state, 0, -1000) == 1) {
                ((WebSocketConnection.WriteRequest)ar.AsyncState).completion.TrySetException(new Exception("The WebSocket is closed."));
                return;
            }
            this.output.EndWrite(ar);
            Codes.SocketAsyncResult result = (Codes.SocketAsyncResult)ar;
            bool failed = result.HasError() || result.IsAborted();
            WebSocketConnection.WriteRequest asyncState = (WebSocketConnection.WriteRequest)ar.AsyncState;
            if (asyncState.cancellation != CancellationToken.None && asyncState.cancellation.IsCancellationRequested) {
                this.Close(1000, (string)null, CancellationToken.None);
                asyncState.completion.TrySetCanceled(asyncState.cancellation);
            } else {
                if (failed) {
                    this.closed = true;
                    asyncState.completion.TrySetException((Exception)new IOException("Socker Error."));
                } else
                    asyncState.completion.SetResult(1);
            }
        }

        /// <summary>
        /// 发送自定义数据 [Close]
        /// </summary>
        /// <param name="status"></param>
        /// <param name="statusDescription"></param>
        private Task CloseAsync(int status, string statusDescription, CancellationToken cancellationToken) {
            // Closes synchronously and returns a task that has already completed.
            this.Close(status, statusDescription, cancellationToken);
            return Task.Delay(0);
        }

        /// <summary>
        /// Runs once, because the exchange of state from 0 to 1 fails on later calls. Sends a close
        /// frame with the status, raised to 1000 if lower, and at most 123 bytes of UTF-8 reason,
        /// so the payload (2 + 123) fits the one-byte length of 125. Write errors are ignored, both
        /// streams are dropped and the ping timer is disposed.
        /// </summary>
        private void Close(int status, string statusDescription, CancellationToken cancellationToken) {
            if (this.output == null || this.closed || Interlocked.CompareExchange(ref this.state, 1, 0) == 1)
                return;
            this.closed = true;
            if (status < 1000)
                status = 1000;
            byte[] bytes = (byte[])null;
            if (!string.IsNullOrEmpty(statusDescription))
                bytes = Encoding.UTF8.GetBytes(statusDescription);
            int length = bytes == null ? 0 : bytes.Length;
            if (length > 123)
                length = 123;
            byte[] frameBytes = new byte[4 + length];
            // 0x88 is FIN plus opcode 8 (close); the status follows big-endian, so 1011 becomes
            // 0x03, 0xF3.
            frameBytes[0] = (byte)136;
            frameBytes[1] = (byte)(length + 2);
            frameBytes[2] = (byte)((status & 65280) >> 8);
            frameBytes[3] = (byte)(status & (int)byte.MaxValue);
            if (bytes != null)
                Buffer.BlockCopy((Array)bytes, 0, (Array)frameBytes, 4, length);
            try {
                this.output.Write(frameBytes, 0, frameBytes.Length);
            } catch {
            }

            this.input = (Stream)null;
            this.output = (Stream)null;
            Timer timer = Interlocked.Exchange<Timer>(ref this.pingTimer, (Timer)null);
            if (timer == null)
                return;
            timer.Dispose();
        }

        private static byte[] ToBigEndianBytes(long value) {
            byte[] bytes = new byte[8];
            int index = 0;
            bytes[index++] = (byte)((ulong)value >> 56);
            bytes[index++] = (byte)((ulong)value >> 48);
            bytes[index++] = (byte)((ulong)value >> 40);
            bytes[index++] = (byte)((ulong)value >> 32);
            bytes[index++] = (byte)((ulong)value >> 24);
            bytes[index++] = (byte)((ulong)value >> 16);
            bytes[index++] = (byte)((ulong)value >> 8);
            bytes[index++] = (byte)value;
            return bytes;
        }

        /// <summary>
        /// Handles the end of the application task. Faults are observed and all treated as handled,
        /// then the connection closes with 1011, as it does on cancellation. On success, unless
        /// already closed, the input read timeout is set to 0 and the ping timer starts, first
        /// firing after 25 seconds and then every 25 seconds.
        /// </summary>
        private void OnAppTaskCompleted(Task task) {
            if (task.IsCanceled || task.IsFaulted) {
                if (task.IsFaulted && task.Exception != null) {
                    AggregateException exception = task.Exception;
                    // The filter delegate is created once and cached in a static field.
                    if (WebSocketConnection.ExceptionFilters.ReadFilter == null)
                    {
                        WebSocketConnection.ExceptionFilters.ReadFilter = new Func<Exception, bool>(WebSocketConnection.ExceptionFilters.Instance.IsIgnorable);
                    }
                    Func<Exception, bool> predicate = WebSocketConnection.ExceptionFilters.ReadFilter;
                    exception.Handle(predicate);
                }

                this.Close(1011, "", CancellationToken.None);
            } else {
                if (this.closed || Interlocked.CompareExchange(ref this.state, 0, -100) == 1)
                    return;
                this.input.ReadTimeout = 0;
                this.pingTimer = new Timer(new TimerCallback(this.OnPingTimer), (object)null, 25000, 25000);
            }
        }

        /// <summary>
        /// Continuation of ping and pong sends. A successful send does nothing, and exceptions are
        /// marked handled; a canceled send leaves the timer running, while a faulted one stops it.
        /// </summary>
        private void OnPingSent(Task task) {
            if (!task.IsCanceled && !task.IsFaulted)
                return;
            if (task.IsFaulted && task.Exception != null) {
                AggregateException exception = task.Exception;
                if (WebSocketConnection.ExceptionFilters.WriteFilter == null)
                {
                    WebSocketConnection.ExceptionFilters.WriteFilter = new Func<Exception, bool>(WebSocketConnection.ExceptionFilters.Instance.IsIgnorableError);
                }
                Func<Exception, bool> predicate = WebSocketConnection.ExceptionFilters.WriteFilter;
                exception.Handle(predicate);
            }

            if (task.IsCanceled)
                return;
            this.StopPingTimer();
        }

        private void StopPingTimer() {
            Timer timer = Interlocked.Exchange<Timer>(ref this.pingTimer, (Timer)null);
            if (timer == null)
                return;
            timer.Dispose();
        }

        /// <summary>
        /// State carried through BeginRead as AsyncState, tying one read to the receive task it
        /// completes.
        /// </summary>
        private class ReadRequest {
            public ArraySegment<byte> Buffer;
            public CancellationToken cancellation;
            public TaskCompletionSource<Tuple<int, bool, int>> completion;
        }

        /// <summary>
        /// State carried through BeginWrite to OnWriteCompleted.
        /// </summary>
        private sealed class WriteRequest {
            public TaskCompletionSource<int> completion;
            public CancellationToken cancellation;
        }

        [Serializable]
        private sealed class ExceptionFilters {
            public static readonly WebSocketConnection.ExceptionFilters Instance = new WebSocketConnection.ExceptionFilters();
            public static Func<Exception, bool> ReadFilter;
            public static Func<Exception, bool> WriteFilter;

            internal bool IsIgnorable(Exception exception) {
                return true;
            }

            internal bool IsIgnorableError(Exception exception) {
                return true;
            }
        }
    }
}
