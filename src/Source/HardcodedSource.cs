using System;
using System.Collections.Generic;

namespace Brimerel.Exactive.Licensing.Source
{
	/// <summary>
	/// LicenseSource type for hardcoded licenses
	/// </summary>
	/// <remarks>
	/// This is a private source type of the client. Usually the licenses are added at run time and taken from their receiver.
	/// </remarks>
	public sealed class HardcodedSource
		: LicenseSource
	{
		internal HardcodedSource()
		{
						
		}

		/// <summary>
		/// Gets the type of the source.
		/// </summary>
		/// <value>The type.</value>
		public override LicenseSourceType Type
		{
			get { return LicenseSourceType.Hardcoded; }
		}

		/// <summary>
		/// Gets the next interval time to check the source. This implies the containing 
		/// <see cref="Brimerel.Exactive.Licensing.LicenseController">LicenseController</see>.
		/// </summary>
		/// <param name="now">the current time</param>
		/// <returns>the maximum time span that may elapse before a new check</returns>
		public override TimeSpan GetNextCheckTime(DateTime now)
		{
			// Hardcoded licenses never change, so the source is never polled, always checks Valid
			// and is never written.
			return TimeSpan.MaxValue;
		}

		/// <summary>
		/// Checks all licenses in this memory for validity and display purposes.
		/// </summary>
		/// <param name="now">the current time</param>
		/// <returns><code>true</code> if the check operation was invalid for technical reasons</returns>
		public override LicenseCheckResult Check(DateTime now)
		{
			return LicenseCheckResult.Valid;
		}

		/// <summary>
		/// Resets a source to a state for validity checking.
		/// </summary>
		public override void Reset()
		{
		}

		/// <summary>
		/// Gets or sets a value indicating whether the source requires writing.
		/// </summary>
		/// <value><code>true</code> if writing is necessary, <code>false</code> otherwise</value>
		/// <remarks>
		/// Writing is required if there are new installation licenses, a license had to be renewed, stratched or the
		/// media was about to be removed.
		/// </remarks>
		public override bool RequiresWriting
		{
			get
			{
				return false;
			}
			internal set
			{
			}
		}

		internal override void Write(List<Exactive.Licensing.LicenseSet> setList)
		{
		}
	}
}
