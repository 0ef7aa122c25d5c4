/*
 * Builds the real LicenseService on a fresh temp data folder with a fixed machine name and feeds
 * it only keys that must fail. Each test checks the returned status code and that no licence file
 * is left behind, or, when a file is written by hand, that removing it brings the service back to
 * the free status.
 */
using System;
using System.IO;
using System.Text;
using PelviMex.Core.Licensing;
using Xunit;

namespace PelviMex.Tests
{
    /// <summary>
    /// The licence check as the program builds it (the embedded public key), with a data folder of
    /// the test's own. No key is made: only keys that must be refused are tried.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "lic_" + Guid.NewGuid().ToString("N"));
        private readonly LicenseService _service;

        public LicenseTests()
        {
            Directory.CreateDirectory(_dataDir);
            // The folder is created before the service is built.
            _service = new LicenseService(_dataDir, null, "TEST-MACHINE");
        }

        /// <summary>
        /// Cleanup errors are swallowed so a locked file cannot fail a finished test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dataDir, true); } catch { } }

        [Theory]
        [InlineData("hello", "INVALID_FORMAT")]
        [InlineData("PCDC1-abc", "INVALID_FORMAT")]
        [InlineData("PCDC1-e30.AAAA", "INVALID_FORMAT")]
        public void MalformedKeyIsRefusedAndNotStored(string key, string expectedStatus)
        {
            // The three keys cover no prefix, a prefix without a dot-separated signature, and a
            // short signature; each must be rejected as a format error before any file is saved.
            var result = _service.ActivateLicense(key);

            Assert.False(result.IsValid);
            Assert.Equal(expectedStatus, result.StatusCode);
            Assert.False(File.Exists(_service.GetLicenseFilePath()));
        }

        [Fact]
        public void WellFormedKeyWithBadSignatureIsRefusedAndNotStored()
        {
            string payload = "{\"v\":1,\"id\":\"T-1\",\"tier\":\"Technician\",\"bindMachine\":false}";
            // A random signature of the expected length passes the format and length checks, so
            // the key can fail only at signature verification; seed 7 makes the bytes the same on
            // every run.
            var signature = new byte[LicenseTokenCodec.ExpectedRsaSignatureBytes];
            new Random(7).NextBytes(signature);
            string key = LicenseTokenCodec.TokenPrefix
                + LicenseTokenCodec.Base64UrlEncode(Encoding.UTF8.GetBytes(payload)) + "."
                + LicenseTokenCodec.Base64UrlEncode(signature);

            var result = _service.ActivateLicense(key);

            Assert.False(result.IsValid);
            Assert.False(result.IsPro);
            Assert.Equal("INVALID_SIGNATURE", result.StatusCode);
            Assert.False(File.Exists(_service.GetLicenseFilePath()));
            // A rejected activation must not leave anything for a later validation to accept.
            Assert.False(_service.ValidateCurrentLicense().IsValid);
        }

        [Fact]
        public void DeactivatingRemovesTheSavedLicenceAndFallsBackToFree()
        {
            File.WriteAllText(_service.GetLicenseFilePath(), "PCDC1-e30.AAAA");
            // Once any file is present, validation reports a status other than free, which proves
            // that the status after deactivation comes from the missing file.
            Assert.NotEqual("FREE_NO_LICENSE", _service.ValidateCurrentLicense().StatusCode);

            _service.DeactivateLicense();

            Assert.False(File.Exists(_service.GetLicenseFilePath()));
            Assert.Equal("FREE_NO_LICENSE", _service.ValidateCurrentLicense().StatusCode);
        }

        [Fact]
        public void EveryFeatureIsDeniedWithoutLicence()
        {
            // Every value of the enum is tried, and the feature name is used as the failure
            // message, so a feature added later is covered without changing this test.
            foreach (LicenseFeature feature in Enum.GetValues(typeof(LicenseFeature)))
            {
                Assert.False(_service.IsFeatureAllowed(feature, out var validation), feature.ToString());
                Assert.Equal("FREE_NO_LICENSE", validation.StatusCode);
            }
        }
    }
}
