/*
 * Encrypts and decrypts text or bytes with AES-256 in CBC mode. The key and IV come from a
 * password and an 8-byte salt through chained MD5 hashing, laid out in the salted format of the
 * openssl command line tool. Public methods come in two families. The salted ones emit "Salted__",
 * a fresh random salt and then the ciphertext. The fixed-salt ones reuse the saltBytes field and
 * emit bare ciphertext, so data must be decrypted by the family that produced it. Every public
 * call funnels into _crypt or _decrypt, which share one cipher and one MD5 instance and set the
 * key and IV anew on each call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;

namespace TPipe.Utils
{
    public class OpensslCompatibleAES
    {
        /// <summary>
        /// Shared by every call; _crypt and _decrypt overwrite its Key and IV before each use.
        /// </summary>
        private RijndaelManaged aesAlgorithm;
        /// <summary>
        /// Used for string messages only; passwords are always turned into bytes as UTF-8, whatever
        /// this is set to.
        /// </summary>
        private Encoding encoding;
        private MD5 md5;
        // static salt is always the same
        private byte[] saltBytes = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// A string encrypted under one encoding must be decrypted by an instance with the same
        /// encoding, or the text comes back altered.
        /// </summary>
        public OpensslCompatibleAES(Encoding textEncoding)
        {
            encoding = textEncoding;
            initCipher();
        }

        public OpensslCompatibleAES()
        {
            encoding = Encoding.UTF8;
            initCipher();
        }

        /// <summary>
        /// Concatenates two arrays into a new one, e.g. {1,2} and {3} give {1,2,3}; the key
        /// derivation builds every hash input with it, and a null argument throws.
        /// </summary>
        public byte[] SumArray(byte[] arr1, byte[] arr2)
        {
            byte[] result = new byte[arr1.Length + arr2.Length];
            Buffer.BlockCopy(arr1, 0, result, 0, arr1.Length);
            Buffer.BlockCopy(arr2, 0, result, arr1.Length, arr2.Length);
            return result;
        }

        /// <summary>
        /// initialize AES Cipher
        /// </summary>
        private void initCipher()
        {
            // The 256-bit key and 128-bit block size are why the derivation needs 32 key bytes
            // plus 16 IV bytes; padding stays at the library default, PKCS7.
            md5 = MD5.Create();

            // to ensure openssl compatibility, set:
            // CipherMode = CBC
            // KeySize = 256
            // BlockSize = 128
            aesAlgorithm = new RijndaelManaged()
            {
                Mode = CipherMode.CBC,
                KeySize = 256,
                BlockSize = 128
            };
        }

        /// <summary>
        /// Decrypt a cryptedMessage using the salt read from its OpenSSL salt header
        /// </summary>
        /// <param name="password">the password</param>
        /// <param name="cryptedMessage">the crypted message, in Base-64 or as byte[]</param>
        /// <returns>the clear text string or byte[]</returns>
        private object _decryptWithSaltHeader(string password, object cryptedMessage, bool isFromBase64, bool toByteArray)
        {
            // The layout read here is 8 header bytes, 8 salt bytes, then ciphertext; the header
            // bytes are skipped without being checked.
            byte[] ctBytes = new byte[0];
            if (isFromBase64) {
                ctBytes = Convert.FromBase64String((string)cryptedMessage);
            } else {
                ctBytes = (byte[])cryptedMessage;
            }

            byte[] salt = new byte[8];
            // Input shorter than 16 bytes gives a negative length here and throws before any
            // decryption.
            byte[] ct = new byte[ctBytes.Length - 16];

            Buffer.BlockCopy(ctBytes, 8, salt, 0, 8);
            Buffer.BlockCopy(ctBytes, 16, ct, 0, ct.Length);

            return _decrypt(password, ct, salt, toByteArray);
        }

        private object _decrypt(string password, string b64CryptedMessage, byte[] salt, bool toByteArray)
        {
            byte[] ctBytes = Convert.FromBase64String(b64CryptedMessage);
            return _decrypt(password, ctBytes, salt, toByteArray);
        }


        /// <summary>
        /// Decrypt a binary crypted text
        /// </summary>
        /// <param name="password">the password</param>
        /// <param name="ct">the encrypted content</param>
        /// <param name="salt">the salt</param>
        /// <param name="toByteArray">return as byte [] / string</param>
        /// <returns></returns>
        private object _decrypt(string password, byte[] ct, byte[] salt, bool toByteArray)
        {
            // Password bytes are always UTF-8, matching _crypt, so both sides derive the same key
            // from the same password.
            byte[] passBytes = Encoding.UTF8.GetBytes(password);
            // Three MD5 rounds of 16 bytes give exactly the 48 bytes needed for a 32-byte key and
            // a 16-byte IV.
            int cycle = 3;

            // SUM_n(n) = password | salt
            //      |
            //      v
            // HASH_0(SUM_n(n))
            //      |
            //      v
            // HASH_n = HASH( HASH_n-1 | SUM_n ), for n = 1 .. cycle - 1
            //      |
            //      v
            // KEY + IV

            byte[] sumSalt = SumArray(passBytes, salt);
            // Round 0 hashes password|salt; each later round hashes the previous hash followed by
            // password|salt, the same chain the while loop in _crypt produces.
            List<byte[]> hashList = new List<byte[]>();
            hashList.Add(md5.ComputeHash(sumSalt));
            List<byte> keyBytes = new List<byte>();
            keyBytes.AddRange(hashList[0]);

            for (int i = 1; i < cycle; i++)
            {
                byte[] hash = md5.ComputeHash(SumArray(hashList[i - 1], sumSalt));
                hashList.Add(hash);
                keyBytes.AddRange(hash);
            }

            // split AES Key & IV
            byte[] aesKeyBytes = keyBytes.ToArray();
            byte[] key = new byte[32];
            byte[] iv = new byte[16];

            // Bytes 0–31 become the key and 32–47 the IV, so the round 0 and round 1 hashes form
            // the key and the round 2 hash is the IV.
            Buffer.BlockCopy(aesKeyBytes, 0, key, 0, 32);
            Buffer.BlockCopy(aesKeyBytes, 32, iv, 0, 16);


            object result = "";

            try
            {

                // initialize ICrypto
                aesAlgorithm.IV = iv;
                aesAlgorithm.Key = key;

                ICryptoTransform decryptor = aesAlgorithm.CreateDecryptor(aesAlgorithm.Key, aesAlgorithm.IV);

                // Despite its name this stream holds the ciphertext; the CryptoStream strips
                // padding at the end, so a wrong password or damaged data usually surfaces here as
                // a CryptographicException.
                using (MemoryStream decryptedTextMemoryStream = new MemoryStream(ct))
                {
                    using (CryptoStream cs = new CryptoStream(decryptedTextMemoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        if (toByteArray)
                        {
                            using (BinaryReader streamReader = new BinaryReader(cs))
                            {
                                // Ciphertext length bounds the plaintext length because padding
                                // only adds bytes, and ReadBytes returns fewer bytes when the
                                // stream ends first; e.g. 32 bytes of ciphertext from a 20-byte
                                // message yield 20 bytes.
                                result = streamReader.ReadBytes((int)decryptedTextMemoryStream.Length);
                                streamReader.Close();
                            }
                        }
                        else
                        {
                            using (StreamReader streamReader = new StreamReader(cs, encoding))
                            {
                                result = streamReader.ReadToEnd();
                                streamReader.Close();
                            }
                        }
                    }
                }

            }
            finally
            {
                if (aesAlgorithm != null)
                {
                    aesAlgorithm.Clear();
                }
            }

            return result;
        }

        /// <summary>
        /// Encrypt a string giving a cryptedMessage in Base-64 format or as byte[]. 
        /// A salt header is added to the cryptedMessage, compatible with the command line "openssl" tool
        /// </summary>
        /// <param name="password">the password</param>
        /// <param name="message">a clear text message</param>
        /// <returns>the cryptedMessage</returns>
        private object _cryptWithSaltHeader(string password, string message, Boolean createBase64)
        {
            // generate an 8-bytes salt as required by openSSL
            byte[] salt = new byte[8];
            // GetNonZeroBytes fills all 8 salt bytes with values from 1 to 255, so each salted
            // call differs even for the same password and message.
            RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();
            rngCsp.GetNonZeroBytes(salt);
            // Salted output always gets the header, so DecryptFromByteArray and DecryptFromBase64
            // can recover this salt.
            return _crypt(password, message, createBase64, salt, true);
        }


        /// <summary>
        /// Crypt a string or byte [] to a Base64 string or byte [], optionally adding a compatible OpenSSL Salt header
        /// </summary>
        /// <param name="password">the password</param>
        /// <param name="message">the clear text, can be a string or a byte[] array</param>
        /// <param name="createBase64">return the encrypted text as Base64?</param>
        /// <param name="salt">the salt</param>
        /// <param name="addSaltHeader">add OpenSSL compatible salt header?</param>
        /// <returns></returns>
        private object _crypt(string password, object message, Boolean createBase64, byte[] salt, bool addSaltHeader)
        {
            byte[] passBytes = Encoding.UTF8.GetBytes(password);

            // ----------- The Key and IV fields are derived as follows ---------
            List<byte> keyiv = new List<byte>();
            // Starts empty so the first round hashes just password|salt; later rounds put the
            // previous hash in front.
            byte[] derivedBytes = new byte[0];

            // create a derived key until we have at least 32byte Key+16byte IV
            while (keyiv.Count < 48)
            {
                // SUM_n(n) = SUM(HASH_n-1 | (PASS | SALT))
                byte[] temp = SumArray(derivedBytes, passBytes);
                temp = SumArray(temp, salt);

                // HASH_0(SUM_0(0))
                // HASH_N(SUM_N(HASH_N-1))
                derivedBytes = md5.ComputeHash(temp);

                // add every md5 derived bytes to the key/iv array
                keyiv.AddRange(derivedBytes);
            }

            // split the KeyIV to the real key and iv
            byte[] key = new byte[32];
            byte[] iv = new byte[16];
            byte[] aesKeyBytes = keyiv.ToArray();

            Buffer.BlockCopy(aesKeyBytes, 0, key, 0, 32);
            Buffer.BlockCopy(aesKeyBytes, 32, iv, 0, 16);
            // -----------------------------------------------------------------------------------

            byte[] result = new byte[0];
            try
            {
                // initialize AES Class
                aesAlgorithm.IV = iv;
                aesAlgorithm.Key = key;
                ICryptoTransform encryptor = aesAlgorithm.CreateEncryptor(aesAlgorithm.Key, aesAlgorithm.IV);

                // Bytes are read only after the CryptoStream's using ends, because disposing it
                // writes the final padded block; MemoryStream.ToArray still works once the stream
                // is closed.
                MemoryStream encryptedByteMemoryStream = new MemoryStream();
                using (CryptoStream cryptoStream = new CryptoStream(encryptedByteMemoryStream, encryptor, CryptoStreamMode.Write))
                {
                    // Only an exact string or byte[] is accepted; any other type throws
                    // FormatException, and a null message throws when GetType is called.
                    if (message.GetType() == typeof(string))
                    {
                        using (StreamWriter encryptWriter = new StreamWriter(cryptoStream, encoding))
                        {
                            encryptWriter.Write(message);
                            encryptWriter.Flush();
                            encryptWriter.Close();
                        }
                    }
                    else if (message.GetType() == typeof(byte[]))
                    {
                        using (BinaryWriter encryptWriter = new BinaryWriter(cryptoStream))
                        {
                            byte[] mb = (byte[])message;
                            encryptWriter.Write(mb, 0, mb.Length);
                            encryptWriter.Flush();
                            encryptWriter.Close();
                        }
                    }
                    else
                    {
                        throw new FormatException("The message is not in a valid format.");
                    }
                }

                // Ciphertext is the message rounded up to the next multiple of 16 bytes, and a
                // message already a multiple of 16 gains a full extra block, so 16 bytes become
                // 32.
                result = encryptedByteMemoryStream.ToArray();

            }
            finally
            {
                if (aesAlgorithm != null)
                {
                    aesAlgorithm.Clear();
                }
            }

            // create the openssl compatible salt header
            byte[] saltedResult = new byte[0];
            // The header is the 8 ASCII bytes of "Salted__" then the 8 salt bytes, 16 in all,
            // which _decryptWithSaltHeader splits off by offset.
            if (addSaltHeader) {
                saltedResult = SumArray(Encoding.UTF8.GetBytes("Salted__"), salt);
            } else {
                saltedResult = new byte[0];
            }

            // E.g. a 5-byte message gives 16 bytes of ciphertext, 32 bytes with the header, and 44
            // Base64 characters.
            saltedResult = SumArray(saltedResult, result);
            if (createBase64)
            {
                return Convert.ToBase64String(saltedResult);
            }
            else
            {
                return saltedResult;
            }
        }

        /// <summary>
        /// Fixed-salt decryptors expect bare ciphertext with no header, as produced by
        /// CryptToBytesFixedSalt.
        /// </summary>
        public string DecryptFromByteArrayFixedSalt(string password, byte[] cryptedMessage)
        {
            return (string)_decrypt(password, cryptedMessage, saltBytes, false);
        }

        public byte[] DecryptFromBytesToBytesFixedSalt(string password, byte[] cryptedMessage)
        {
            return (byte[])_decrypt(password, cryptedMessage, saltBytes, true);
        }

        /// <summary>
        /// Salted decryptors read the salt from bytes 8–15 of the input, as written by
        /// CryptToByteArray.
        /// </summary>
        public string DecryptFromByteArray(string password, byte[] cryptedMessage)
        {
            return (string)_decryptWithSaltHeader(password, cryptedMessage, false, false);
        }

        public byte[] DecryptFromBytesToBytes(string password, byte[] cryptedMessage)
        {
            return (byte[])_decryptWithSaltHeader(password, cryptedMessage, false, true);
        }

        /// <summary>
        /// Takes the Base64 text from CryptToBase64 and decodes it before splitting off the header.
        /// </summary>
        public string DecryptFromBase64(string password, string cryptedMessage)
        {
            return (string)_decryptWithSaltHeader(password, cryptedMessage, true, false);
        }

        /// <summary>
        /// The same password and message always give the same bytes, since the salt and therefore
        /// the derived key and IV never change.
        /// </summary>
        public byte[] CryptToBytesFixedSalt(string password, byte[] message)
        {
            return (byte[])_crypt(password, message, false, saltBytes, false);
        }

        /// <summary>
        /// A string message is encoded with the instance's text encoding before encryption.
        /// </summary>
        public byte[] CryptToBytesFixedSalt(string password, string message)
        {
            return (byte[])_crypt(password, message, false, saltBytes, false);
        }

        /// <summary>
        /// Returns raw bytes with the salt header, for DecryptFromByteArray or
        /// DecryptFromBytesToBytes.
        /// </summary>
        public byte[] CryptToByteArray(string password, string message)
        {
            return (byte[])_cryptWithSaltHeader(password, message, false);
        }

        /// <summary>
        /// Returns the salted output as Base64 text, for DecryptFromBase64.
        /// </summary>
        public string CryptToBase64(string password, string message)
        {
            return (string)_cryptWithSaltHeader(password, message, true);
        }
    }
}
