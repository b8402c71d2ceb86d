/*
 * Checks TotpAuthenticationService against a fixed base32 key, including codes computed by the
 * OtpNet library.
 */
using OtpNet;
using Xunit;

namespace SolnoDex.Tests
{
    public class TotpAuthenticationServiceTests
    {
        [Fact]
        public void GeneratedCodeValidatesAndMatchesTheStandard()
        {
            byte[] key = Base32Encoding.ToBytes("JBSWY3DPEHPK3PXP");
            var totp = new TotpAuthenticationService(6);
            int code = totp.GenerateCode(key);

            Assert.True(totp.ValidateCode(key, code, 1));
            // The next six-digit value, wrapped at 1000000, is rejected.
            Assert.False(totp.ValidateCode(key, (code + 1) % 1000000, 1));
            Assert.True(totp.ValidateCode(key, int.Parse(new Totp(key).ComputeTotp()), 1));
        }
    }
}
