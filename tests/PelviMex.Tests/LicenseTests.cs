using PelviMex.Core.Licensing;
using Xunit;

namespace PelviMex.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void Smoke() { Assert.Equal("PCDC1-", LicenseTokenCodec.TokenPrefix); }
    }
}
