using System;
using System.Security.Cryptography;
using System.Text;

namespace AppMgrCppSharp
{
    /// <summary>
    /// Strong encryption of passwords before they leave the web server: AES-256-GCM under a key
    /// made for this process, given as base64 of nonce, tag and cipher text. Nothing on the web
    /// server's side decrypts it.
    /// </summary>
    public class CVPasswordCppSharp
    {
        private static readonly byte[] key = RandomNumberGenerator.GetBytes(32);
        private readonly bool unicode;

        /// <param name="unicode">Encrypt the password's UTF-16 bytes (true) or its UTF-8 bytes (false).</param>
        public CVPasswordCppSharp(bool unicode = true)
        {
            this.unicode = unicode;
        }

        public void encryptStrong(string plainText, ref string encrypted)
        {
            byte[] plain = (unicode ? Encoding.Unicode : Encoding.UTF8).GetBytes(plainText ?? string.Empty);
            byte[] output = new byte[12 + 16 + plain.Length];
            RandomNumberGenerator.Fill(output.AsSpan(0, 12));
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(output.AsSpan(0, 12), plain, output.AsSpan(28), output.AsSpan(12, 16));
            encrypted = Convert.ToBase64String(output);
        }
    }
}
