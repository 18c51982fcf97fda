/*
 * Tests version parsing, the matching of regular targets, and case-insensitive equality of license
 * descriptions and their dictionaries.
 */
namespace Brimerel.Exactive.Licensing.Tests
{
    using System;
    using Brimerel.Exactive.Licensing.Target;
    using Xunit;

    public class TargetTests
    {
        [Fact]
        public void VersionsParseUpToFourNumericParts()
        {
            int? major, minor, fix, build;
            // Missing parts come back null, and a blank string succeeds with every part null; five
            // parts or a non-numeric part fails.
            Assert.True(LicenseTarget.ParseVersion("2.1", out major, out minor, out fix, out build));
            Assert.Equal(new int?[] { 2, 1, null, null }, new[] { major, minor, fix, build });
            Assert.True(LicenseTarget.ParseVersion(" ", out major, out minor, out fix, out build));
            Assert.Null(major);
            Assert.False(LicenseTarget.ParseVersion("1.2.3.4.5", out major, out minor, out fix, out build));
            Assert.False(LicenseTarget.ParseVersion("2.x", out major, out minor, out fix, out build));
        }

        [Fact]
        public void RegularTargetMatchesGivenPartsFamilyAndInstrument()
        {
            var target = new RegularTarget("2.1", "Fam", 0, null);
            Assert.Equal(LicenseCheckResult.Valid, target.Check(new Version(2, 1, 7, 9), "Fam", 5));
            Assert.Equal(LicenseCheckResult.Invalid, target.Check(new Version(2, 2), "Fam", 5));
            Assert.Equal(LicenseCheckResult.Invalid, target.Check(new Version(2, 1), "fam", 5));
            Assert.Equal(LicenseCheckResult.Invalid, target.Check(new Version(2, 1), "Fam", null));
            Assert.Equal(LicenseCheckResult.Invalid, new RegularTarget("2.1.3", "Fam", 0, null).Check(new Version(2, 1, 4), "Fam", 5));
            // An empty version and family match any version and family, but a target version of
            // "x" checked against a null version is Invalid.
            Assert.Equal(LicenseCheckResult.Valid, new RegularTarget("", "", 0, null).Check(new Version(9, 9), "Any", 5));
            Assert.Equal(LicenseCheckResult.Invalid, new RegularTarget("x", "", 0, null).Check(null, "Any", 5));
        }

        [Fact]
        public void DescriptionsAndDictionariesIgnoreCase()
        {
            var timeout = new DateTime(2030, 1, 1);
            var upper = new LicenseDescription("ABC", timeout);
            var lower = new LicenseDescription("abc", timeout);
            // Names compare ignoring case while timeouts must be equal, and the hashes agree, so a
            // HashSet finds the lower-case description.
            Assert.Equal(upper, lower);
            Assert.NotEqual(upper, new LicenseDescription("ABC", timeout.AddDays(1)));
            Assert.Contains(lower, new System.Collections.Generic.HashSet<LicenseDescription> { upper });

            var first = new LicenseDescriptionDictionary { { "Feat", upper } };
            // Dictionary equality likewise ignores the case of its keys.
            Assert.True(first.Equals(new LicenseDescriptionDictionary { { "FEAT", lower } }));
            Assert.False(first.Equals(new LicenseDescriptionDictionary { { "Other", upper } }));
        }
    }
}
