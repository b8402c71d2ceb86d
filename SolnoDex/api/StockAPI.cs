/*
 * Serves as the abstract base for exchange connectors. It holds API credentials, an HTTP client
 * and the connection flags, maps pair codes to exchange instrument names, and supplies default
 * volume and balance checks that subclasses override. Setting a credential clears Connected and
 * BalancesSent and raises a change flag, which KeysChanged reads and resets. When
 * SupportsSecretEncryption is true, the secret and passphrase are stored as Triple DES text in
 * Base64. The key comes from a string built from ExchangeName and the current Apikey, so Apikey
 * has to be set before them, and the static Decrypt reverses the step. Every balance check ends in
 * BalanceIsEnough, which by default reports nothing available.
 */
using SolnoDex.models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SolnoDex.api
{
      internal abstract class StockAPI : IDisposable
      {
            /// <summary>
            /// Set by each credential setter that stores a value, and reset only inside
            /// KeysChanged.
            /// </summary>
            private bool apiKeysWereChanged = false;
            /// <summary>
            /// CanGetHistory measures against this time but never updates it, so subclasses must
            /// stamp it after each history request.
            /// </summary>
            protected DateTime historySent;

            /// <summary>
            /// When encryption is supported, secret and passPhrase hold Base64 ciphertext rather
            /// than the text that was assigned.
            /// </summary>
            private string secret, passPhrase, apikey;
            internal virtual bool SupportsSecretEncryption => false;

            protected HttpClient client;
            internal bool Connected = false, BalancesSent = false;

            /// <summary>
            /// Static, so every connector shares it: exchange name, then group, then pair code to
            /// instrument name. It is indexed directly by ExchangeName, so once it is set the
            /// exchange's entry has to exist.
            /// </summary>
            internal static Dictionary<string, Dictionary<string, Dictionary<string, string>>> Instruments;

            internal string Apikey
            {
                  get => apikey;
                  // Unlike Secret and PassPhrase, this setter resets the flags even when the new
                  // value equals the old one.
                  set
                  {
                        apikey = value;

                        Connected = BalancesSent = false;
                        apiKeysWereChanged = true;
                  }
            }
            internal string Secret
            {
                  get => secret;
                  set
                  {
                        string secretString = value;
                        // The cipher key includes Apikey, so the same secret gives different
                        // stored text under different API keys. A blank or null value is stored as
                        // given.
                        if (SupportsSecretEncryption && !string.IsNullOrWhiteSpace(secretString))
                              secretString = Encrypt(secretString, ExchangeName + "En" + "cryptCode.Text.ToString" + "()" + Apikey);
                        else
                              secretString = value;

                        // The comparison is made after encryption. ECB with an unchanged key is
                        // deterministic, so assigning the same secret again under the same Apikey
                        // leaves the flags untouched.
                        if (secretString != secret)
                        {
                              secret = secretString;

                              Connected = BalancesSent = false;
                              apiKeysWereChanged = true;
                        }
                  }
            }
            internal string PassPhrase
            {
                  get => passPhrase;
                  set
                  {
                        string pass = value;
                        // Uses the same scheme as Secret but its own key string, and Decrypt must
                        // be given that same string.
                        if (SupportsSecretEncryption && !string.IsNullOrWhiteSpace(pass))
                              pass = Encrypt(pass, ExchangeName + "En" + "cryptCode.Text.ToStrin" + "()" + Apikey);
                        else
                              pass = value;

                        if (pass != passPhrase)
                        {
                              passPhrase = pass;

                              Connected = BalancesSent = false;
                              apiKeysWereChanged = true;
                        }
                  }
            }

            /// <summary>
            /// Returns the first match found across the exchange's groups. It returns the pair
            /// unchanged when the table is null or no group contains it.
            /// </summary>
            private string GetInstrumentName(string pPair)
            {
                  if (Instruments != null)
                        foreach (KeyValuePair<string, Dictionary<string, string>> kvp in Instruments[ExchangeName])
                              if (kvp.Value.ContainsKey(pPair))
                                    return kvp.Value[pPair];

                  return pPair;
            }
            protected bool KeysChanged(string pKey, string pSecret = null)
            {
                  if (apiKeysWereChanged || Apikey != pKey)
                  {
                        Apikey = pKey;

                        // Cleared after the assignment because the Apikey setter raises the flag
                        // again.
                        apiKeysWereChanged = false;
                        return true;
                  }
                  else
                        return false;
            }
            /// <summary>
            /// A call with a single argument binds here, because C# prefers the overload that needs
            /// no default argument.
            /// </summary>
            protected bool KeysChanged(string pKey)
            {
                  if (apiKeysWereChanged || this.Apikey != pKey)
                  {
                        this.Apikey = pKey;
                        

                        apiKeysWereChanged = false;
                        return true;
                  }
                  else
                        return false;
            }

            protected bool CanGetHistory()
            {
                  // Returns true only when connected and more than five minutes have passed since
                  // historySent. In that case it blocks the caller for two seconds first.
                  if (Connected && (DateTime.Now - historySent).TotalMinutes > 5)
                  {
                        Thread.Sleep(2000);
                        return true;
                  }

                  return false;
            }

            /// <summary>
            /// MD5 turns the key string into a 16-byte Triple DES key, used with ECB and PKCS7
            /// padding. If any exception occurs, its message is returned in place of the
            /// ciphertext.
            /// </summary>
            private string Encrypt(string pText, string pKey)//encrypting secret key and passphrase
            {
                  try
                  {
                        byte[] toEncryptArray = Encoding.UTF8.GetBytes(pText);
                        using MD5CryptoServiceProvider hashMd5 = new MD5CryptoServiceProvider();
                        byte[] keyArray = hashMd5.ComputeHash(Encoding.UTF8.GetBytes(pKey));
                        using TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider
                        {
                              Key = keyArray,
                              Mode = CipherMode.ECB,
                              Padding = PaddingMode.PKCS7
                        };
                        using ICryptoTransform cTransform = tdes.CreateEncryptor();
                        byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

                        return Convert.ToBase64String(resultArray, 0, resultArray.Length);
                  }
                  catch (Exception ex) { return ex.Message; }
            }
            protected string ComputeMd5(string pStr)
            {
                  StringBuilder sb = new StringBuilder();
                  using (MD5 md5 = MD5.Create())
                  {
                        md5.ComputeHash(Encoding.UTF8.GetBytes(pStr));
                        // Produces 32 lowercase hex characters, two for each of the 16 digest
                        // bytes.
                        for (int i = 0; i < md5.Hash.Length; i++)
                              sb.Append(md5.Hash[i].ToString("x2"));
                  }
                  return sb.ToString();
            }
            internal virtual string GetSymbol(string pQP)
            {
                  // An input longer than 12 characters loses its first 10; for example,
                  // "0123456789btc_usdt" becomes "btc_usdt".
                  string qp = pQP.Length > 12 ? pQP.Substring(10) : pQP;
                  // If qp has no underscore, IndexOf returns -1 and Substring throws
                  // ArgumentOutOfRangeException.
                  string symb = qp.Substring(0, qp.IndexOf('_'));
                  string instrumentValue = GetInstrumentName(qp);

                  // For example, "usdt_btc" becomes "btc_usdt".
                  if (ExchangeName == "DGFX" && instrumentValue.StartsWith("usdt_"))
                        return instrumentValue.Substring(5) + "_usdt";

                  if (!SupportsSecretEncryption)
                        if (instrumentValue.StartsWith("t"))
                        {
                              // Example: with qp "BTC_USD" mapped to "tBTCUSD", symb is "BTC". The
                              // Replace gives "BTCUSD", which differs from the mapped name, so the
                              // result is "BTCUST". Replace changes every occurrence of "USD".
                              string unprefixed = instrumentValue.Replace("t" + symb, symb);
                              if (instrumentValue != unprefixed)
                                    instrumentValue = unprefixed.Replace("USD", "UST");
                        }

                  return instrumentValue;
            }
            internal static string Decrypt(string pText, string pKey)
            {
                  try
                  {
                        // Strips NUL characters before Base64 decoding. Bad Base64 or the wrong
                        // key string makes it return an exception message instead of the text.
                        byte[] toDecryptArray = Convert.FromBase64String(pText.Replace("\0", null));

                        using MD5CryptoServiceProvider hashMd5 = new MD5CryptoServiceProvider();
                        byte[] keyArray = hashMd5.ComputeHash(Encoding.UTF8.GetBytes(pKey));
                        using TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
                        tdes.Key = keyArray;
                        tdes.Mode = CipherMode.ECB;
                        tdes.Padding = PaddingMode.PKCS7;
                        using ICryptoTransform cTransform = tdes.CreateDecryptor();
                        byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);

                        return Encoding.UTF8.GetString(resultArray);
                  }
                  catch (Exception ex) { return ex.Message; }
            }
            /// <summary>
            /// Both assigners bypass the setters: there is no encryption, and Connected,
            /// BalancesSent and the change flag keep their values.
            /// </summary>
            internal void AssignSecret(string pSecret)
            {
                  secret = pSecret;
            }
            internal void AssignPassPhrase(string pPassPhrase)
            {
                  passPhrase = pPassPhrase;
            }

            internal abstract decimal OrderExecution(QPItem pOrder);
            internal abstract bool CancelOrder(QPItem pOrder);

            /// <summary>
            /// Carries trade or expiry details for OnTE and OnOrderExpired.
            /// </summary>
            internal class TEEventArgs : EventArgs
            {
                  internal decimal Volume, Price;
                  internal string OrderID, Symbol, QP, Data, TrdSeq;
            }
            internal class BalanceEventArgs : EventArgs
            {
                  internal ExchangeBalances Balances;
            }
            internal class StringEventArgs : EventArgs
            {
                  internal string Data;
            }

            //методы расчета объема
            internal virtual decimal GetPureVolumeMultiplier()
            {
                  return 1M;
            }

            internal virtual decimal GetVolumeToBuyWithoutFee(string pSymbol, decimal pVolume)
            {
                  return pVolume;
            }
            internal virtual decimal GetVolumeToBuyWithFee(string pSymbol, decimal pVolume)
            {
                  return pVolume;
            }
            /// <summary>
            /// By default it reports no balance; subclasses that trade override it.
            /// </summary>
            internal virtual bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable)
            {
                  pAvailable = 0;
                  return false;
            }
            internal virtual bool BalanceIsEnough(string pSymbol, decimal pNeededVolume, out decimal pAvailable, out decimal pFrozen)
            {
                  // The default never reports frozen funds.
                  pFrozen = 0;
                  return BalanceIsEnough(pSymbol, pNeededVolume, out pAvailable);
            }
            internal virtual bool BalanceIsEnoughToBuy(string pSymbol, decimal pNeededVolume, out decimal pAvailable)
            {
                  // Treated as a sell check with price 0, which is never used on that path, so the
                  // balance checked is the base coin of the pair.
                  return BalanceIsEnoughToSell(pSymbol, pNeededVolume, 0, out pAvailable);
            }
            internal virtual bool BalanceIsEnoughToBuy(string pSymbol, decimal pNeededVolume, decimal pPrice, out decimal pAvailable)
            {
                  // Buying is paid in the quote currency; the volume it can buy is handed back.
                  bool enough = BalanceIsEnough(GetSymbolToBuy(pSymbol), GetVolumeToBuyWithFee(pSymbol, pNeededVolume) * pPrice, out pAvailable);
                  // Example: pair "btc_usdt", volume 0.5, price 20000 with default fees. It checks
                  // 10000 "usdt", and an available 5000 comes back as 0.25. A price of 0 throws
                  // DivideByZeroException.
                  pAvailable = GetVolumeToBuyWithoutFee(pSymbol, pAvailable / pPrice);
                  return enough;
            }
            internal virtual string GetSymbolToBuy(string pSymbol)
            {
                  // "btc_usdt" gives "usdt". With no underscore, IndexOf returns -1 and the whole
                  // string comes back.
                  return pSymbol.Substring(pSymbol.IndexOf('_') + 1);
            }
            internal virtual bool BalanceIsEnoughToSell(string pSymbol, decimal pNeededVolume, decimal pPrice, out decimal pAvailable)
            {
                  // For example, "btc_usdt" becomes "btcusdt", then "BTCUSDT", then "BTC".
                  // Upper-casing happens before "USDT" and "USD" are removed, while the
                  // "coin-usdt-" removal is case-sensitive.
                  string symb = GetSymbol(pSymbol).Replace("coin-usdt-", "").Replace("_", "").Replace(":", "").Replace("-", "").ToUpper().Replace("USDT", "").Replace("USD", "");
                  return BalanceIsEnough(symb, pNeededVolume, out pAvailable);
            }
            public virtual string ExecuteMethod(string pMethod, string pHttpMethod, string pKey, string pSecret)
            {
                  return null;
            }
            internal virtual decimal GetBalance(string pSymbol)
            {
                  return 0M;
            }
            internal virtual bool VolumeIsGood(string pSymbol, decimal pVolume, decimal pPrice)
            {
                  // Needs at least 0.0002 volume and a notional above 1, or above 10 when the
                  // price exceeds 1000. At price 20000, a volume of 0.0004 gives 8 and fails,
                  // while 0.0006 gives 12 and passes.
                  return pVolume >= 0.0002M && pVolume * pPrice > 1 * (pPrice > 1000M ? 10 : 1);
            }

            public void Dispose()
            {
                  if (client != null)
                        client.Dispose();
            }

            internal abstract string Buy(string pQP, decimal pVolume, decimal pPrice);
            internal abstract string Sell(string pQP, decimal pVolume, decimal pPrice);

            internal virtual event EventHandler OnSystemMaintenance;
            internal virtual event EventHandler<TEEventArgs> OnTE, OnOrderExpired;
            internal virtual event EventHandler<BalanceEventArgs> OnGetBalances;
            internal virtual event EventHandler<StringEventArgs> OnMessage;
            internal abstract bool GetBalances();
            public abstract bool IsAlive(string pKey, string pSecret, string pPassphrase);
            /// <summary>
            /// Used both as the Instruments key and inside the encryption key string, so it must
            /// stay constant for a connector's lifetime.
            /// </summary>
            public abstract string ExchangeName { get; }

            public abstract string[] GetDepositsWithdrawals();
      }
}
