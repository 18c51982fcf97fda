/*
 * Builds a license bunch from lines held in memory, backed by a HardcodedSource. Every line goes
 * through GetLicenseSet, and all resulting sets are added in one batch. LastReadError is set when
 * any set has an invalid target.
 */
namespace Brimerel.Exactive.Licensing
{
    using System.Collections.Generic;

    public sealed class LicenseBox : LicenseBunch
    {
        #region Constructors
        public LicenseBox(
            IEnumerable<string> licenses)
        {
            this.Source = new Source.HardcodedSource();

            var local = new List<LicenseSet>();
            bool hasTimeouts;
            bool hasInvalids;
            // A null licenses sequence throws here when it is enumerated. Lines are not split
            // further at line breaks.
            foreach (var line in licenses)
            {
                var set = this.GetLicenseSet(line);
                if (null != set)
                    local.Add(set);
            }
            this.Add(local, out hasTimeouts, out hasInvalids);
            if (hasInvalids)
                LastReadError = "License set contains invalid licenses.";
        }

        public LicenseBox(
            string license)
            :
            this(new string[] { license })
        {
        }
        #endregion
    }
}
