/*
 * Loads license lines from a text file, or from a supplied array, into the bunch and writes a
 * deduplicated set back through a DiskSource. The filename constructor subscribes to the source's
 * NeedsRecheck event and reads the file at once. Each later notification rereads the file unless a
 * removable medium was reported removed, and then raises the bunch's own NeedsRecheck. Reading and
 * writing both pass the sets through Compress, which gives every single license string a key built
 * from its maintainer and target. For each key, the set with the latest timeout is kept. Failures
 * during reading, and failures thrown by the source's Write, are stored in LastReadError and
 * LastWriteError instead of propagating.
 */
namespace Brimerel.Exactive.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Brimerel.Exactive.Licensing.Source;
    using Brimerel.Exactive.Licensing.Target;

    public sealed class LicenseFile : LicenseBunch
    {
        #region Constants
        public const string DefaultName = "ExactiveLicenses.txt";
        public const string NewDefaultName = "Licenses.txt";
        #endregion

        #region Members
        /// <summary>
        /// True only while this object is subscribed to Source.NeedsRecheck; Dispose uses it to
        /// unsubscribe exactly once.
        /// </summary>
        private bool m_observing;
        /// <summary>
        /// Serializes whole ReadFromFile runs against each other. It is separate from the list
        /// lock, which is held only for the swap of contents.
        /// </summary>
        private object m_lock = new object();
        #endregion

        #region Construction
        /// <summary>
        /// With no filename there is no subscription, and ReadFromFile would return immediately.
        /// The content lines are used as given and are not split further.
        /// </summary>
        public LicenseFile(
            string[] content)
        {
            this.Filename = null;
            this.Source = new Source.DiskSource();

            var local = new List<LicenseSet>();
            bool hasTimeouts;
            bool hasInvalids;
            foreach (var line in content)
            {
                var set = this.GetLicenseSet(line);
                if (null != set)
                    local.Add(set);
            }
            this.Add(local, out hasTimeouts, out hasInvalids);
            if (hasInvalids)
                LastReadError = "License set contains invalid licenses.";
        }

        /// <summary>
        /// Filename and Source are assigned before the first read, because ReadFromFile returns
        /// without a filename and casts Source to DiskSource.
        /// </summary>
        public LicenseFile(
            string filename)
        {
            this.Filename = filename;
            this.Source = new Source.DiskSource(filename);
            this.Source.NeedsRecheck += new EventHandler(Source_NeedsRecheck);
            m_observing = true;
            this.ReadFromFile();
            this.LastWriteError = null;
        }

        /// <summary>
        /// Unsubscribes before the base class disposes the source. Removing a fresh delegate works
        /// because delegate equality compares the target and the method.
        /// </summary>
        protected override void Dispose(bool disposeEvenManagedStuff)
        {
            if (disposeEvenManagedStuff)
            {
                if (m_observing)
                {
                    try
                    {
                        this.Source.NeedsRecheck -= new EventHandler(Source_NeedsRecheck);
                    }
                    catch
                    {
                        // intentionally left blank
                    }
                    m_observing = false;
                }
                this.Filename = null;
                m_lock = null;
            }
            base.Dispose(disposeEvenManagedStuff);
        }
        #endregion

        #region Private stuff
        private string Filename { get; set; }

        /// <summary>
        /// Identifies one license string inside a set. Regular targets are keyed by instrument
        /// identification, version and family name, while every other target type is compared as a
        /// whole through Target.Equals. The license string and the lower-cased maintainer are part
        /// of every key.
        /// </summary>
        private class NormalizerKey : IEquatable<NormalizerKey>
        {
            private int m_hashCode;
            private bool m_regularLicense;

            internal NormalizerKey(
                LicenseSet original,
                int index)
            {
                // The index picks a single entry of the set, so a set holding three licenses
                // produces three separate keys.
                this.License = original.LicensesInternal[index];
                // Lower-casing here lets the ordinal comparison in Equals ignore maintainer case.
                this.Maintainer = original.Maintainer.ToLowerInvariant();
                this.Target = original.Target;
                var regularTarget = this.Target as RegularTarget;
                if (null != regularTarget)
                {
                    m_regularLicense = true;
                    this.InstrumentIdentification = regularTarget.InstrumentIdentification;
                    this.Version = original.Target.Version;
                    this.FamilyName = original.Target.FamilyName;
                    m_hashCode = this.License.GetHashCode() ^ this.Maintainer.GetHashCode() ^ this.Version.GetHashCode() ^ this.FamilyName.GetHashCode() ^ this.InstrumentIdentification.GetHashCode();
                }
                else
                {
                    m_regularLicense = false;
                    m_hashCode = this.License.GetHashCode() ^ this.Maintainer.GetHashCode() ^ this.Target.GetHashCode();
                }
            }

            internal string License { get; private set; }
            internal string Maintainer { get; private set; }
            internal string Version { get; private set; }
            internal string FamilyName { get; private set; }
            internal long? InstrumentIdentification { get; private set; }
            internal LicenseTarget Target { get; private set; }

            public override int GetHashCode()
            {
                return m_hashCode;
            }

            public bool Equals(
                NormalizerKey other)
            {
                if (null == other)
                    return false;

                // Keys with a different maintainer or license string never match. A regular key
                // never equals a non-regular key, whichever side it is on.
                if (!string.Equals(this.Maintainer, other.Maintainer, StringComparison.Ordinal) ||
                    !string.Equals(this.License, other.License, StringComparison.Ordinal))
                    return false;

                if (m_regularLicense)
                {
                    if (!other.m_regularLicense)
                        return false;

                    // Nullable Equals treats two missing instrument identifications as equal.
                    return
                        this.InstrumentIdentification.Equals(other.InstrumentIdentification) &&
                        string.Equals(this.Version, other.Version, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(this.FamilyName, other.FamilyName, StringComparison.InvariantCulture);
                }
                if (other.m_regularLicense)
                    return false;

                return this.Target.Equals(other.Target);
            }

            public override bool Equals(
                object obj)
            {
                return this.Equals(obj as NormalizerKey);
            }
        }

        /// <summary>
        /// Wraps the set a key came from; Runtime exposes that set's timeout for the comparison in
        /// Normalize.
        /// </summary>
        private class NormalizerValue
        {
            internal NormalizerValue(
                LicenseSet original)
            {
                this.Original = original;
            }

            internal DateTime Runtime
            {
                get
                {
                    return this.Original.TimeoutInternal;
                }
            }

            internal LicenseSet Original { get; private set; }
        }

        /// <summary>
        /// Throws before doing any work if any set belongs to another source. Each license key maps
        /// to the set with the latest timeout, and on equal timeouts the set later in the list wins
        /// because of the &lt;= test. For example, if sets A and B both hold license x for the same
        /// maintainer and target, and B's timeout is later, x maps to B.
        /// </summary>
        private Dictionary<NormalizerKey, NormalizerValue> Normalize(
            List<LicenseSet> sets)
        {
            foreach (var set in sets)
            {
                if (set.Source != this.Source)
                    throw new ArgumentException("Some of the licenses do not belong to this file.");
            }

            var dictWithMaxExpirationDates = new Dictionary<NormalizerKey, NormalizerValue>();
            foreach (var set in sets)
            {
                var normalValue = new NormalizerValue(set);
                for (int idx = 0; idx < set.LicensesInternal.Count; idx++)
                {
                    var normalKey = new NormalizerKey(set, idx);
                    NormalizerValue existingNormalValue;
                    if (!dictWithMaxExpirationDates.TryGetValue(normalKey, out existingNormalValue) ||
                        existingNormalValue.Runtime <= normalValue.Runtime)
                    {
                        dictWithMaxExpirationDates[normalKey] = normalValue;
                    }
                }
            }
            return dictWithMaxExpirationDates;
        }

        /// <summary>
        /// Keeps every distinct set that wins at least one key. A set whose licenses are all
        /// superseded disappears, while a set that wins only one key is kept whole. The result
        /// order follows dictionary enumeration and need not match the input order.
        /// </summary>
        private List<LicenseSet> Compress(
            List<LicenseSet> sets)
        {
            var dictWithMaxExpirationDates = this.Normalize(sets);

            var uniqueSets = new Dictionary<LicenseSet, bool>(); // no better implementation, as we have no HashSet here...
            foreach (var value in dictWithMaxExpirationDates.Values)
                uniqueSets[value.Original] = true;

            return new List<LicenseSet>(uniqueSets.Keys);
        }

        /// <summary>
        /// Does nothing without a filename. A null result from Read is reported as a missing file,
        /// and in that case the list is still replaced, so it ends up empty.
        /// </summary>
        private void ReadFromFile()
        {
            if (null != this.Filename)
            {
                lock (m_lock)
                {
                    try
                    {
                        var newlicenses = new List<LicenseSet>();
                        var invalids = false;
                        var storage = ((DiskSource)this.Source).Read();
                        if (null != storage)
                        {
                            foreach (var line in storage)
                            {
                                var set = this.GetLicenseSet(line);
                                if (null != set)
                                {
                                    newlicenses.Add(set);
                                    if (LicenseTargetType.Invalid == set.TargetType)
                                        invalids = true;
                                }
                            }
                            // The error is cleared again when every line parsed to a valid target.
                            this.LastReadError = (invalids ? "Some content of " + this.Filename + " is invalid." : null);
                        }
                        else
                        {
                            this.LastReadError = "File " + this.Filename + " does not exist.";
                        }

                        List<LicenseSet> old;
                        lock (this.LicensesInternal)
                        {
                            old = new List<LicenseSet>(this.LicensesInternal);
                            this.LicensesInternal.Clear();
                            // Clearing and refilling happen under one lock, so Licenses never sees
                            // a half-loaded list.
                            this.LicensesInternal.AddRange(this.Compress(newlicenses));
                        }
                        // dispose the old ones outside the lock block, in order not to induce a possible deadlock, if Dispose does something locky...
                        foreach (var license in old)
                            license.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // If the failure happens before the swap, the previous list stays in
                        // place.
                        this.LastReadError = ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// The reread is skipped only when the source is a DiskSource on a removable medium and its
        /// check reports the medium removed; then the current licenses are kept. The bunch's own
        /// event is raised in every case.
        /// </summary>
        void Source_NeedsRecheck(object sender, EventArgs e)
        {
            var curtime = DateTime.Now;
            var source = this.Source as DiskSource;
            if (null == source ||
                LicenseCheckResult.MediaRemoved != source.Check(curtime) ||
                LicenseSourceType.RemovableMedium != source.Type)
                this.ReadFromFile();
            this.FireNeedsRecheck();
        }
        #endregion

        #region Writing
        /// <summary>
        /// Works on a snapshot of the list. Any invalid set aborts the write without touching the
        /// file, while expired sets are still written after Compress.
        /// </summary>
        public override void Write()
        {
            var source = (DiskSource)this.Source;
            List<LicenseSet> saveSets;
            var locksets = this.LicensesInternal;
            lock (locksets)
                saveSets = new List<LicenseSet>(this.LicensesInternal);

            // check for any invalids and fail if there are any
            foreach (var set in saveSets)
            {
                if (LicenseTargetType.Invalid == set.TargetType)
                {
                    this.LastWriteError = "Some content of " + this.Filename + " is invalid which inhibits writing.";
                    return;
                }
            }
            saveSets = this.Compress(saveSets);
            try
            {
                // The error is cleared before writing, so a successful write leaves it null.
                this.LastWriteError = null;
                source.Write(saveSets);
            }
            catch (Exception ex)
            {
                this.LastWriteError = ex.Message;
            }
        }
        #endregion
    }
}
