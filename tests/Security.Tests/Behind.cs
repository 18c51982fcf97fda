namespace Brimerel.Exactive.Licensing.Tests
{
    using System;
    using System.IO;
    using Brimerel.Exactive.Licensing.Target;

    /// <summary>
    /// Test helpers: license lines the library refuses, and a way behind the signature check that
    /// gives a set the library parsed the target, expiry and maintainer a valid signature would give.
    /// </summary>
    internal static class Behind
    {
        // key 5, authority "ABC", license Feat1, expiry, family Fam version 2.1, tolerance, instrument
        internal const string Line = "T5-QUJD-Feat1-8D0000000000000-Fam:2.1-0-001122334455 c2ln";
        internal const string OtherLine = "T5-QUJD-Feat2-8D0000000000000-Fam:2.1-0-001122334455 b3RoZXI=";

        internal const long Instrument = 0x001122334455;

        internal static LicenseSet Give(
            LicenseSet set,
            LicenseTarget target,
            DateTime timeout)
        {
            typeof(LicenseSet).GetProperty("Target").SetValue(set, target);
            typeof(LicenseSet).GetProperty("TimeoutInternal").SetValue(set, timeout);
            typeof(LicenseSet).GetProperty("Maintainer").SetValue(set, "Maintainer & Co");
            return set;
        }

        internal static RegularTarget Regular()
        {
            return new RegularTarget("2.1", "Fam", TimeSpan.FromHours(2).Ticks, Instrument);
        }

        internal static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
