/*
 * Holds a list of LicenseSet objects tied to a single LicenseSource. The list object itself serves
 * as the lock, and Licenses hands out snapshots of it. Derived constructors set Source first and
 * then feed lines through GetLicenseSet and the Add overloads, and every stored set must carry
 * that same Source instance. Dispose releases every set and the source at most once, guarded by an
 * interlocked flag. The NeedsRecheck event lets derived classes pass source notifications on to
 * their own subscribers.
 */
namespace Brimerel.Exactive.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading;
    using Brimerel.Exactive.Licensing.Source;

    public abstract class LicenseBunch :
        IDisposable
    {
        #region Members
        /// <summary>
        /// Stays 0 until disposal starts, then becomes 1. It is changed through
        /// Interlocked.Exchange so that only one caller ever runs the cleanup.
        /// </summary>
        private int m_disposed;
        #endregion

        #region Construction
        internal LicenseBunch()
        {
            this.LicensesInternal = new List<LicenseSet>();
            this.LastReadError = null;
            this.LastWriteError = null;
        }

        ~LicenseBunch()
        {
            m_disposed = 1;
            this.DisposeInternal(false);
        }

        /// <summary>
        /// Cleanup happens only when disposeEvenManagedStuff is true. After it, LicensesInternal is
        /// null, so the Add overloads and Licenses throw when they try to lock it.
        /// </summary>
        protected virtual void Dispose(
            bool disposeEvenManagedStuff)
        {
            if (disposeEvenManagedStuff)
            {
                var licenses = this.LicensesInternal;
                this.LicensesInternal = null;
                if (null != licenses)
                {
                    foreach (var license in licenses)
                    {
                        // Each set is disposed inside its own try, so one throwing Dispose does
                        // not stop the remaining sets or the source from being released.
                        try
                        {
                            license.Dispose();
                        }
                        catch
                        {
                            // intentionally left blank
                        }
                    }
                    licenses.Clear();
                }
                if (null != this.Source)
                {
                    try
                    {
                        this.Source.Dispose();
                    }
                    catch
                    {
                        // intentionally left blank
                    }
                    this.Source = null;
                }
            }
        }

        private void DisposeInternal(
            bool disposeEvenManagedStuff)
        {
            // Exchange returns the previous value. Only the first caller sees 0 and proceeds,
            // while repeated or concurrent calls return at once.
            if (0 != System.Threading.Interlocked.Exchange(ref m_disposed, 1))
                return;
            this.Dispose(disposeEvenManagedStuff);
        }

        public bool Disposed
        {
            get
            {
                return (1 == m_disposed);
            }
        }

        public void Dispose()
        {
            this.DisposeInternal(true);
            // Suppressing finalization after the cleanup keeps the finalizer from running for an
            // already disposed bunch.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region NeedsRecheck event
        public event EventHandler NeedsRecheck;

        protected void FireNeedsRecheck()
        {
            // Raised with this bunch as sender and EventArgs.Empty; with no subscribers nothing
            // happens.
            if (null != NeedsRecheck)
                NeedsRecheck(this, EventArgs.Empty);
        }
        #endregion

        #region Source
        public Source.LicenseSource Source { get; protected set; }
        #endregion

        #region Adding stuff
        /// <summary>
        /// Returns null after trimming for null input, whitespace only, or a leading '#'. For
        /// example, "  # note" yields null. Any other line is parsed against this bunch's Source,
        /// so Source must already be set.
        /// </summary>
        protected LicenseSet GetLicenseSet(
            string line)
        {
            if (null == line)
                return null;
            line = line.Trim();
            if (string.IsNullOrEmpty(line))
                return null;
            if (line.StartsWith("#"))
                return null;
            return LicenseSet.CreateFrom(line, this.Source);
        }

        /// <summary>
        /// Returns true when the line yields no set at all; otherwise it passes on the result of
        /// the single-set Add.
        /// </summary>
        public bool Add(
            string line)
        {
            var set = this.GetLicenseSet(line);
            if (null == set)
                return true; // well, there is nothing to add, so what...
            return this.Add(set);
        }

        /// <summary>
        /// Every set is checked before any is stored, so a source mismatch throws and leaves the
        /// list unchanged. Invalid and expired sets are still stored and are only reported through
        /// the out flags. Note that sets is enumerated twice.
        /// </summary>
        protected void Add(
            IEnumerable<LicenseSet> sets,
            out bool hasTimeouts,
            out bool hasInvalids)
        {
            hasTimeouts = false;
            hasInvalids = false;
            foreach (var set in sets)
            {
                if (set.Source != this.Source)
                    throw new ArgumentException("Source mismatch.", "set");
                if (LicenseTargetType.Invalid == set.TargetType)
                    hasInvalids = true;
                // A timeout earlier than the current local time counts as expired.
                if (set.TimeoutInternal < DateTime.Now)
                    hasTimeouts = true;
            }

            var locksets = this.LicensesInternal;
            lock (locksets)
                this.LicensesInternal.AddRange(sets);
        }

        /// <summary>
        /// Warning - it is the responsability of the caller to cleanup sets, that are already uploaded (in case of a false return value).
        /// </summary>
        public bool Add(
            LicenseSet set)
        {
            // A null set throws ArgumentNullException, and a set from a different Source throws
            // ArgumentException.
            if (null == set)
                throw new ArgumentNullException("set");
            if (set.Source != this.Source)
                throw new ArgumentException("Source mismatch.", "set");
            var locksets = this.LicensesInternal;
            lock (locksets)
            {
                // Invalid or expired sets are stored anyway, but they flag the source for
                // rewriting and make the method return false. Valid sets return true.
                if (LicenseTargetType.Invalid == set.TargetType ||
                    set.TimeoutInternal < DateTime.Now)
                {
                    this.Source.RequiresWriting = true;
                    this.LicensesInternal.Add(set);
                    return false;
                }
                this.LicensesInternal.Add(set);
            }
            return true;
        }
        #endregion

        #region Stuff
        /// <summary>
        /// Returns a copy taken under the lock. Sets added later do not show up in it, but the
        /// LicenseSet objects themselves are shared with the bunch.
        /// </summary>
        public ReadOnlyCollection<LicenseSet> Licenses
        {
            get
            {
                List<LicenseSet> copy;
                var locksets = this.LicensesInternal;
                lock (locksets)
                    copy = new List<LicenseSet>(this.LicensesInternal);
                return new ReadOnlyCollection<LicenseSet>(copy);
            }
        }
        protected List<LicenseSet> LicensesInternal { get; private set; }
        /// <summary>
        /// Reports false once Source is null, for example after Dispose.
        /// </summary>
        public bool RequiresWriting
        {
            get
            {
                return (null != this.Source && this.Source.RequiresWriting);
            }
        }
        public string LastReadError { get; protected set; }
        public string LastWriteError { get; protected set; }
        #endregion

        #region Writing
        /// <summary>
        /// The base class writes nothing; LicenseFile overrides this to persist its sets.
        /// </summary>
        public virtual void Write()
        {
        }
        #endregion
    }
}
