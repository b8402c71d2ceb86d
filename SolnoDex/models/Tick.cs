/*
 * Tick holds a spread, a back spread and an Ob; SpreadTick pairs a Tick with its QP string, which
 * it cuts into parts at fixed positions.
 */
using System;

namespace SolnoDex.models
{
    struct Tick
    {
        public decimal Spread { get; set; }
        public decimal Back_spread { get; set; }
        public Ob ob { get; set; }
    }

    struct SpreadTick
    {
        internal string Left
        {
            get
            {
                return QP.Substring(0, 4);
            }
        }
        /// <summary>
        /// Reads characters 5 to 8, so a QP shorter than 9 characters throws here.
        /// </summary>
        internal string Right
        {
            get
            {
                return QP.Substring(5, 4);
            }
        }
        internal string Symbol
        {
            get
            {
                return QP.Substring(10);
            }
        }
        internal string LeftSymbol
        {
            get
            {
                // Throws when Symbol has no underscore, since IndexOf then gives -1.
                return Symbol.Substring(0, Symbol.IndexOf('_'));
            }
        }
        internal string RightSymbol
        {
            get
            {
                // With no underscore, IndexOf gives -1, so the whole Symbol is returned.
                return Symbol.Substring(Symbol.IndexOf('_') + 1);
            }
        }
        public string QP { get; set; }
        public Tick tick { get; set; }
    }
}
