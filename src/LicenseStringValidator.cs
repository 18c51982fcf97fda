namespace Brimerel.Exactive.Licensing
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Verifies license lines against the public keys of the license authority. The keys are not
    /// part of this source, so the table is empty and every line is refused.
    /// </summary>
    internal static class LicenseStringValidator
    {
        #region Members
        /// <summary>
        /// Public keys of the license authority in .NET XML form, indexed by key number.
        /// </summary>
        private static readonly string[] PublicKeys = new string[0];
        #endregion

        #region Validation
        public static int KnownKeys
        {
            get
            {
                return PublicKeys.Length;
            }
        }

        /// <summary>
        /// True only when keyNumber names a known key and signature is the Base64 RSA PKCS#1 v1.5
        /// SHA-256 signature of the UTF-8 bytes of data; false for anything else, never a throw.
        /// </summary>
        public static bool Validate(
            int keyNumber,
            string data,
            string signature)
        {
            if (keyNumber < 0 || keyNumber >= PublicKeys.Length)
                return false;
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(PublicKeys[keyNumber]);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
