/*
 * Tests AssemblySigner, which builds a license line for an assembly and appends a signature from
 * an ISigner. CallerSigner gives a predictable signature so the whole line can be compared. The
 * last test writes a temporary key file for KeyLoader and verifies a real RSA signature.
 */
namespace Brimerel.Exactive.Licensing.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using Brimerel.Exactive.Licensing.Access;
    using Xunit;

    public class SigningTests
    {
        private sealed class CallerSigner : ISigner
        {
            public int KeyNumber { get { return 7; } }
            public string Authority { get; set; }
            /// <summary>
            /// The fake signature is "SIG" plus the data length, so 40 characters of data are
            /// signed "SIG40".
            /// </summary>
            public string Sign(string data) { return "SIG" + data.Length; }
            public void Dispose() { }
        }

        private static readonly DateTime Expiry = new DateTime(2030, 1, 1);

        private static string AssemblyCode
        {
            // The expected line carries the assembly's full name with each space turned into a
            // no-break space.
            get { return typeof(SigningTests).Assembly.GetName().FullName.Replace(' ', '\xA0'); }
        }

        [Fact]
        public void CallersSignerSignsTheLine()
        {
            var assembly = typeof(SigningTests).Assembly;
            var line = AssemblySigner.Sign(assembly, new List<string> { "A", "B" }, Expiry, "Fam", "2.1", new CallerSigner { Authority = "QUJD" });
            // The data is "T" with the key number, then the authority, the comma-joined licenses,
            // the expiry ticks in upper-case hex and family:version, all joined by dashes; a space
            // and the signature follow.
            var data = "T7-QUJD-A,B-" + Expiry.Ticks.ToString("X") + "-Fam:2.1-" + AssemblyCode;
            Assert.Equal(data + " SIG" + data.Length, line);

            // With an empty license list and a null Authority, Sign throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => AssemblySigner.Sign(assembly, new List<string>(), Expiry, "Fam", "2.1", new CallerSigner()));
        }

        [Fact]
        public void VersionWithoutFamilyIsKept()
        {
            var line = AssemblySigner.Sign(typeof(SigningTests).Assembly, new List<string> { "A" }, Expiry, "", "2.1", new CallerSigner { Authority = "QUJD" });
            Assert.StartsWith("T7-QUJD-A-" + Expiry.Ticks.ToString("X") + "-:2.1-" + AssemblyCode + " ", line);
        }

        [Fact]
        public void KeyFromTheKeyFileSignsButTheLineIsStillRefused()
        {
            var keyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SigningKeys.txt");
            // The key file goes into the application's base folder, where KeyLoader looks, and
            // holds a comment, a blank line and key 3 separated by a tab and a space. It is
            // deleted in the finally block.
            using (var rsa = RSA.Create(2048))
            {
                // a key generated here for signing only: the library's validator does not know it
                File.WriteAllLines(keyFile, new[] { "# test key", "", "3\t" + rsa.ToXmlString(true) + " QUJD" });
                try
                {
                    var line = AssemblySigner.Sign(typeof(SigningTests).Assembly, new List<string> { "Feat1" }, Expiry, "Fam", "2.1", 3);
                    var space = line.LastIndexOf(' ');
                    Assert.StartsWith("T3-QUJD-Feat1-", line);
                    // The text before the last space is the signed data and the text after it the
                    // Base64 signature, which verifies against the generated key.
                    Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(line.Substring(0, space)), Convert.FromBase64String(line.Substring(space + 1)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

                    using (var box = new LicenseBox(line))
                        Assert.Equal(LicenseTargetType.Invalid, box.Licenses[0].TargetType);

                    // Key 4 is not in the file, so KeyNotFoundException is thrown.
                    Assert.Throws<KeyNotFoundException>(() => AssemblySigner.Sign(typeof(SigningTests).Assembly, new List<string>(), Expiry, "Fam", "2.1", 4));
                }
                finally
                {
                    File.Delete(keyFile);
                }
            }
        }
    }
}
