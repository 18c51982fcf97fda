/*
 * Pairs a maintainer name with a timeout and gives the pair value equality. Two descriptions are
 * equal when their timeouts are equal and their maintainers match case-insensitively under the
 * invariant culture. The hash code is built from the same two parts, so equal descriptions hash
 * alike.
 */
namespace Brimerel.Exactive.Licensing
{
    using System;

    [Serializable]
    public class LicenseDescription : ICloneable, IEquatable<LicenseDescription>
    {
        #region Constructors
        public LicenseDescription(
            string maintainer,
            DateTime timeout)
        {
            // A null maintainer is replaced with fixed placeholder text, so Equals and GetHashCode
            // never meet a null Maintainer.
            this.Maintainer = maintainer ?? "<unknown maintainer>";
            this.Timeout = timeout;
        }
        #endregion

        #region Properties
        public string Maintainer { get; private set; }
        public DateTime Timeout { get; private set; }
        #endregion

        #region Implementation of ICloneable
        public LicenseDescription Clone()
        {
            // The copy holds the same values, so Equals returns true against the original.
            return new LicenseDescription(this.Maintainer, this.Timeout);
        }

        object ICloneable.Clone()
        {
            return this.Clone();
        }
        #endregion

        #region Implementation of IEquatable<LicenseDescription>
        public override int GetHashCode()
        {
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(this.Maintainer) ^ this.Timeout.GetHashCode();
        }

        public override bool Equals(
            object obj)
        {
            return this.Equals(obj as LicenseDescription);
        }
        public bool Equals(
            LicenseDescription other)
        {
            if (null == other)
                return false;
            // DateTime.Equals compares ticks only, so two timeouts with the same ticks but
            // different Kind count as equal.
            return this.Timeout.Equals(other.Timeout) &&
            this.Maintainer.Equals(other.Maintainer, StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion
    }
}
