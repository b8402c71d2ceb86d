namespace SolnoDex.models
{
    /// <summary>
    /// The order books of a spread tick. Rows are [price, volume].
    /// </summary>
    class Ob
    {
        public OrderBook left { get; set; }
        public OrderBook right { get; set; }
    }

    class OrderBook
    {
        public decimal[][] ask { get; set; }
        public decimal[][] bid { get; set; }
    }
}
