using System;
using System.Linq;
using System.Text;
using Connections;
using Xunit;

namespace TinyFox.Tests
{
    public sealed class FrameReaderTests
    {
        /// <summary>
        /// A final frame of the opcode, masked as a client sends it.
        /// </summary>
        internal static byte[] MaskedFrame(int opcode, byte[] payload)
        {
            // A fixed mask; each payload byte is XORed with mask[i % 4].
            byte[] mask = { 1, 2, 3, 4 };
            // 0x80 sets the final-frame bit.
            byte first = (byte)(0x80 | opcode);
            // Lengths below 126 fit in the second byte beside the mask bit. Longer ones use marker
            // 126 and a big-endian 16-bit length, so 300 gives 0x01, 0x2C.
            byte[] head = payload.Length < 126
                ? new byte[] { first, (byte)(0x80 | payload.Length) }
                : new byte[] { first, 0x80 | 126, (byte)(payload.Length >> 8), (byte)payload.Length };
            return head.Concat(mask).Concat(payload.Select((b, i) => (byte)(b ^ mask[i % 4]))).ToArray();
        }

        [Fact]
        public void AFrameSplitAcrossReadsIsJoined()
        {
            byte[] frame = MaskedFrame(1, Encoding.ASCII.GetBytes("hello"));
            FrameReader reader = new FrameReader();

            // Three bytes do not complete the head, so no frame may come out yet.
            reader.ReceiveBytes(frame, 0, 3);
            Assert.Null(reader.DequeueFrame());
            reader.ReceiveBytes(frame, 3, frame.Length - 3);

            FrameReader.Frame result = reader.DequeueFrame();
            Assert.Equal("hello", Encoding.ASCII.GetString(result.Payload));
            Assert.True(result.IsFinal);
            Assert.Equal(1, result.Opcode);
        }

        [Fact]
        public void The126LengthFormCarriesTheLengthInTwoBytes()
        {
            byte[] payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            // A second frame follows so the test also shows the reader stops after exactly 300
            // payload bytes.
            byte[] frames = MaskedFrame(1, payload).Concat(MaskedFrame(1, new byte[] { 42 })).ToArray();
            FrameReader reader = new FrameReader();

            reader.ReceiveBytes(frames, 0, frames.Length);

            Assert.Equal(payload, reader.DequeueFrame().Payload);
            Assert.Equal(new byte[] { 42 }, reader.DequeueFrame().Payload);
        }
    }
}
