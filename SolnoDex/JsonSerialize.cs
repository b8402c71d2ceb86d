using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SolnoDex
{
    class JsonSerialize
    {
        private class JsonTextWriterOptimized : JsonTextWriter
        {
            public JsonTextWriterOptimized(TextWriter textWriter) : base(textWriter) { }

            public override void WriteValue(decimal value)
            {
                // Rounds half-to-even to eight decimals, so at most eight fractional digits reach
                // the JSON text.
                value = Math.Round(value, 8);
                value = Math.Round((value + 0.000000001M) / 100000000M * 100000000M - 0.000000001M, 8);
                base.WriteValue(value);
            }
        }

        /// <summary>
        /// Writes compact JSON with the invariant culture. Tries twice, 50 ms apart, each time on
        /// an empty builder and a new writer; the second failure is thrown to the caller.
        /// </summary>
        internal static string Serialize(object pObject)
        {
            var serializer = JsonSerializer.Create();
            StringBuilder sb = new StringBuilder(256);
            for (int i = 0; i < 2; i++)
            {
                sb.Clear();
                using (JsonTextWriter jw = new JsonTextWriterOptimized(new StringWriter(sb, CultureInfo.InvariantCulture)))
                {
                    jw.Formatting = Formatting.None;
                    try
                    {
                        // The break skips the pause once serialization succeeds.
                        serializer.Serialize(jw, pObject);
                        break;
                    }
                    catch when (i == 0)
                    {
                    }
                }
                Thread.Sleep(50);
            }
            return sb.ToString();
        }
    }
}
