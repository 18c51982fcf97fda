using System;
using System.Collections.Generic;
using Brimerel.Exactive.Licensing;

namespace Brimerel.Exactive.Licensing.Source
{
	/// <summary>
	/// base for all license sources
	/// </summary>
	public abstract class LicenseSource
		: IDisposable
	{
		// constructor is internal
		internal LicenseSource()
		{
		}

	    /// <summary>
		/// destructor
		/// </summary>
		~LicenseSource()
		{
			// The finalizer passes false so subclasses skip managed-only cleanup.
			Dispose(false);
		}

		/// <summary>
		/// <i>Standard IDisposable</i>
		/// </summary>
		/// <param name="disposeEvenManagedStuff">true if the function should dispose everything that it can when it has been not called from the finalizer</param>
		protected virtual void Dispose(bool disposeEvenManagedStuff)
		{
		}

		/// <summary>
		/// <i>Standard IDisposable</i>
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}






		/// <summary>
		/// Gets the type of the source.
		/// </summary>
		/// <value>The type.</value>
		public abstract LicenseSourceType Type
		{
			get;
		}

		/// <summary>
		/// Gets the next interval time to check the source. This implies the containing 
		/// <see cref="Brimerel.Exactive.Licensing.LicenseController">LicenseController</see>.
		/// </summary>
		/// <param name="now">the current time</param>
		/// <returns>the maximum time span that may elapse before a new check</returns>
		public abstract TimeSpan GetNextCheckTime(DateTime now);
		
		/// <summary>
		/// Checks all licenses in this source for validity and display purposes.
		/// </summary>
		/// <param name="now">the current time</param>
		/// <returns><code>true</code> if the check operation was invalid for technical reasons</returns>
		public abstract LicenseCheckResult Check(DateTime now);
		
		/// <summary>
		/// Resets a source to a state for validity checking.
		/// </summary>
		public abstract void Reset();

		/// <summary>
		/// Gets or sets a value indicating whether the source requires writing.
		/// </summary>
		/// <value><code>true</code> if writing is necessary, <code>false</code> otherwise</value>
		/// <remarks>
		/// Writing is required if there are new installation licenses, a license had to be renewed, stratched or the
		/// media was about to be removed.
		/// </remarks>
		public abstract bool RequiresWriting { get; internal set; }




		/// <summary>
		/// <i>Standard EventHandler</i>
		/// </summary>
		public event EventHandler NeedsRecheck;


		/// <summary>
		/// the sources notify calling upper level logic by this function
		/// </summary>
		protected void FireNeedsRecheck()
		{
			// The delegate is read twice, so a handler removed on another thread between the test
			// and the call can make this throw.
			if (NeedsRecheck != null) 
				NeedsRecheck(this, EventArgs.Empty);
		}


		internal abstract void Write(List<LicenseSet> setList);
	}
}
