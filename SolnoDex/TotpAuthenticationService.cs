/*
 * Derives numeric one-time codes from a shared secret and the clock. Time since the Unix epoch is
 * cut into fixed-length steps, and the step number, with an optional modifier string appended, is
 * hashed with HMAC-SHA1 keyed by the secret. The hash is then truncated to a decimal code of the
 * configured length. GenerateCode does this for the current step; ValidateCode does it for a
 * window of steps around the current one and accepts any match. Both paths share ComputeTotp, so a
 * code only validates with the same secret, length, step duration and modifier string it was
 * generated with.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SolnoDex
{
    public sealed class TotpAuthenticationService
    {
        /// <summary>
        /// UTF-8 without a byte order mark that throws on invalid characters, so a modifier with
        /// unpaired surrogates fails instead of being silently replaced.
        /// </summary>
        private readonly Encoding _encoding;
        private readonly int _length;
        private readonly TimeSpan _timestep;
        private readonly DateTime _unixEpoch;

        public TotpAuthenticationService(int length, int duration = 30)
        {
            _length = length;
            _encoding = new UTF8Encoding(false, true);
            _timestep = TimeSpan.FromSeconds(duration);
            _unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>
        /// Whole steps elapsed since the epoch; with the default 30 s step, 95 s after the epoch
        /// gives 950,000,000 / 300,000,000 ticks = 3.
        /// </summary>
        private ulong CurrentTimeStepNumber { get { return (ulong)(TimeElapsed.Ticks / _timestep.Ticks); } }
        private TimeSpan TimeElapsed { get { return DateTime.UtcNow - _unixEpoch; } }

        public int GenerateCode(byte[] securityToken, string modifier = null)
        {
            if (securityToken == null)
                throw new ArgumentNullException("securityToken");

            using (var hashAlgorithm = new HMACSHA1(securityToken))
                return ComputeTotp(hashAlgorithm, CurrentTimeStepNumber, modifier);
        }

        /// <summary>
        /// The code is compared against 2 * timeSteps + 1 steps, so timeSteps 1 accepts the
        /// previous, current and next step; a negative timeSteps checks nothing and returns false.
        /// channel must equal the modifier used when generating.
        /// </summary>
        public bool ValidateCode(byte[] securityToken, int code, int timeSteps, string channel = null)
        {
            if (securityToken == null)
                throw new ArgumentNullException("securityToken");

            using (var hashAlgorithm = new HMACSHA1(securityToken))
            {
                // A negative i cast to ulong is a huge value, and in unchecked arithmetic the sum
                // wraps round, so i = -1 yields the previous step number.
                for (int i = -timeSteps; i <= timeSteps; ++i)
                    if (ComputeTotp(hashAlgorithm, CurrentTimeStepNumber + (ulong)i, channel) == code)
                        return true;
            }
            return false;
        }

        private byte[] ApplyModifier(byte[] input, string modifier)
        {
            if (string.IsNullOrEmpty(modifier))
                return input;

            var modifierBytes = _encoding.GetBytes(modifier);
            var combined = new byte[checked(input.Length + modifierBytes.Length)];
            Buffer.BlockCopy(input, 0, combined, 0, input.Length);
            Buffer.BlockCopy(modifierBytes, 0, combined, input.Length, modifierBytes.Length);
            return combined;
        }

        private int ComputeTotp(HashAlgorithm algorithm, ulong timestepNumber, string modifier)
        {
            // The step number becomes 8 big-endian counter bytes; the modifier bytes, if any,
            // follow them.
            var counter = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((long)timestepNumber));
            var hash = algorithm.ComputeHash(ApplyModifier(counter, modifier));
            // The low 4 bits of the last hash byte pick where 4 bytes are read; e.g. a last byte
            // 0x5A gives offset 10, reading bytes 10 to 13. The top bit is masked off, so the
            // value is a non-negative 31-bit int.
            var offset = hash[hash.Length - 1] & 0xf;
            var binaryCode = ((hash[offset] & 0x7f) << 24) |
                             ((hash[offset + 1] & 0xff) << 16) |
                             ((hash[offset + 2] & 0xff) << 8) |
                             (hash[offset + 3] & 0xff);
            // Keeps the last _length decimal digits; for length 6, 1234567890 gives 567890.
            // Leading zeros are lost because the result is an int.
            var mod = (int)Math.Pow(10, _length);
            return binaryCode % mod;
        }
    }
}
