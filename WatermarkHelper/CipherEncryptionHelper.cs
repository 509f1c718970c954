namespace WatermarkHelper
{
    using System;
    using System.Security.Cryptography;
    using System.IO;
    using System.Text;
    /// <summary>
    /// There are two incompatible formats. The Old methods give base64 of CBC output with a key
    /// derived by PasswordDeriveBytes and a fixed IV. Encrypt and Decrypt give uppercase hex of AES
    /// ECB output with PKCS7 padding and a key parsed from hex.
    /// </summary>
    public static class CipherEncryptionHelper
    {
        /// <summary>
        /// These 16 characters give 16 bytes in both UTF8 and ASCII, which matches the 128-bit
        /// Rijndael block. That is why OldEncrypt (UTF8) and OldDecrypt (ASCII) agree.
        /// </summary>
        private const string initVector = "tu89geji340t89u2";
        // This constant is used to determine the keysize of the encryption algorithm in bits.
        // We divide this by 8 within the code below to get the equivalent number of bytes.
        private const int keysize = 256;

        [Obsolete("Use Encrypt()")]
        public static string OldEncrypt(string dataToEncrypt)
        {
            // This passkey is a password for PasswordDeriveBytes, not hex. It must equal the one
            // in OldDecrypt, or the derived 32-byte keys differ.
            string passkey = "0000000000000000000000000000000000000000000000000000000000000000";
            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null;
            PasswordDeriveBytes password = null;
            RijndaelManaged symmetricKey = null;
            byte[] cipherTextBytes = null;
            try
            {
                // Convert the initialization vector into a byte array.
                byte[] initVectorBytes = Encoding.UTF8.GetBytes(initVector);

                // Convert our plaintext into a byte array.
                // Let us assume that plaintext contains UTF8-encoded characters.
                byte[] plainTextBytes = Encoding.UTF8.GetBytes(dataToEncrypt);

                // First, we must create a password, from which the key will be derived.
                password = new PasswordDeriveBytes(passkey, null);
                // Use the password to generate pseudo-random bytes for the encryption
                // key. Specify the size of the key in bytes (instead of bits).
                byte[] keyBytes = password.GetBytes(keysize / 8);

                // Create uninitialized Rijndael encryption object.
                symmetricKey = new RijndaelManaged();
                // It is reasonable to set encryption mode to Cipher Block Chaining
                // (CBC). Use default options for other symmetric key parameters.
                symmetricKey.Mode = CipherMode.CBC;

                // Generate encryptor from the existing key bytes and initialization 
                // vector. Key size will be defined based on the number of the key 
                // bytes.
                ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);

                // Define memory stream which will be used to hold encrypted data.
                memoryStream = new MemoryStream();

                // Define cryptographic stream (always use Write mode for encryption).
                cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
                // Start encrypting.
                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);

                // Finish encrypting.
                cryptoStream.FlushFinalBlock();

                // Convert our encrypted data from a memoryStream into a byte array.
                cipherTextBytes = memoryStream.ToArray();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (cryptoStream != null)
                {
                    cryptoStream.Close();
                    cryptoStream.Dispose();
                }

                if (memoryStream != null)
                {
                    memoryStream.Close();
                    memoryStream.Dispose();
                }

                if (password != null)
                {
                    password.Dispose();
                }

                if (symmetricKey != null)
                {
                    symmetricKey.Dispose();
                }
            }

            // Convert encrypted data into a base64-encoded string.
            string cipherText = Convert.ToBase64String(cipherTextBytes);

            // Return encrypted string.
            return cipherText;
        }

        [Obsolete("Use Decrypt()")]
        public static string OldDecrypt(string cipherText)
        {
            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null;
            PasswordDeriveBytes password = null;
            RijndaelManaged symmetricKey = null;
            byte[] plainTextBytes = null;
            int decryptedByteCount;
            try
            {
                string passkey = "0000000000000000000000000000000000000000000000000000000000000000";
                // Convert strings defining encryption key characteristics into byte
                // arrays. Let us assume that strings only contain ASCII codes.
                byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);

                // Convert our ciphertext into a byte array.
                byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

                // First, we must create a password, from which the key will be 
                // derived.
                password = new PasswordDeriveBytes(passkey, null);

                // Use the password to generate pseudo-random bytes for the encryption
                // key. Specify the size of the key in bytes (instead of bits).
                byte[] keyBytes = password.GetBytes(keysize / 8);

                // Create uninitialized Rijndael encryption object.
                symmetricKey = new RijndaelManaged();

                // It is reasonable to set encryption mode to Cipher Block Chaining
                // (CBC). Use default options for other symmetric key parameters.
                symmetricKey.Mode = CipherMode.CBC;

                // Generate decryptor from the existing key bytes and initialization 
                // vector. Key size will be defined based on the number of the key 
                // bytes.
                ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

                // Define memory stream which will be used to hold encrypted data.
                memoryStream = new MemoryStream(cipherTextBytes);

                // Define cryptographic stream (always use Read mode for decryption).
                cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

                // Since at this point we don't know what the size of decrypted data
                // will be, allocate the buffer long enough to hold ciphertext;
                // plaintext is never longer than ciphertext.
                plainTextBytes = new byte[cipherTextBytes.Length];

                // Start decrypting.
                decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (memoryStream != null)
                {
                    memoryStream.Close();
                    memoryStream.Dispose();
                }

                if (cryptoStream != null)
                {
                    cryptoStream.Close();
                    cryptoStream.Dispose();
                }

                if (symmetricKey != null)
                {
                    symmetricKey.Dispose();
                }

                if (password != null)
                {
                    password.Dispose();
                }
            }

            // Convert decrypted data into a string. 
            string plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);

            // Return decrypted string.   
            return plainText;
        }


        [Obsolete("Use GetHash()")]
        public static string GetMD5(string yourString)
        {
            String strMD5Hash = String.Empty;
            try
            {
                MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
                byte[] bs = (new ASCIIEncoding()).GetBytes(yourString);
                bs = x.ComputeHash(bs);
                // Characters outside ASCII hash as '?'. ISO-8859-1 maps each of the 16 hash bytes
                // to one character, giving a 16-character string. Any failure returns an empty
                // string.
                strMD5Hash = Encoding.GetEncoding("ISO-8859-1").GetString(bs);
            }
            catch (Exception)
            {
            }

            return strMD5Hash;
        }

        /// <summary>
        /// Returns null when the file cannot be opened or read.
        /// </summary>
        public static byte[] GetMD5Sum(string FilePath)
        {
            byte[] CheckSum = null;
            try
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(FilePath))
                    {
                        CheckSum = md5.ComputeHash(stream);
                    }
                }
            }
            catch (Exception)
            {
            }
            return CheckSum;
        }

        public static string GetHash(string phrase)
        {
            // A null phrase returns null. Otherwise the 32-byte SHA-256 hash becomes 64 uppercase
            // hex characters.
            if (phrase == null) return null;

            UTF8Encoding encoder = new UTF8Encoding();

            byte[] hashedDataBytes;
            try
            {
                using (SHA256CryptoServiceProvider sha256hasher = new SHA256CryptoServiceProvider())
                {
                    hashedDataBytes = sha256hasher.ComputeHash(encoder.GetBytes(phrase));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                encoder = null;
            }

            return ByteArrayToHexString(hashedDataBytes);
        }

        public static byte[] GetSHA256Sum(string FilePath)
        {
            byte[] CheckSum = null;
            try
            {
                using (FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                {
                    fs.Position = 0;
                    SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
                    CheckSum = sha256.ComputeHash(fs);
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return CheckSum;
        }

        /// <summary>
        /// Same hash as GetSHA256Sum, returned as 64 uppercase hex characters.
        /// </summary>
        public static string GetSHA256SumStr(string FilePath)
        {
            byte[] CheckSum = null;
            try
            {
                using (FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                {
                    fs.Position = 0;
                    SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
                    CheckSum = sha256.ComputeHash(fs);
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ByteArrayToHexString(CheckSum);
        }

        public static string Encrypt(string dataToEncrypt)
        {
            if (dataToEncrypt == null) return null;

            String passkey = "0000000000000000000000000000000000000000000000000000000000000000";
            // Parsing 64 hex characters gives 32 bytes, an AES-256 key. Decrypt must parse the
            // same passkey.
            byte[] aesKey = HexStringToByteArray(passkey);
            byte[] toEncryptBytes = Encoding.UTF8.GetBytes(dataToEncrypt);
            byte[] resultBytes = null;
            ICryptoTransform cryptoTransform = null;
            try
            {
                // ECB takes no IV. PKCS7 pads to a multiple of 16 bytes, so a 20-byte plaintext
                // becomes 32 bytes and 64 hex characters.
                AesCryptoServiceProvider aes = new AesCryptoServiceProvider
                {
                    Key = aesKey,
                    Mode = CipherMode.ECB,
                    Padding = PaddingMode.PKCS7
                };

                using (AesCryptoServiceProvider aesAlg = aes)
                {
                    cryptoTransform = aesAlg.CreateEncryptor();
                    resultBytes = cryptoTransform.TransformFinalBlock(toEncryptBytes, 0, toEncryptBytes.Length);
                    aesAlg.Clear();
                }
            }
            catch
            {
            }
            finally
            {
                aesKey = null;
                toEncryptBytes = null;
                if (cryptoTransform != null)
                {
                    cryptoTransform.Dispose();
                }
            }
            // The catch above discards exceptions, so a failed encryption leaves resultBytes null
            // and returns null.
            return ByteArrayToHexString(resultBytes);
        }

        public static string Decrypt(string cipherText)
        {
            if (cipherText == null) return null;


            ICryptoTransform cryptoTransform = null;
            byte[] resultBytes;

            String passkey = "0000000000000000000000000000000000000000000000000000000000000000";
            byte[] aesKey = HexStringToByteArray(passkey);
            // An odd-length or non-hex cipherText throws here, before the try. A length that is
            // not a multiple of 16, or bad padding, throws from TransformFinalBlock.
            byte[] toDecryptBytes = HexStringToByteArray(cipherText);
            try
            {
                AesCryptoServiceProvider aes = new AesCryptoServiceProvider
                {
                    Key = aesKey,
                    Mode = CipherMode.ECB,
                    Padding = PaddingMode.PKCS7
                };

                using (AesCryptoServiceProvider aesAlg = aes)
                {
                    cryptoTransform = aesAlg.CreateDecryptor();
                    resultBytes = cryptoTransform.TransformFinalBlock(toDecryptBytes, 0, toDecryptBytes.Length);
                    aesAlg.Clear();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                aesKey = null;
                toDecryptBytes = null;
                if (cryptoTransform != null)
                {
                    cryptoTransform.Dispose();
                }
            }
            // UTF8 matches the encoding Encrypt used.
            return Encoding.UTF8.GetString(resultBytes);
        }
        //This function Converts Byte to Hexadecimal String
        static string ByteArrayToHexString(byte[] inputArray)
        {
            // A null array returns null. Each byte becomes two uppercase digits, e.g. {0x0A, 0xFF}
            // gives "0AFF".
            if (inputArray == null) return null;

            StringBuilder outputResult = new StringBuilder("");
            for (int i = 0; i < inputArray.Length; i++)
            {
                outputResult.Append(inputArray[i].ToString("X2"));
            }
            return outputResult.ToString();
        }

        //This function Converts Hex String to Byte String
        static byte[] HexStringToByteArray(string inputString)
        {
            // A null string returns null and an empty string returns an empty array. Either letter
            // case parses, e.g. "0aFF" gives {0x0A, 0xFF}.
            if (inputString == null) return null;

            if (inputString.Length == 0)
            {
                return new byte[0];
            }

            if ((inputString.Length % 2) != 0)
            {
                throw new Exception("Hex strings have an even number of characters and you have got an odd number of characters!");
            }

            int numberOfChars = inputString.Length / 2;
            byte[] byteValues = new byte[numberOfChars];

            for (int i = 0; i < numberOfChars; i++)
            {
                string substring = inputString.Substring(i * 2, 2);

                try
                {
                    byteValues[i] = Convert.ToByte(substring, 16);
                }
                catch (Exception ex)
                {
                    throw new Exception("Part of your \"hex\" string contains a non-hex value.", ex);
                }
            }

            return byteValues;
        }
    }
}
