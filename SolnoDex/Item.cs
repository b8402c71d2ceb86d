/*
 * Holds a value type that carries a single string code.
 */
namespace SolnoDex
{
    internal struct Item
    {
        public string Code { get; set; }
    }
}
