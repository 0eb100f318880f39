using System;
using System.Linq;
using System.Text;
using Microsoft.Xrm.Sdk;

namespace LanroVik.Plugins.Common
{
    // The encryption class.
    internal class SimpleEncryption
    {
        // Constructor.
        public SimpleEncryption()
        {
            // Set the default key and algorithm.
            string key = "REPLACE_WITH_24_CHAR_KEY";
            if (key.Length != 24)
            {
                throw new InvalidPluginExecutionException("Key 24 byte uzunluğunda olmalı");
            }
            algorithm = EncryptionAlgorithm.TripleDes;
            this.key = System.Text.Encoding.ASCII.GetBytes(key);
            this.IV = System.Text.Encoding.ASCII.GetBytes("init vec");
        }

        // The symmetric encryption algorithm identifier.
        private EncryptionAlgorithm algorithm;



        // The symmetric key.
        private byte[] key;

        //Initialization Vector 
        private byte[] IV;


        // Encrypt the plainText with the Key.
        public string Encrypt(string plainText)
        {
            // Encrypt plainText.
            Encryptor encryptor = new Encryptor(algorithm);
            encryptor.IV = this.IV;
            byte[] bytesEncrypted = encryptor.Encrypt(System.Text.Encoding.UTF8.GetBytes(plainText), key);
            return Convert.ToBase64String(bytesEncrypted);

        }

        // Decrypt the cipherText with the Key.
        public string Decrypt(string cipherText)
        {
            // Decrypt cipherText.
            Decryptor decryptor = new Decryptor(algorithm);
            decryptor.IV = this.IV;
            byte[] bytesReceivedByClient = Convert.FromBase64String(cipherText);
            return System.Text.Encoding.UTF8.GetString(decryptor.Decrypt(bytesReceivedByClient, key));

        }
    }
}






namespace LanroVik.Plugins.Common
{
    // The decryption class.
    // Use this class to decrypt a cipher text into a plain text that 
    // was encrypted by the Encryptor class.

    internal class Decryptor
    {
        //Initializes a new instance of the Decryptor class.
        public Decryptor(EncryptionAlgorithm algId)
        {
            transformer = new DecryptTransformer(algId);
        }

        // The transformer that provides the decrypting transform.
        private DecryptTransformer transformer;

        public byte[] Decrypt(byte[] bytesData, byte[] bytesKey)
        {
            // Create a stream to save the decrypted data to.
            using (System.IO.MemoryStream msEncrypted = new System.IO.MemoryStream())
            {
                //set the IV 
                transformer.IV = initVec;

                System.Security.Cryptography.ICryptoTransform cryptoTransform = null;
                // Get an instance of our cryptographic service provider.
                transformer.GetCryptoServiceProvider(bytesKey, out cryptoTransform);

                // Create a new CryptoStream that writes the decrypted data to the memory stream.
                System.Security.Cryptography.CryptoStream csCryptoStream = new System.Security.Cryptography.CryptoStream(
                            msEncrypted,
                            cryptoTransform,
                            System.Security.Cryptography.CryptoStreamMode.Write);

                try
                {
                    // Write the encrypted number of bytes to the CryptoStream.
                    csCryptoStream.Write(bytesData, 0, bytesData.Length);
                }
                catch (Exception ce)
                {
                    throw new InvalidPluginExecutionException("Error while writing encrypted data to the stream: \n" + ce.Message);
                }//catch

                finally
                {
                    //close off the streams and dispose off the resorces
                    csCryptoStream.FlushFinalBlock();
                    csCryptoStream.Close();
                    cryptoTransform.Dispose();
                }//finally

                // Return the decrypted number of bytes as an array of bytes.
                return msEncrypted.ToArray();
            }//using

        }//Decrypt

        // Used to set the IV
        public byte[] IV
        {
            set { this.initVec = value; }
        }

        private byte[] initVec;
    }

    // The encryption class.
    // Use this class to encrypt a plain text into a cipher text that
    // the Decryptor class turns back.

    internal class Encryptor
    {
        //Initializes a new instance of the Encryptor class.
        public Encryptor(EncryptionAlgorithm algId)
        {
            algorithmID = algId;
        }

        private EncryptionAlgorithm algorithmID;

        public byte[] Encrypt(byte[] bytesData, byte[] bytesKey)
        {
            // The same algorithm and mode as the decrypting transform, run the other way.
            using (System.Security.Cryptography.ICryptoTransform cryptoTransform = DecryptTransformer.CreateAlgorithm(algorithmID).CreateEncryptor(bytesKey, initVec))
            {
                return cryptoTransform.TransformFinalBlock(bytesData, 0, bytesData.Length);
            }
        }

        // Used to set the IV
        public byte[] IV
        {
            set { this.initVec = value; }
        }

        private byte[] initVec;
    }

    // Provides the decrypting transform of the algorithm it was made with.
    internal class DecryptTransformer
    {
        public DecryptTransformer(EncryptionAlgorithm algId)
        {
            algorithmID = algId;
        }

        private EncryptionAlgorithm algorithmID;

        public void GetCryptoServiceProvider(byte[] bytesKey, out System.Security.Cryptography.ICryptoTransform cryptoTransform)
        {
            cryptoTransform = CreateAlgorithm(algorithmID).CreateDecryptor(bytesKey, initVec);
        }

        // Creates the provider of the given algorithm, in CBC mode.
        internal static System.Security.Cryptography.SymmetricAlgorithm CreateAlgorithm(EncryptionAlgorithm algId)
        {
            System.Security.Cryptography.SymmetricAlgorithm provider;
            switch (algId)
            {
                case EncryptionAlgorithm.Des:
                    provider = System.Security.Cryptography.DES.Create();
                    break;
                case EncryptionAlgorithm.Rc2:
                    provider = System.Security.Cryptography.RC2.Create();
                    break;
                case EncryptionAlgorithm.Rijndael:
                    provider = System.Security.Cryptography.Rijndael.Create();
                    break;
                case EncryptionAlgorithm.TripleDes:
                    provider = System.Security.Cryptography.TripleDES.Create();
                    break;
                default:
                    throw new InvalidPluginExecutionException("Algorithm ID '" + algId + "' not supported.");
            }
            provider.Mode = System.Security.Cryptography.CipherMode.CBC;
            return provider;
        }

        // Used to set the IV
        public byte[] IV
        {
            set { this.initVec = value; }
        }

        private byte[] initVec;
    }


}
