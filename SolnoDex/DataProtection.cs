using System.Security.Cryptography;

namespace SolnoDex
{
    /// <summary>
    /// Encrypts the settings file for the current Windows user.
    /// </summary>
    internal static class DataProtection
    {
        internal static byte[] Protect(byte[] pData)
        {
            return ProtectedData.Protect(pData, null, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Returns null for bytes that can't be decrypted.
        /// </summary>
        internal static byte[] Unprotect(byte[] pData)
        {
            try
            {
                return ProtectedData.Unprotect(pData, null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
