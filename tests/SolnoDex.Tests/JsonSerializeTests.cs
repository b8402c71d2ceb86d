/*
 * Checks that JsonSerialize writes decimals to eight places, rounding half to even, and that a
 * serialization whose getter throws once is redone from the start.
 */
using Xunit;

namespace SolnoDex.Tests
{
    public class JsonSerializeTests
    {
        [Fact]
        public void DecimalsAreRoundedHalfToEvenToEightPlaces()
        {
            // 0.123456785 sits exactly on a half and goes down to the even 8, while 2.5 is padded
            // to eight zeros.
            Assert.Equal("{\"a\":0.12345679,\"b\":0.12345678,\"c\":2.50000000}", JsonSerialize.Serialize(new { a = 0.123456789M, b = 0.123456785M, c = 2.5M }));
        }

        [Fact]
        public void AFailedTryIsWrittenAgainWholeAndASecondFailureIsThrown()
        {
            Assert.Equal("{\"a\":1,\"b\":2}", JsonSerialize.Serialize(new FailingGetter(1)));
            Assert.ThrowsAny<System.Exception>(() => JsonSerialize.Serialize(new FailingGetter(2)));
        }

        private class FailingGetter
        {
            private int failures;
            internal FailingGetter(int pFailures) { failures = pFailures; }
            public int a => 1;
            /// <summary>
            /// The first pFailures reads of b throw. With one failure the second try succeeds; with
            /// two, the second try throws too.
            /// </summary>
            public int b => failures-- > 0 ? throw new System.InvalidOperationException() : 2;
        }
    }
}
