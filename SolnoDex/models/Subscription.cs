using System;
using System.Linq;

namespace SolnoDex.models
{
    /// <summary>
    /// A trade slot from the platform, with the engine's own state of it.
    /// </summary>
    internal class Subscription
    {
        public string QP { get; set; }
        public decimal Amount { get; set; }
        public decimal Open { get; set; }
        public decimal Close { get; set; }
        public decimal MinSpread { get; set; }
        public string Status { get; set; }
        public string TradeStatus { get; set; }
        public bool ExecutingForceClose { get; set; }
        public DateTime LastMessageTime { get; set; }

        internal decimal GetBoughtAmount()
        {
            return QPItem.Orders.Where(i => i.QP == QP && i.ExchangeName == QP.Substring(0, 4)).Sum(i => i.ExecutedVolume);
        }

        internal decimal GetSoldAmount()
        {
            return -QPItem.Orders.Where(i => i.QP == QP && i.ExchangeName == QP.Substring(5, 4)).Sum(i => i.ExecutedVolume);
        }
    }
}
