using Xunit;

namespace SolnoDex.Tests
{
    public class JsonSerializeTests
    {
        [Fact]
        public void DecimalsAreRoundedHalfToEvenToEightPlaces()
        {
            Assert.Equal("{\"a\":0.12345679,\"b\":0.12345678,\"c\":2.50000000}", JsonSerialize.Serialize(new { a = 0.123456789M, b = 0.123456785M, c = 2.5M }));
        }
    }
}
