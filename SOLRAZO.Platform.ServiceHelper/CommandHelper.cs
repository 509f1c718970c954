/*
 * Turns a hex-encoded AES ciphertext into a UTF-8 string with a key held in the class, and
 * CertificateHelper uses the result as a batch argument and PFX password. Decryption uses ECB mode
 * with PKCS7 padding. HexStringToByteArray converts both the key and the input from hex.
 */
using SOLRAZO.Platform.Logging;
using System;
using System.Security.Cryptography;
using System.Text;

namespace SOLRAZO.Platform.ServiceHelper
{
    /// <summary>
    /// Commandhelper
    /// </summary>
    public static class CommandHelper
    {
        #region Private Members
        private const string passsKeyPhrase = "<AES_KEY_HEX>";
        #endregion

        #region Public Methods

        /// <summary>
        /// Method to Help with the Command
        /// </summary>
        /// <param name="rawText"></param>
        /// <returns></returns>
        public static string HelpWithCommand(string rawText)
        {
            if (rawText == null)
            {
                return null;
            }

            // These conversions run outside the try, so an odd-length or non-hex input throws to
            // the caller instead of being logged.
            byte[] passwordBytes = HexStringToByteArray(passsKeyPhrase);
            byte[] rawPassword = HexStringToByteArray(rawText);

            ICryptoTransform encrypt = null;
            try
            {
                // The key must decode to 16, 24 or 32 bytes; any other length throws when assigned
                // and ends in the catch, which returns an empty string.
                using (AesCryptoServiceProvider aesServiceProvider = new AesCryptoServiceProvider()
                {
                    Key = passwordBytes,
                    Mode = CipherMode.ECB,
                    Padding = PaddingMode.PKCS7
                })
                {
                    encrypt = aesServiceProvider.CreateDecryptor();
                    byte[] descByteArr = encrypt.TransformFinalBlock(rawPassword, 0, rawPassword.Length);
                    // Clear wipes the provider's key material before the plaintext is returned.
                    aesServiceProvider.Clear();

                    return Encoding.UTF8.GetString(descByteArr);
                }
            }
            catch (Exception ex)
            {
                // A wrong key or bad padding ends here; the method then returns "" rather than
                // null, so callers cannot tell failure from empty plaintext.
                Logger.Instance.Error("Error occured while data processing in HelpWithCommand: " + ex.Message);
            }
            finally
            {
                if (encrypt != null)
                {
                    encrypt.Dispose();
                }

            }
            return "";
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Method to get Bytearray 
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        private static byte[] HexStringToByteArray(string inputString)
        {
            if (inputString == null)
            {
                return null;
            }

            if (inputString.Length == 0)
            {
                return new byte[] { };
            }

            // Two hex characters make one byte, so "0aFF" gives {0x0A, 0xFF}, while "0aF" is
            // rejected here.
            if (inputString.Length % 2 != 0)
            {
                throw new Exception("Hex strings have an even number of characters and you have got an odd number of characters!");
            }

            var bytelength = inputString.Length / 2;
            var outputArray = new byte[bytelength];
            for (int i = 0; i < bytelength; i++)
            {
                var hexvalue = inputString.Substring(i * 2, 2);
                try
                {
                    // Base-16 parsing accepts either letter case; a pair such as "zz" throws and
                    // is wrapped with a clearer message.
                    outputArray[i] = Convert.ToByte(hexvalue, 16);
                }
                catch (Exception ex)
                {
                    throw new Exception("Part of your \"hex\" string contains a non-hex value.", ex);
                }
            }
            return outputArray;
        }
        #endregion
    }
}
