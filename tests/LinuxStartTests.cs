using System.Threading;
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

            int timer = TimeoutScheduler.Schedule(cancelled.Run, 1);
            TimeoutScheduler.Schedule(expired.Run, 1);
            TimeoutScheduler.Cancel(timer, cancelled.Run);
            Thread.Sleep(2500);

            Assert.Equal(0, cancelled.Runs);
            Assert.Equal(1, expired.Runs);
        }
    }
}
