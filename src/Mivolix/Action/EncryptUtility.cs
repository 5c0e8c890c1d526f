/*
 * Encrypts and decrypts files and strings with Rijndael, deriving both key and IV from a password
 * through Rfc2898DeriveBytes with a fixed salt and 1000 iterations. The IV comes from the
 * password, so the same password and plaintext always give the same ciphertext. Each decrypt
 * method reverses its encrypt counterpart only when given the same password. Strings travel as
 * Base64 of their UTF-8 bytes, and files are streamed in 1 KB chunks. WriteEncodeTextToXml is the
 * entry point the action's WriteXml uses to store a value inside an XML element.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Security.Cryptography;
using System.Text;

namespace Mivolix.Action
{
    internal class EncryptUtility
    {
        public EncryptUtility()
        {
        }

        /// <summary>
        /// Key and IV come from one derivation stream: the key takes the first KeySize/8 bytes and
        /// the IV the next BlockSize/8. With RijndaelManaged's defaults of a 256-bit key and a
        /// 128-bit block, that is 32 bytes and then 16 bytes.
        /// </summary>
        private static void CreateKeyAndVector(string password, int keySize, out byte[] key, int blockSize, out byte[] vector)
        {
            // The salt, the iteration count and the order of the two GetBytes calls all shape the
            // derived bytes, so changing any of them stops data written earlier from decrypting.
            byte[] salt = Encoding.UTF8.GetBytes("OoIa5523mnjLNk80mn83m8");
            Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(password, salt);
            deriveBytes.IterationCount = 1000;
            key = deriveBytes.GetBytes(keySize / 8);
            vector = deriveBytes.GetBytes(blockSize / 8);
        }

        /// <summary>
        /// Creates or truncates targetFile, then streams sourceFile through the encryptor. The
        /// default PKCS7 padding rounds up to the 16-byte block, so a 1000-byte file becomes 1008
        /// bytes and an empty file becomes one 16-byte block.
        /// </summary>
        public static void EncryptFile(string sourceFile, string targetFile, string password)
        {
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                // Create key and vector.
                byte[] key;
                byte[] vector;
                CreateKeyAndVector(password, rijAlg.KeySize, out key, rijAlg.BlockSize, out vector);
                rijAlg.Key = key;
                rijAlg.IV = vector;

                // Create the file streams to handle the input and output files.
                using (FileStream targetStream = new FileStream(targetFile, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    // Create a Rijndael object with the specified key and IV.
                    ICryptoTransform encryptor = rijAlg.CreateEncryptor();

                    // Disposing this stream at the end of its using block writes the final padded
                    // block, so targetStream is incomplete until then.
                    using (CryptoStream encryptStream = new CryptoStream(targetStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (FileStream reader = new FileStream(sourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            byte[] buffer = new byte[1024];
                            int readLength;
                            while ((readLength = reader.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                encryptStream.Write(buffer, 0, readLength);
                            }
                        }
                    }

                    encryptor.Dispose();
                }
            }
        }

        /// <summary>
        /// Reverses EncryptFile given the same password. A wrong password or altered file usually
        /// fails with CryptographicException when the last block's padding is checked, after
        /// earlier blocks have already been written to targetFile.
        /// </summary>
        public static void DecryptFile(string sourceFile, string targetFile, string password)
        {
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                // Create key and vector.
                byte[] key;
                byte[] vector;
                CreateKeyAndVector(password, rijAlg.KeySize, out key, rijAlg.BlockSize, out vector);
                rijAlg.Key = key;
                rijAlg.IV = vector;

                // Create the file streams to handle the input and output files.
                using (FileStream originFile = new FileStream(sourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // Create a RijndaelManaged object
                    // with the specified key and IV.
                    ICryptoTransform decryptor = rijAlg.CreateDecryptor();
                    CryptoStream decryptStream = new CryptoStream(originFile, decryptor, CryptoStreamMode.Read);

                    // Create the streams used for decryption.
                    using (FileStream writer = new FileStream(targetFile, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        byte[] buffer = new byte[1024];
                        int readLength;
                        // Read returns 0 only after the last block has been decrypted and its
                        // padding removed, so the output has the original file's length.
                        while ((readLength = decryptStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            writer.Write(buffer, 0, readLength);
                        }

                        decryptStream.Close();
                        decryptor.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Expects the Base64 text EncryptString produces. Input that is not Base64 throws
        /// FormatException before any decryption, and the plaintext bytes are decoded as UTF-8.
        /// </summary>
        internal static string DecryptString(string s, string password)
        {
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                // Create key and vector.
                byte[] key;
                byte[] vector;
                CreateKeyAndVector(password, rijAlg.KeySize, out key, rijAlg.BlockSize, out vector);
                rijAlg.Key = key;
                rijAlg.IV = vector;

                using (MemoryStream encryptedMemoryStream = new MemoryStream(Convert.FromBase64String(s)))
                {
                    // Create a RijndaelManaged object
                    // with the specified key and IV.
                    ICryptoTransform decryptor = rijAlg.CreateDecryptor();
                    CryptoStream decryptStream = new CryptoStream(encryptedMemoryStream, decryptor, CryptoStreamMode.Read);

                    using (StreamReader reader = new StreamReader(decryptStream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Returns Base64 text. For example, the 5-byte string "hello" pads to one 16-byte block,
        /// which encodes as 24 Base64 characters.
        /// </summary>
        public static string EncryptString(string s, string password)
        {
            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                // Create key and vector.
                byte[] key;
                byte[] vector;
                CreateKeyAndVector(password, rijAlg.KeySize, out key, rijAlg.BlockSize, out vector);
                rijAlg.Key = key;
                rijAlg.IV = vector;

                using (MemoryStream encryptedMemoryStream = new MemoryStream())
                {
                    // Create a Rijndael object with the specified key and IV.
                    ICryptoTransform encryptor = rijAlg.CreateEncryptor();

                    // The CryptoStream must be disposed before ToArray is called, so the final
                    // padded block reaches the memory stream.
                    using (CryptoStream encryptStream = new CryptoStream(encryptedMemoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (MemoryStream originalMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(s)))
                        {
                            byte[] buffer = new byte[1024];
                            int readLength;
                            while ((readLength = originalMemoryStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                encryptStream.Write(buffer, 0, readLength);
                            }
                        }
                    }
                    encryptor.Dispose();

                    // Disposing the CryptoStream also closed the memory stream, but ToArray still
                    // works on a closed MemoryStream, so the finished ciphertext is read here.
                    return Convert.ToBase64String(encryptedMemoryStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Null or empty text is written unencrypted as an empty element, which lets ReadXml skip
        /// decryption for it. If encryption throws CryptographicException, the text is written
        /// unencrypted instead.
        /// </summary>
        public static void WriteEncodeTextToXml(XmlWriter writer, string name, string text, string password)
        {
            if (string.IsNullOrEmpty(text))
            {
                writer.WriteElementString(name, text);
                return;
            }
            try
            {
                string encryptedText = EncryptString(text, password);
                writer.WriteElementString(name, encryptedText);
            }
            catch (CryptographicException)
            {
                writer.WriteElementString(name, text);
            }
        }
    }
}
