/*
 * Every real line is refused, so these tests rely on Behind.Give to fill in the target, expiry and
 * maintainer of the first set parsed from Behind.Line. Each test then asserts either the outcome
 * of Check for a family, version, caller assembly and instrument, or the exact text that Get
 * produces for each decoration.
 */
namespace Brimerel.Exactive.Licensing.Tests
{
    using System;
    using Brimerel.Exactive.Licensing.Target;
    using Xunit;

    public class BehindSignatureTests
    {
        private static readonly Version Version = new Version(2, 1);

        [Fact]
        public void RegularSetChecksItsTargetAndExpiry()
        {
            var now = DateTime.Now;
            using (var box = new LicenseBox(Behind.Line))
            {
                var set = Behind.Give(box.Licenses[0], Behind.Regular(), now.AddDays(1));
                // Valid needs the family "Fam", a version within "2.1", the target's instrument
                // and a time before the expiry. Changing the family, version or instrument gives
                // Invalid, while a time past the expiry gives Timeout instead.
                Assert.Equal(LicenseCheckResult.Valid, set.Check(now, "Fam", Version, null, Behind.Instrument));
                Assert.Equal(LicenseCheckResult.Invalid, set.Check(now, "Other", Version, null, Behind.Instrument));
                Assert.Equal(LicenseCheckResult.Invalid, set.Check(now, "Fam", new Version(3, 0), null, Behind.Instrument));
                Assert.Equal(LicenseCheckResult.Invalid, set.Check(now, "Fam", Version, null, 0x999));
                Assert.Equal(LicenseCheckResult.Timeout, set.Check(now.AddDays(2), "Fam", Version, null, Behind.Instrument));
            }
        }

        [Fact]
        public void AssemblySetChecksItsCaller()
        {
            var assembly = typeof(BehindSignatureTests).Assembly;
            using (var box = new LicenseBox(Behind.Line))
            {
                // The target is keyed by the test assembly's full name, so the core library's
                // assembly as caller is Invalid although family and version match.
                var set = Behind.Give(box.Licenses[0], new AssemblyTarget("2.1", "Fam", assembly.FullName), DateTime.Now.AddDays(1));
                Assert.Equal(LicenseCheckResult.Valid, set.Check(DateTime.Now, "Fam", Version, assembly, null));
                Assert.Equal(LicenseCheckResult.Invalid, set.Check(DateTime.Now, "Fam", Version, typeof(object).Assembly, null));
            }
        }

        [Fact]
        public void RegularSetRendersForFileAndAssembly()
        {
            using (var box = new LicenseBox(Behind.Line))
            {
                var set = Behind.Give(box.Licenses[0], Behind.Regular(), new DateTime(2030, 1, 1));
                // The expected text is one comment line, the license line and a blank line, with
                // the two-hour tolerance from Behind.Regular shown as "2h". AutoTarget renders
                // this regular set in the same form that ForFile gives the assembly set below.
                Assert.Equal(
                    "# License by Maintainer & Co for instrument 001122334455 matching version \"2.1\" of the software package \"Fam\" will have been expired on Tuesday, 01 January 2030 with 2h time tolerance granting Feat1" + Environment.NewLine +
                    Behind.Line + Environment.NewLine + Environment.NewLine,
                    set.Get(LicenseSet.Decoration.AutoTarget));

                var code = set.Get(LicenseSet.Decoration.ForAssembly);
                // In the code form the maintainer is escaped for XML documentation, so "&" becomes
                // "&amp;".
                Assert.Contains("\t/// License granted by: Maintainer &amp; Co" + Environment.NewLine, code);
                Assert.Contains("\t/// Tolerance time on media removal: 2h" + Environment.NewLine, code);
                Assert.Contains("\tstatic internal class ClientValidation" + Environment.NewLine, code);
                Assert.Contains("\t\tstatic public string[] License { get { return new string[] { \"" + Behind.Line + "\" }; } }", code);
            }
        }

        [Fact]
        public void AssemblySetRendersForFileAndAssembly()
        {
            using (var box = new LicenseBox(Behind.Line))
            {
                var set = Behind.Give(box.Licenses[0], new AssemblyTarget("", "", "My.Assembly"), new DateTime(2030, 1, 1));
                Assert.Equal(
                    "# License by Maintainer & Co for \"My.Assembly\" matching any version of any software will have been expired on Tuesday, 01 January 2030 granting Feat1" + Environment.NewLine +
                    Behind.Line + Environment.NewLine + Environment.NewLine,
                    set.Get(LicenseSet.Decoration.ForFile));

                var code = set.Get(LicenseSet.Decoration.AutoTarget);
                Assert.Contains("\t/// Automatically generated license for: \"My.Assembly\"" + Environment.NewLine, code);
                // An empty version and family read as "any version of any software", and the
                // assembly set's code form carries no tolerance line.
                Assert.DoesNotContain("Tolerance", code);
            }
        }
    }
}
