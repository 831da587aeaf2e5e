/*
 * Encrypts and decrypts byte arrays, Unicode strings and files with the SymmetricAlgorithm
 * instance it was given. The password overloads run the password and the PdbData salt through
 * Rfc2898DeriveBytes. They take key bytes and then IV bytes from that stream and pass them to the
 * byte-array methods, or set them directly for file streams. Every call writes Key and IV into the
 * one shared algorithm object before it creates a transform.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Aldetix.CodeLibrary.Utils
{
    public class Crypto
    {
        public Crypto(SymmetricAlgorithm algorithm)
        {
            _algorithm = algorithm;
            // DEFAULT_PDB_DATA is a field initializer, so it is already set when this body runs.
            _pdbData = DEFAULT_PDB_DATA;
            return;
        }

        public Crypto(SymmetricAlgorithm algorithm, byte[] pdbData)
        {
            _algorithm = algorithm;
            _pdbData = pdbData;
            return;
        }

        public SymmetricAlgorithm Algorithm
        {
            get { return (_algorithm); }
        }

        public virtual byte[] PdbData
        {
            get { return (_pdbData); }
            set { _pdbData = value; }
        }

        /// <summary>
        /// Key and IV lengths must suit the shared Algorithm, and they stay set on it after the
        /// call returns.
        /// </summary>
        public virtual byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            SymmetricAlgorithm alg = Algorithm;
            alg.Key = Key;
            alg.IV = IV;

            CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);

            cs.Write(clearData, 0, clearData.Length);
            // Close flushes the final padded block into ms, so ms is read only after this line or
            // the last block would be missing.
            cs.Close();

            byte[] encryptedData = ms.ToArray();

            return (encryptedData);
        }

        /// <summary>
        /// Text becomes UTF-16 through Encoding.Unicode, two bytes per character. With TripleDES,
        /// "ab" gives 4 bytes, which are padded to one 8-byte block and returned as 12 Base64
        /// characters.
        /// </summary>
        public string Encrypt(string clearText, string Password)
        {
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
            Rfc2898DeriveBytes secureKey =
                new Rfc2898DeriveBytes(Password, PdbData);

            // The key is drawn before the IV from the same derivation stream, and every Decrypt
            // overload asks for them in the same order and sizes. For TripleDES with KeySize 192
            // and BlockSize 64, that is 24 key bytes and then 8 IV bytes.
            byte[] encryptedData = Encrypt(clearBytes,
                     secureKey.GetBytes(Algorithm.KeySize / 8),
                     secureKey.GetBytes(Algorithm.BlockSize / 8));

            return Convert.ToBase64String(encryptedData);
        }

        public byte[] Encrypt(byte[] clearData, string Password)
        {
            Rfc2898DeriveBytes secureKey =
                new Rfc2898DeriveBytes(Password, PdbData);

            return (Encrypt(clearData,
                     secureKey.GetBytes(Algorithm.KeySize / 8),
                     secureKey.GetBytes(Algorithm.BlockSize / 8)));
        }

        /// <summary>
        /// Streams fileIn through a 4 KB buffer into an encrypting CryptoStream over fileOut, which
        /// is created or truncated.
        /// </summary>
        public void Encrypt(string fileIn, string fileOut, string Password)
        {
            using (FileStream fsIn = new FileStream(fileIn, FileMode.Open, FileAccess.Read))
            using (FileStream fsOut = new FileStream(fileOut, FileMode.Create, FileAccess.Write))
            {
                Rfc2898DeriveBytes secureKey =
                    new Rfc2898DeriveBytes(Password, PdbData);
                SymmetricAlgorithm alg = Algorithm;
                alg.Key = secureKey.GetBytes(Algorithm.KeySize / 8);
                alg.IV = secureKey.GetBytes(Algorithm.BlockSize / 8);

                CryptoStream cs =
                    new CryptoStream(fsOut, alg.CreateEncryptor(),
                        CryptoStreamMode.Write);

                int fsInLength = 1024 * 4;
                byte[] buffer = new byte[fsInLength];
                int count = 0;

                do
                {
                    // Read may return fewer than 4096 bytes, so only count bytes are written; the
                    // loop stops when Read returns 0.
                    count = fsIn.Read(buffer, 0, fsInLength);
                    cs.Write(buffer, 0, count);
                }
                while (count != 0);

                // Closing the CryptoStream writes the final padded block and also closes fsOut.
                cs.Close();
                fsIn.Close();
            }

            return;
        }

        public virtual byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
        {
            MemoryStream ms = new MemoryStream();
            SymmetricAlgorithm alg = Algorithm;
            alg.Key = Key;
            alg.IV = IV;

            CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);

            cs.Write(cipherData, 0, cipherData.Length);
            cs.Close();

            byte[] decryptedData = ms.ToArray();

            return (decryptedData);
        }

        /// <summary>
        /// Null or empty text returns an empty string; any other text must be Base64 output from
        /// Encrypt(string, string).
        /// </summary>
        public string Decrypt(string cipherText, string Password)
        {
            if (string.IsNullOrEmpty(cipherText))
                return ("");

            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            Rfc2898DeriveBytes secureKey =
                new Rfc2898DeriveBytes(Password, PdbData);

            byte[] decryptedData = Decrypt(cipherBytes,
                     secureKey.GetBytes(Algorithm.KeySize / 8),
                     secureKey.GetBytes(Algorithm.BlockSize / 8));

            return (Encoding.Unicode.GetString(decryptedData, 0, decryptedData.Length));
        }

        public byte[] Decrypt(byte[] cipherData, string Password)
        {
            Rfc2898DeriveBytes secureKey =
                new Rfc2898DeriveBytes(Password, PdbData);

            return (Decrypt(cipherData,
                     secureKey.GetBytes(Algorithm.KeySize / 8),
                     secureKey.GetBytes(Algorithm.BlockSize / 8)));
        }

        /// <summary>
        /// Uses the same buffered loop as the file Encrypt. FileMode.Create empties fileOut before
        /// any decryption happens.
        /// </summary>
        public void Decrypt(string fileIn, string fileOut, string Password)
        {
            using (FileStream fsIn = new FileStream(fileIn, FileMode.Open, FileAccess.Read))
            using (FileStream fsOut = new FileStream(fileOut, FileMode.Create, FileAccess.Write))
            {
                Rfc2898DeriveBytes secureKey =
                    new Rfc2898DeriveBytes(Password, PdbData);
                SymmetricAlgorithm alg = Algorithm;
                alg.Key = secureKey.GetBytes(Algorithm.KeySize / 8);
                alg.IV = secureKey.GetBytes(Algorithm.BlockSize / 8);

                CryptoStream cs = new CryptoStream(fsOut, alg.CreateDecryptor(), CryptoStreamMode.Write);

                int fsInLength = 1024 * 4;
                byte[] buffer = new byte[fsInLength];
                int count = 0;

                do
                {
                    count = fsIn.Read(buffer, 0, fsInLength);
                    cs.Write(buffer, 0, count);
                }
                while (count != 0);

                cs.Close();
                fsIn.Close();
            }

            return;
        }

        private SymmetricAlgorithm _algorithm;
        private byte[] _pdbData;
        /// <summary>
        /// Salt used whenever no pdbData is passed; Rfc2898DeriveBytes needs at least 8 salt bytes.
        /// </summary>
        protected byte[] DEFAULT_PDB_DATA = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        /// <summary>
        /// Inside this class the name TripleDES refers to the class itself, so the base call names
        /// the framework type in full.
        /// </summary>
        public class TripleDES : Crypto
        {
            public TripleDES()
                : base(System.Security.Cryptography.TripleDES.Create())
            {
                return;
            }

            public TripleDES(byte[] pdbData)
                : base(System.Security.Cryptography.TripleDES.Create(), pdbData)
            {
                return;
            }
        }
    }
}
