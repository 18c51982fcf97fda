/*
 * Tests LicenseSet on its own: how a refused line is parsed and rendered, what CheckAuthority
 * reports for an authority that is not Base64, and how GetNextCheckTime weighs the expiry against
 * the source's polling.
 */
namespace Brimerel.Exactive.Licensing.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Xunit;

    public class LicenseSetTests
    {
        [Fact]
        public void LineSignedWithUnknownKeyIsRefused()
        {
            using (var box = new LicenseBox(new string[0]))
            {
                // A refused line still yields its license names, but it has target Invalid, checks
                // as Invalid and renders as a single omission comment in either decoration. An
                // empty line throws ArgumentNullException.
                var set = LicenseSet.CreateFrom(Behind.Line, box.Source);
                Assert.Equal(LicenseTargetType.Invalid, set.TargetType);
                Assert.Equal(new[] { "Feat1" }, set.Licenses);
                Assert.Equal(LicenseCheckResult.Invalid, set.Check(DateTime.Now, "Fam", new Version(2, 1), null, Behind.Instrument));
                Assert.Equal("# An invalid entry was omitted.", set.Get(LicenseSet.Decoration.ForFile));
                Assert.Equal("// An invalid entry was omitted.", set.Get(LicenseSet.Decoration.ForAssembly));
                Assert.Throws<ArgumentNullException>(() => LicenseSet.CreateFrom("", box.Source));
            }
        }

        [Fact]
        public void AuthorityThatIsNotBase64IsRefusedWithDefaults()
        {
            int keyNumber;
            List<string> licenses;
            DateTime timeout;
            string maintainer, version, family;
            // A false result still gives every out value a default, as the asserts below list, so
            // callers can read them after a failure.
            Assert.False(LicenseSet.CheckAuthority("not base64!", out keyNumber, out licenses, out timeout, out maintainer, out version, out family));
            Assert.Equal(-1, keyNumber);
            Assert.Empty(licenses);
            Assert.Equal(DateTime.MinValue, timeout);
            Assert.Equal("???", maintainer);
            Assert.Equal("", version);
            Assert.Equal("<none>", family);
        }

        [Fact]
        public void NextCheckTimeIsASpanFromNow()
        {
            var now = DateTime.Now;
            using (var box = new LicenseBox(Behind.Line))
            {
                // Without an expiry the span is TimeSpan.MaxValue; with an expiry one hour ahead
                // it is exactly one hour, which is the expiry minus now.
                Assert.Equal(TimeSpan.MaxValue, box.Licenses[0].GetNextCheckTime(now));
                Behind.Give(box.Licenses[0], Behind.Regular(), now.AddHours(1));
                Assert.Equal(TimeSpan.FromHours(1), box.Licenses[0].GetNextCheckTime(now));
            }
            // a folder that does not exist has no watcher, so its source asks to be polled every 10 seconds
            using (var file = new LicenseFile(Path.Combine(Behind.TempFolder(), "none", "none.txt")))
            {
                var set = Behind.Give(LicenseSet.CreateFrom(Behind.Line, file.Source), Behind.Regular(), now.AddHours(1));
                // The expiry is an hour away but the source asks for ten seconds, and the ten
                // seconds are returned.
                Assert.Equal(TimeSpan.FromSeconds(10), set.GetNextCheckTime(now));
            }
        }
    }
}
