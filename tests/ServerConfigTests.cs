using System;
using System.IO;
using Connections;
using Xunit;

namespace TinyFox.Tests
{
    public sealed class ServerConfigTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "tinyfox-root-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// ServerConfig keeps static paths, so they are saved before each test and put back in
        /// Dispose.
        /// </summary>
        private readonly string savedRoot = ServerConfig.GetRootPath();
        private readonly string savedWebRoot = ServerConfig.GetWebRootPath();

        public ServerConfigTests()
        {
            Directory.CreateDirectory(this.root);
        }

        public void Dispose()
        {
            if (this.savedRoot != null)
            {
                ServerConfig.InitializePaths(this.savedRoot, this.savedWebRoot);
            }
            Directory.Delete(this.root, true);
        }

        [Fact]
        public void WithoutAWebRootSiteWwwrootIsTakenWhenItExistsElseWwwroot()
        {
            // A null web root falls back to root/wwwroot when site/wwwroot does not exist.
            ServerConfig.InitializePaths(this.root, null);
            Assert.Equal(Path.Combine(this.root, "wwwroot"), ServerConfig.GetWebRootPath());

            Directory.CreateDirectory(Path.Combine(this.root, "site", "wwwroot"));
            // An empty web root counts as none, and an existing site/wwwroot is then preferred.
            ServerConfig.InitializePaths(this.root, "");
            Assert.Equal(Path.Combine(this.root, "site", "wwwroot"), ServerConfig.GetWebRootPath());
            Assert.Equal(this.root, ServerConfig.GetRootPath());
        }

        [Fact]
        public void ARelativeWebRootLiesUnderTheRootAndAnAbsoluteOneStays()
        {
            // A relative web root is joined to the root and normalized, so "public/../site"
            // becomes root/site.
            ServerConfig.InitializePaths(this.root, "public/../site");
            Assert.Equal(Path.Combine(this.root, "site"), ServerConfig.GetWebRootPath());

            ServerConfig.InitializePaths(this.root, "/srv/www");
            Assert.Equal("/srv/www", ServerConfig.GetWebRootPath());
        }
    }
}
