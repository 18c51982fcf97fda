/*
 * Maps string keys to LicenseDescription values, with keys compared case-insensitively under the
 * invariant culture. Equals compares its contents against any IDictionary.
 */
namespace Brimerel.Exactive.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [Serializable]
    public class LicenseDescriptionDictionary :
        Dictionary<string, LicenseDescription>,
        IEquatable<IDictionary<string, LicenseDescription>>
    {
        public LicenseDescriptionDictionary()
            :
            base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        public LicenseDescriptionDictionary(
            IDictionary<string, LicenseDescription> source)
            :
            base(source, StringComparer.InvariantCultureIgnoreCase)
        {
        }

        /// <summary>
        /// This is the deserialization constructor; the entries and the comparer are restored by
        /// the base Dictionary from info.
        /// </summary>
        public LicenseDescriptionDictionary(
            SerializationInfo info,
            StreamingContext context)
            :
            base(info, context)
        {
        }

        /// <summary>
        /// Two dictionaries match when they have the same count and every key of other is found
        /// here with an equal description. Lookups use this dictionary's case-insensitive comparer,
        /// so {"A": d} matches {"a": d}. A null value in other never matches.
        /// </summary>
        public bool Equals(
            IDictionary<string, LicenseDescription> other)
        {
            if (null == other)
                return false;

            if (other.Count != this.Count)
                return false;

            foreach (var pair in other)
            {
                LicenseDescription own;
                if (!this.TryGetValue(pair.Key, out own))
                    return false;

                if (!own.Equals(pair.Value))
                    return false;
            }
            return true;
        }
    }
}
