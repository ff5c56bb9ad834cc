/*
 * Encrypts a stream with DES under a freshly generated key and IV, and writes a container holding
 * that key, the IV, a 4-byte big-endian plaintext length and the ciphertext; DecryptStream reads
 * the same layout back. The DataSet overloads first write the set as XML plus a trailing newline
 * into memory, then pass that through CryptStream into a file. The Decrypt forms reverse this
 * before calling ReadXml. The Pwd variants put an ASCII password line ending in 0x0a ahead of the
 * container, and DecryptPwd strips that line off before decrypting.
 */
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Data;

namespace Norrezo.MesaMP.Crypt
{
    class CryptDB
    {
        internal static void CryptStream(Stream input, Stream output)
        {
            // Zero padding fills the last block with zero bytes that decryption does not remove,
            // so the stored length is what tells DecryptStream where the real data ends.
            DESCryptoServiceProvider p = new DESCryptoServiceProvider();
            p.Padding = PaddingMode.Zeros;
            p.GenerateKey();
            p.GenerateIV();

            // Key and IV go first, 8 bytes each for DES, which matches the fixed 8-byte reads in
            // DecryptStream.
            output.Write(p.Key, 0, p.Key.Length);
            output.Write(p.IV, 0, p.IV.Length);

            ///
            ///XML LENGTH (4 bytes)
            ///
            long xmllen = input.Length;
            // The length is written most significant byte first, so a 300-byte input (0x12C) gives
            // 00 00 01 2C. Only the low 32 bits are kept.
            output.WriteByte((byte)((xmllen & 0xFF000000) >> 24));
            output.WriteByte((byte)((xmllen & 0x00FF0000) >> 16));
            output.WriteByte((byte)((xmllen & 0x0000FF00) >> 8));
            output.WriteByte((byte)(xmllen & 0x000000FF));

            ICryptoTransform encryptor = p.CreateEncryptor();
            CryptoStream cStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write);
            // The buffer is sized from input.Length, the length of the whole stream, so input must
            // sit at its start; the callers either rewind it or open it fresh.
            byte[] byteArray = new byte[xmllen];
            input.Read(byteArray, 0, byteArray.Length);
            cStream.Write(byteArray, 0, byteArray.Length);

            // Closing the CryptoStream writes the final padded block and also closes output.
            cStream.Close();
        }

        internal static void DecryptStream(Stream input, Stream output)
        {
            DESCryptoServiceProvider p = new DESCryptoServiceProvider();
            p.Padding = PaddingMode.Zeros;

            // These fixed sizes must match the key and IV lengths that CryptStream writes.
            byte[] key = new byte[8];
            byte[] iv = new byte[8];
            input.Read(key, 0, 8);
            input.Read(iv, 0, 8);

            p.Key = key;
            p.IV = iv;

            ///
            ///XML LENGTH (4 bytes)
            ///
            byte[] xmllen = new byte[4];
            input.Read(xmllen, 0, 4);
            // Rebuilds the big-endian length, so bytes 00 00 01 2C give 300.
            long len = (xmllen[0] << 24) | (xmllen[1] << 16) | (xmllen[2] << 8) | xmllen[3];

            ICryptoTransform decryptor = p.CreateDecryptor();
            CryptoStream cStream = new CryptoStream(input, decryptor, CryptoStreamMode.Read);
            // Only len bytes are read from the decryptor, so the zero padding in the last block is
            // left behind.
            byte[] byteArray = new byte[len];
            // A read may return fewer bytes than asked for, so it goes on until the XML is whole.
            int n = 0, r;
            while (n < byteArray.Length && (r = cStream.Read(byteArray, n, byteArray.Length - n)) > 0)
                n += r;
            output.Write(byteArray, 0, byteArray.Length);
        }

        internal static void Crypt(ref DataSet db, string filename)
        {
            MemoryStream inputstream = new MemoryStream();
            db.WriteXml(inputstream);
            // The newline becomes part of the stored length and comes back with the decrypted XML.
            inputstream.WriteByte(0x0a); //Nova Linha

            // CryptStream reads from the current position, so the stream is rewound after the XML
            // is written.
            inputstream.Seek(0, SeekOrigin.Begin);

            FileStream outputStream = new FileStream(filename, FileMode.Create);
            CryptStream(inputstream, outputStream);
            outputStream.Close();
            inputstream.Close();
        }

        internal static void Decrypt(ref DataSet db, string filename)
        {
            MemoryStream outputstream = new MemoryStream();
            using (FileStream inputStream = new FileStream(filename, FileMode.Open))
                DecryptStream(inputStream, outputstream);

            // The stream is rewound so that ReadXml parses from the first decrypted byte.
            outputstream.Seek(0, SeekOrigin.Begin);
            db.ReadXml(outputstream);
            outputstream.Close();
        }

        /// <summary>
        /// Encrypts a file as it is, with no XML step, into the same container layout. The source
        /// is opened with FileShare.ReadWrite so it can be read while others have it open for
        /// writing.
        /// </summary>
        internal static void Crypt(string src, string dst)
        {
            FileStream inputStream = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            FileStream outputStream = new FileStream(dst, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            CryptStream(inputStream, outputStream);
            inputStream.Close();
            outputStream.Close();
        }

        internal static void CryptPwd(ref DataSet db, string paswd, string filename)
        {
            MemoryStream inputstream = new MemoryStream();
            db.WriteXml(inputstream);
            inputstream.WriteByte(0x0a); //Nova Linha

            inputstream.Seek(0, SeekOrigin.Begin);

            FileStream outputStream = new FileStream(filename, FileMode.Create);
            // The password bytes and a 0x0a terminator come before the container, so DecryptPwd
            // can read up to that byte first.
            outputStream.Write(System.Text.Encoding.ASCII.GetBytes(paswd), 0, paswd.Length);
            outputStream.WriteByte(0x0a);
            CryptStream(inputstream, outputStream);
            outputStream.Close();
            inputstream.Close();
        }
        internal static void DecryptPwd(ref DataSet db, ref string paswd, string filename)
        {
            MemoryStream outputstream = new MemoryStream();
            using (FileStream inputStream = new FileStream(filename, FileMode.Open))
            {
                StringBuilder sb = new StringBuilder();
                int readChar;
                // Each byte is taken as one character until the 0x0a terminator, which leaves the
                // stream at the key for DecryptStream.
                while((readChar = inputStream.ReadByte()) != 0x0a)
                {
                    // The file ended before the password line did.
                    if (readChar == -1)
                        throw new EndOfStreamException();
                    sb.Append((char)readChar);
                }
                paswd = sb.ToString();

                DecryptStream(inputStream, outputstream);
            }

            outputstream.Seek(0, SeekOrigin.Begin);
            db.ReadXml(outputstream);
            outputstream.Close();
        }
    }

}
