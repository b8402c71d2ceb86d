/*
 * Plain data structs with no behaviour: a request outcome with an error flag, locked and free
 * balances per key with an update stamp, and history entries.
 */
using System.Collections.Generic;

namespace SolnoDex
{
    internal struct RequestResult
    {
        internal string Result;
        /// <summary>
        /// Defaults to false, so an unset result reads as success.
        /// </summary>
        internal bool Error;
    }
}

namespace SolnoDex.models
{
    internal struct BalanceElements
    {
        public decimal locked;
        public decimal free;
    }

    internal struct ExchangeBalances
    {
        public Dictionary<string, BalanceElements> balances;
        public string updatedAt;
    }

    internal struct HistoryItem
    {
        public string createdAt;
        public decimal amount;
        public string symbol;
        public string type;
    }
}
