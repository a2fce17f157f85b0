using System;
using System.Threading;
using Connections;
using Transport;
using Xunit;

namespace TinyFox.Tests
{
    public sealed class LinuxStartTests
    {
        [Fact]
        public void AddressesAreUintsInNetworkOrderAsStoredInMemory()
        {
            Assert.Equal("127.0.0.1", Ipv4Parser.ToAddressString((uint)TyeIpAddress.Localhost));
            Assert.Equal("0.0.0.0", Ipv4Parser.ToAddressString((uint)TyeIpAddress.Any));
            Assert.Equal((uint)TyeIpAddress.Localhost, Ipv4Parser.Parse("127.0.0.1"));
            Assert.Throws<FormatException>(() => Ipv4Parser.Parse("::1"));
        }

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
