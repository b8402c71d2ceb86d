using SolnoDex.api;
using SolnoDex.models;
using Xunit;

namespace SolnoDex.Tests
{
    public class AntishoomTests : TestBase
    {
        /// <summary>
        /// As written: true for a qualifying signal that repeats one within 9 seconds; a
        /// non-qualifying one resets the count; starts and finishes are timed apart.
        /// </summary>
        [Fact]
        public void RepeatWithinNineSecondsIsFlaggedPerDirection()
        {
            string qp = "BNNC_BTSP-ETH_USDT";
            UserInfo.User.Subscriptions.Add(new Subscription { QP = qp, Amount = 1, Open = 0.5M, Close = 0.2M });

            Assert.False(Antishoom.IsGoodToStart(qp, 0.4M));
            Assert.True(Antishoom.IsGoodToStart(qp, 0.5M));
            Assert.False(Antishoom.IsGoodToFinish(qp, 0.3M));
            Assert.False(Antishoom.IsGoodToStart(qp, 0.6M));
            Assert.False(Antishoom.IsGoodToStart(qp, 0.4M));
            Assert.False(Antishoom.IsGoodToStart("BNNC_BTSP-XRP_USDT", 0.1M));
        }
    }
}
