using System;
using System.Collections.Generic;
using System.Reflection;

namespace Brimerel.Exactive.Licensing.Source
{
	/// <summary>
	/// LicenseSource type for all valid assemblies
	/// </summary>
	/// <remarks>
	/// This is a source type for verified assemblies. Usualy the assemblies are named command line arguments.
	/// </remarks>
	public sealed class AssemblySource
		: LicenseSource
	{
		internal AssemblySource(Assembly assembly)
		{
			this.Assembly = assembly;
		}


		/// <summary>
		/// the assembly that hardcodes the licenses
		/// </summary>
		public Assembly Assembly
		{
			get;
			private set;
		}


		// inherited from LicenseSource
		/// <summary>
		/// Gets the type of the source.
		/// </summary>
		/// <value>The type.</value>
		public override LicenseSourceType Type
		{
			get { return LicenseSourceType.ExternalAssembly; }
		}

		/// <summary>
		/// Gets the next interval time to check the source. This implies the containing 
		/// <see cref="Brimerel.Exactive.Licensing.LicenseController">LicenseController</see>.
		/// </summary>
		/// <param name="now">the current time</param>
		/// <returns>the maximum time span that may elapse before a new check</returns>
		public override TimeSpan GetNextCheckTime(DateTime now)
		{
			// assemblies don't change
			if (Check(now) == LicenseCheckResult.Valid)
				return TimeSpan.MaxValue;
			
			return TimeSpan.Zero;
		}

		/// <summary>
		/// Checks all licenses in this memory for validity and display purposes.
		/// </summary>
		/// <param name="now">the current time</param>
		/// <returns><code>true</code> if the check operation was invalid for technical reasons</returns>
		public override LicenseCheckResult Check(DateTime now)
		{
			if (Assembly == null)
				return LicenseCheckResult.Invalid;

			// Reflection-only assemblies cannot supply licenses.
			if (Assembly.ReflectionOnly)
				return LicenseCheckResult.Invalid;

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
				// Licenses in assemblies are read-only, so the setter ignores writes and Write
				// does nothing.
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
