/*
 * LicenseAssembly reads license lines out of the test assembly itself, from the ClientValidation
 * class below, whose single License string holds two lines.
 */
namespace Brimerel.Exactive.Licensing.Tests
{
    using Xunit;

    public class LicenseAssemblyTests
    {
        [Fact]
        public void LinesOfTheClientValidationClassAreRead()
        {
            var assembly = typeof(LicenseAssemblyTests).Assembly;
            using (var licenses = new LicenseAssembly(assembly))
            {
                // The one array element holds both lines joined by "\r\n", yet two sets come back
                // in order, each with ExternalAssembly as source, and the refusal is reported
                // against the assembly's location.
                Assert.Equal(new[] { Behind.Line, Behind.OtherLine }, new[] { licenses.Licenses[0].LicenseString, licenses.Licenses[1].LicenseString });
                Assert.Equal(LicenseSourceType.ExternalAssembly, licenses.Licenses[0].SourceType);
                Assert.Equal("Assembly " + assembly.Location + " contains invalid licenses.", licenses.LastReadError);
            }
        }
    }
}

namespace Brimerel.Prometheus
{
	/// <summary>
	/// Shaped like the code that LicenseSet.Get(Decoration.ForAssembly) prints.
	/// </summary>
	static internal class ClientValidation
	{
		/// <summary>
		/// Granted license.
		/// </summary>
		static public string[] License { get { return new string[] { "T5-QUJD-Feat1-8D0000000000000-Fam:2.1-0-001122334455 c2ln\r\nT5-QUJD-Feat2-8D0000000000000-Fam:2.1-0-001122334455 b3RoZXI=" }; } }
	}
}
