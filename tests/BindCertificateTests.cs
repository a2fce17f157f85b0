using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using App.Ssl.Interop;
using Connections;
using Xunit;

namespace TinyFox.Tests
{
    /// <summary>
    /// Runs on the jnetssl.so stand-in (stubs/), found through LD_LIBRARY_PATH.
    /// </summary>
    public sealed class BindCertificateTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance keeps tests from sharing files; Dispose deletes it with
        /// its contents.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "tinyfox-tls-" + Guid.NewGuid().ToString("N"));

        public BindCertificateTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// A self-signed certificate and its key as PEM files, like those of openssl req.
        /// </summary>
        private string[] SelfSigned(string name, AsymmetricAlgorithm key, CertificateRequest request)
        {
            string certificate = Path.Combine(this.folder, name + ".crt");
            string privateKey = Path.Combine(this.folder, name + ".key");
            // A validity of a day either side of now keeps the certificate current while the test
            // runs.
            using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
            {
                File.WriteAllText(certificate, made.ExportCertificatePem());
            }
            // The key is written as PKCS#8 PEM, separately from the certificate.
            File.WriteAllText(privateKey, key.ExportPkcs8PrivateKeyPem());
            return new[] { certificate, privateKey };
        }

        private string[] Rsa(string name)
        {
            RSA key = RSA.Create(2048);
            return this.SelfSigned(name, key, new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void ACertificateAndItsKeyBecomeTheDefaultContext()
        {
            string[] files = this.Rsa("localhost");

            // The test passes when a new SSL handle can be made after binding.
            IocpEngine.BindCertificate(files[0], files[1], null);

            IntPtr ssl = OpenSslNative.NewSsl();
            Assert.NotEqual(IntPtr.Zero, ssl);
            OpenSslNative.DisposeSsl(ssl);
        }

        [Fact]
        public void TheKeyOfAnotherCertificateFailsTheCheck()
        {
            string[] files = this.Rsa("localhost");
            ECDsa otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // An ECDSA key beside an RSA certificate cannot match, so the key check must fail.
            string[] other = this.SelfSigned("other", otherKey, new CertificateRequest("CN=other", otherKey, HashAlgorithmName.SHA256));

            // Here the failure must come from the key check even with a name list passed.
            Exception error = Assert.Throws<Exception>(() => IocpEngine.BindCertificate(files[0], other[1], new[] { "example.test" }));
            Assert.Equal("Check private key failure.", error.Message);
        }

        [Fact]
        public void AMissingFileThrows()
        {
            string[] files = this.Rsa("localhost");

            // The message is matched exactly, so changing its wording breaks this test.
            Exception error = Assert.Throws<Exception>(() => IocpEngine.BindCertificate(files[0], Path.Combine(this.folder, "none.key"), null));
            Assert.Equal("Can't find certificate file or private key file.", error.Message);
        }
    }
}
