using SolnoDex.models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolnoDex.api
{
    /// <summary>
    /// Suppresses repeated entry or exit signals for a pair; the return value is true when the
    /// signal should be skipped.
    /// </summary>
    internal class Antishoom
    {
        private static Dictionary<string, DateTime> dicSignalTime;

        /// <summary>
        /// Starts and finishes are timed under separate keys, so an exit never suppresses an entry.
        /// </summary>
        internal static bool IsGoodToStart(string pQP, decimal pSpread)
        {
            bool skip = false;

            if (dicSignalTime == null)
            {
                dicSignalTime = new Dictionary<string, DateTime>();
            }

            // Stays MinValue when there is no subscription or the threshold is not met, and that
            // value is still stored, so the next qualifying signal is never treated as a repeat.
            DateTime sentTime = DateTime.MinValue;
            string key = pQP + "start";
            Subscription sub = UserInfo.User.Subscriptions.FirstOrDefault(i => (i.QP == pQP));
            if (sub != null)
            {
                if (pSpread <= sub.Open)
                {
                    sentTime = DateTime.Now;
                    // разница в более чем 9 секунд считается нормальным сигналом
                    // если в течение 9 секунд идут несколько сигналов на округлении, значит, это может быть кривая цена.
                    if (dicSignalTime.ContainsKey(key))
                    {
                        // A gap of 8.9 s is skipped, 9.0 s passes. The gap is not cast to int: the
                        // one from MinValue would overflow and count as a repeat.
                        if ((sentTime - dicSignalTime[key]).TotalSeconds < 9)
                        {
                            skip = true;
                        }
                    }
                }
            }

            // Stored even when skipped, so a steady stream of signals under 9 seconds apart keeps
            // being skipped.
            dicSignalTime[key] = sentTime;

            return skip;

        }

        internal static bool IsGoodToFinish(string pQP, decimal pSpread)
        {
            bool skip = false;
            if (dicSignalTime == null)
            {
                dicSignalTime = new Dictionary<string, DateTime>();
            }

            DateTime sentTime = DateTime.MinValue;
            string key = pQP + "finish";
            Subscription sub = UserInfo.User.Subscriptions.FirstOrDefault(i => (i.QP == pQP));
            if (sub != null)
            {
                // Exit triggers when the spread reaches or exceeds Close, mirroring the entry test
                // against Open.
                if (pSpread >= sub.Close)
                {
                    sentTime = DateTime.Now;

                    // разница в более чем 9 секунд считается нормальным сигналом
                    // если в течение 9 секунд идут несколько сигналов на округлении, значит, это может быть кривая цена.
                    if (dicSignalTime.ContainsKey(key))
                    {
                        if ((sentTime - dicSignalTime[key]).TotalSeconds < 9)
                        {
                            skip = true;
                        }
                    }
                }
            }

            dicSignalTime[key] = sentTime;


            return skip;

        }

        
    }
}
