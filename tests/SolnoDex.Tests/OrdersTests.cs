/*
 * Builds two sessions of orders on one pair, then checks the weighted prices over both sessions
 * and the profit figures of the first, all taken from the executions.
 */
using SolnoDex.models;
using Xunit;

namespace SolnoDex.Tests
{
    public class OrdersTests : TestBase
    {
        [Fact]
        public void SessionHistoryAndWAPricesComeFromTheExecutions()
        {
            const string qp = "BNNC_BTSP-BTC_USDT";
            QPItem.GenerateSessionID(qp);
            QPItem.AssignOrder("BNNC", "1", 100, qp, 0.03M);
            // Order 1 is declared for 0.03 and executes 0.02 at 100, then 0.01 at 130, under trade
            // ids a and b.
            QPItem.AssignOrder("BNNC", "1", 100, null, 0, 0.02M, "a");
            QPItem.AssignOrder("BNNC", "1", 130, null, 0, 0.01M, "b");
            QPItem sell = QPItem.AssignOrder("BTSP", "2", 120, qp, -0.03M, -0.03M);
            QPItem.GenerateSessionID(qp);
            QPItem next = QPItem.AssignOrder("BNNC", "3", 90, qp, 0.01M, 0.01M);

            WAPrice wa = QPItem.GetWAPrices(qp);
            // Over both sessions 0.03 + 0.01 = 0.04 was bought for 3.3 + 0.9 = 4.2, which is 105 a
            // unit.
            Assert.Equal((0.04M, 0.03M, 105M, 120M), (wa.bought, wa.sold, wa.buyPrice, wa.sellPrice));
            TradingHistory history = QPItem.GetTradingHistory(sell.SessionID);
            // The first session alone: 3.6 - 3.3 = 0.3 profit, and 0.3 / 3.3 gives 9.0909 percent.
            Assert.Equal((qp, 0.03M, 3.3M, 3.6M, 0.3M), (history.qp, history.volume, history.buyEquity, history.sellEquity, history.pl));
            Assert.Equal(9.0909M, decimal.Round(history.plPercent, 4));
            Assert.True(next.SessionID > sell.SessionID);
        }
    }
}
