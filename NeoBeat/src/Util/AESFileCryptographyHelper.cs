/*
 * Encrypts a file into a new file and decrypts it back, both keyed from a password. The encrypted
 * layout is a 32-byte random salt followed by the AES ciphertext: EncryptFile writes the salt
 * first, and DecryptFile reads exactly those 32 bytes before building its decryptor. Both methods
 * derive a 32-byte key and then a 16-byte IV from the password and salt with PBKDF2
 * (Rfc2898DeriveBytes, 50000 iterations), using CFB mode and PKCS7 padding, so a change on one
 * side must be mirrored on the other. Errors are logged with a code and rethrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Zalrevel.BLE;

namespace NeoBeat.Util
{
    public static class AESFileCryptographyHelper
    {
        /// <summary>
        /// Appended to the destination name; with the default destination EncryptFile writes and
        /// returns "AES_encrypted_file.aes".
        /// </summary>
        public static string AesFileExtension = ".aes";
        /// <summary>
        /// The 32-byte length must match the salt buffer DecryptFile reads back from the file's
        /// start.
        /// </summary>
        static byte[] GenerateRandomSalt()
        {
            var data = new byte[32];

            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                // Ten iterations.
                for (int i = 0; i < 10; i++)
                {
                    // Fill the buffer with the generated data
                    rng.GetBytes(data);
                }
            }

            return data;
        }

        /// <summary>
        /// destination is a path without the extension; the output file is created, or overwritten,
        /// at destination plus AesFileExtension.
        /// </summary>
        public static string EncryptFile(string sourceFile, string password, string destination = "AES_encrypted_file")
        {
           
            byte[] salt = GenerateRandomSalt();
            
            FileStream fileStreamEncrypted = new FileStream(destination + AesFileExtension, FileMode.Create);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);


            //set up
            RijndaelManaged AES = new RijndaelManaged();
            AES.KeySize = 256;
            AES.BlockSize = 128;
            AES.Padding = PaddingMode.PKCS7;
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passwordBytes, salt, 50000);
            // The derived byte stream is consumed in order: the first 32 bytes become the key and
            // the next 16 the IV, so swapping these two lines on only one side breaks decryption.
            AES.Key = key.GetBytes(AES.KeySize / 8);
            AES.IV = key.GetBytes(AES.BlockSize / 8);
            AES.Mode = CipherMode.CFB;

            // The salt goes in as plain bytes before the CryptoStream wraps the file, so it can be
            // read back without the key.
            fileStreamEncrypted.Write(salt, 0, salt.Length);

            CryptoStream cryptoStream = new CryptoStream(fileStreamEncrypted,
               AES.CreateEncryptor(),
               CryptoStreamMode.Write);

            FileStream fileStreamSource = new FileStream(sourceFile, FileMode.Open);

            byte[] buffer = new byte[1048576]; // 1 MB, must be a multiple of (16 byte Rijndael  block size / 8 = 128 / 8 = 16) * 100
            try
            { 
                int read;
                // Each read fills up to 1 MB; only the count actually read is passed on, so a
                // short final chunk is handled.
                while ((read = fileStreamSource.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cryptoStream.Write(buffer, 0, read);
                }
                fileStreamSource.Close();
            }
            catch (Exception ex)
            {
                Log.Error("Exception error: " + ex.Message, ex, "CPT53");
                throw;
            }
            finally
            {
                // Closing the CryptoStream first writes the last padded block; closing the file
                // before that would leave the ciphertext truncated.
                cryptoStream.Close();
                fileStreamEncrypted.Close();
            }
            return destination + AesFileExtension;
        }



        /// <summary>
        /// Reads the salt from the start of inputFile, decrypts the rest into outputFile (created
        /// or overwritten) and returns outputFile's path. The input is opened with FileShare.None,
        /// so no other handle can open it while this runs.
        /// </summary>
        public static string DecryptFile(string inputFile, string outputFile, string password)
        {
            //get the password bytes
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            byte[] salt = new byte[32];

            FileStream fileStreamInput = new FileStream(inputFile,
                FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            // After this read the stream position sits just past the salt, where the CryptoStream
            // starts reading ciphertext.
            fileStreamInput.Read(salt, 0, salt.Length);

            //create the Rijndael provider and set it's properties
            RijndaelManaged AES = new RijndaelManaged();
            AES.KeySize = 256;
            AES.BlockSize = 128;      

            // Same iteration count and same key-then-IV order as EncryptFile, so the same password
            // and salt give the same key and IV.
            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passwordBytes, salt, 50000);
            AES.Key = key.GetBytes(AES.KeySize / 8);
            AES.IV = key.GetBytes(AES.BlockSize / 8);
            AES.Padding = PaddingMode.PKCS7;
            AES.Mode = CipherMode.CFB;

            // Create the decrypting stream
            CryptoStream cryptoStream = new CryptoStream(fileStreamInput, AES.CreateDecryptor(),
                                 CryptoStreamMode.Read);

            // write out decrypted content to the output file
            FileStream fsDecrypted = new FileStream(outputFile,
                                 FileMode.Create);
            int read;
            // Create a buffer.
            byte[] buffer = new byte[1048576];  // 1 MB, must be a multiple of (16 byte Rijndael  block size / 8 = 128 / 8 = 16) * 100
            try
            {
                while ((read = cryptoStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fsDecrypted.Write(buffer, 0, read);
                }
            }
            catch (CryptographicException err)
            {
                Log.Error("CryptographicException error: " + err.Message, err, "CPT54");
                // A wrong password ends here: the files are closed so that the backup can be
                // opened again.
                fsDecrypted.Close(); fileStreamInput.Close();
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("Exception error: " + ex.Message, ex, "CPT55");
                fsDecrypted.Close(); fileStreamInput.Close();
                throw;
            }

            try
            {
                // Closing the decrypting stream processes the final block, so a padding error can
                // surface here rather than in the loop; the finally block closes both files either
                // way.
                cryptoStream.Close();
            }
            catch (Exception ex)
            {
                Log.Error("Exception error: " + ex.Message, ex, "CPT56");
                throw;  
            }
            finally
            {
                fsDecrypted.Close();
                fileStreamInput.Close();
            }
            return outputFile;
        }
       
    }
}
