/*
 * Turns a string into the SHA-256 digest of its UTF-8 bytes, written as 64 lowercase hex
 * characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EltaTo.Droid.Helpers
{
    public static class Security
    {
        #region Public methods

        public static string Sha256Hash(string value)
        {
            var sb = "";
            using (var hash = new SHA256Managed())
            {
                var result = hash.ComputeHash(Encoding.UTF8.GetBytes(value));
                // BitConverter gives uppercase pairs joined by dashes, such as AB-0F, which become
                // ab0f here.
                sb = BitConverter.ToString(result).Replace("-", "").ToLower();
            }
            return sb;
        }

        #endregion Public methods
    }
}
