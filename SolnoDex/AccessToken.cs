/*
 * Two value types hold an access token reply: a success flag wrapping the token, its status text
 * and expiry.
 */
using System;

namespace SolnoDex
{
    internal struct AccessTokenResult
    {
        public string Token { get; set; }
        public string Status { get; set; }
        internal DateTime Expires;
    }

    internal struct AccessToken
    {
        public bool Success { get; set; }
        public AccessTokenResult Result { get; set; }
    }

}
