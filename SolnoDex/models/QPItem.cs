using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SolnoDex.models
{
    /// <summary>
    /// One order on one exchange. ExecutedVolume is signed: positive for a buy, negative for a sell.
    /// </summary>
    internal class QPItem
    {
        private static readonly object lockOrders = new object();
        private static readonly Dictionary<string, long> sessions = new Dictionary<string, long>();
        private static long lastSessionID;

        internal static ObservableCollection<QPItem> Orders = new ObservableCollection<QPItem>();

        public string OrderID { get; set; }
        public string ExchangeName { get; set; }
        public string QP { get; set; }
        public decimal Price { get; set; }
        public decimal OriginalVolume { get; set; }
        public decimal ExecutedVolume { get; set; }
        public long SessionID { get; set; }
        public DateTime Timestamp { get; set; }
        public bool UnknownOrderSent { get; set; }
        /// <summary>
        /// The trade sequence ids already counted in ExecutedVolume.
        /// </summary>
        public List<string> TrdSeqs { get; set; } = new List<string>();

        /// <summary>
        /// An order is new for 30 seconds, while the exchange may not have reported on it yet.
        /// </summary>
        public bool IsNewbye => (DateTime.Now - Timestamp).TotalSeconds < 30;

        /// <summary>
        /// Starts a new session for the QP. Ids are ticks, made to grow past every id already used.
        /// </summary>
        internal static void GenerateSessionID(string pQP)
        {
            lock (sessions)
            {
                long id = Math.Max(DateTime.UtcNow.Ticks, lastSessionID + 1);
                foreach (QPItem order in Orders.ToList())
                    id = Math.Max(id, order.SessionID + 1);
                lastSessionID = id;
                sessions[pQP] = id;
            }
        }

        private static long GetSessionID(string pQP)
        {
            lock (sessions)
            {
                if (!sessions.ContainsKey(pQP))
                {
                    QPItem last = Orders.LastOrDefault(i => i.QP == pQP);
                    if (last == null)
                        GenerateSessionID(pQP);
                    else
                        sessions[pQP] = last.SessionID;
                }
                return sessions[pQP];
            }
        }

        /// <summary>
        /// Finds the order or adds it, fills the QP and original volume it lacks, and counts an
        /// execution once for each trade sequence id. Price becomes the executions' weighted price.
        /// </summary>
        internal static QPItem AssignOrder(string pExchangeName, string pOrderID, decimal pPrice, string pQP, decimal pOriginalVolume, decimal pExecutedVolume = 0, string pTrdSeq = null)
        {
            lock (lockOrders)
            {
                QPItem order = Orders.FirstOrDefault(i => i.ExchangeName == pExchangeName && i.OrderID == pOrderID);
                bool isNew = order == null;
                if (isNew)
                    order = new QPItem { ExchangeName = pExchangeName, OrderID = pOrderID, Price = pPrice, Timestamp = DateTime.Now };
                if (order.QP == null && pQP != null)
                {
                    order.QP = pQP;
                    order.SessionID = GetSessionID(pQP);
                }
                if (order.OriginalVolume == decimal.Zero)
                    order.OriginalVolume = pOriginalVolume;
                if (pExecutedVolume != decimal.Zero && (pTrdSeq == null || !order.TrdSeqs.Contains(pTrdSeq)))
                {
                    if (pTrdSeq != null)
                        order.TrdSeqs.Add(pTrdSeq);
                    decimal executed = Math.Abs(order.ExecutedVolume);
                    order.Price = (order.Price * executed + pPrice * Math.Abs(pExecutedVolume)) / (executed + Math.Abs(pExecutedVolume));
                    order.ExecutedVolume += pExecutedVolume;
                }
                if (isNew)
                    Orders.Add(order);
                else
                {
                    int index = Orders.IndexOf(order);
                    Orders.Move(index, index);
                }
                return order;
            }
        }

        /// <summary>
        /// Bought is the net executed volume on the left exchange, sold minus that on the right one.
        /// </summary>
        internal static WAPrice GetWAPrices(string pQP)
        {
            List<QPItem> orders = Orders.Where(i => i.QP == pQP).ToList();
            List<QPItem> buys = orders.Where(i => i.ExchangeName == pQP.Substring(0, 4) && i.ExecutedVolume > decimal.Zero).ToList();
            List<QPItem> sells = orders.Where(i => i.ExchangeName == pQP.Substring(5, 4) && i.ExecutedVolume < decimal.Zero).ToList();
            return new WAPrice
            {
                qp = pQP,
                bought = orders.Where(i => i.ExchangeName == pQP.Substring(0, 4)).Sum(i => i.ExecutedVolume),
                sold = -orders.Where(i => i.ExchangeName == pQP.Substring(5, 4)).Sum(i => i.ExecutedVolume),
                buyPrice = WeightedPrice(buys),
                sellPrice = WeightedPrice(sells)
            };
        }

        private static decimal WeightedPrice(List<QPItem> pOrders)
        {
            decimal volume = pOrders.Sum(i => Math.Abs(i.ExecutedVolume));
            return volume == decimal.Zero ? decimal.Zero : pOrders.Sum(i => Math.Abs(i.ExecutedVolume) * i.Price) / volume;
        }

        internal static TradingHistory GetTradingHistory(long pSessionID)
        {
            List<QPItem> orders = Orders.Where(i => i.SessionID == pSessionID).ToList();
            var result = new TradingHistory
            {
                qp = orders.FirstOrDefault()?.QP,
                sessionID = pSessionID,
                volume = orders.Where(i => i.ExecutedVolume > decimal.Zero).Sum(i => i.ExecutedVolume),
                buyEquity = orders.Where(i => i.ExecutedVolume > decimal.Zero).Sum(i => i.ExecutedVolume * i.Price),
                sellEquity = orders.Where(i => i.ExecutedVolume < decimal.Zero).Sum(i => -i.ExecutedVolume * i.Price)
            };
            result.pl = result.sellEquity - result.buyEquity;
            result.plPercent = result.buyEquity == decimal.Zero ? decimal.Zero : 100 * result.pl / result.buyEquity;
            return result;
        }
    }

    internal class WAPrice
    {
        public string qp;
        public decimal bought, sold, buyPrice, sellPrice;

        public override string ToString()
        {
            return qp + "\nBought: " + bought + " at " + buyPrice + "\nSold: " + sold + " at " + sellPrice;
        }
    }

    internal class TradingHistory
    {
        public string qp;
        public long sessionID;
        public decimal volume, buyEquity, sellEquity, pl, plPercent;
    }

    internal class QPItemComparer : IEqualityComparer<QPItem>
    {
        public bool Equals(QPItem x, QPItem y)
        {
            return x?.QP == y?.QP && x?.SessionID == y?.SessionID;
        }

        public int GetHashCode(QPItem obj)
        {
            return (obj.QP ?? string.Empty).GetHashCode() ^ obj.SessionID.GetHashCode();
        }
    }
}
