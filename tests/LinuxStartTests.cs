using System.Threading;
using Codes;
using Transport;
using Xunit;

namespace TinyFox.Tests
{
    public sealed class LinuxStartTests
    {
        private sealed class Wait
        {
            public int Runs;

            public void Run()
            {
                Interlocked.Increment(ref this.Runs);
            }
        }

        [Fact]
        public void ATimeoutRunsOnceUnlessANewDelegateForTheSameMethodCancelsIt()
        {
            Wait cancelled = new Wait();
            Wait expired = new Wait();

            // Cancel gets a new delegate for the same method and target, not the one scheduled,
            // and must still stop it.
            int timer = TimeoutScheduler.Schedule(cancelled.Run, 1);
            TimeoutScheduler.Schedule(expired.Run, 1);
            TimeoutScheduler.Cancel(timer, cancelled.Run);
            // The sleep must outlast the scheduled timeout so the uncancelled one has fired.
            Thread.Sleep(2500);

            Assert.Equal(0, cancelled.Runs);
            Assert.Equal(1, expired.Runs);
        }

        [Fact]
        public void SetNonBlockingTrueSetsONonblockAndFalseClearsIt()
        {
            // Arguments 2 and 1 are AF_INET and SOCK_STREAM on Linux.
            int socket = LibcApi.Socket(2, 1, 0);
            try
            {
                LibcApi.SetNonBlocking(socket, true);
                // 2048 is the O_NONBLOCK bit of the file status flags on Linux.
                Assert.Equal(2048, LibcApi.Fcntl(socket, (int)LibcApi.FcntlCommand.F_GETFL, 0) & 2048);
                LibcApi.SetNonBlocking(socket, false);
                Assert.Equal(0, LibcApi.Fcntl(socket, (int)LibcApi.FcntlCommand.F_GETFL, 0) & 2048);
            }
            finally
            {
                LibcApi.Close(socket);
            }
        }
    }
}
