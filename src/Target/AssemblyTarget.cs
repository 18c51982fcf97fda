using System;
using System.Reflection;

namespace Brimerel.Exactive.Licensing.Target
{
	/// <summary>
	/// This class represents an assembly in the current app domain that requires a license.
	/// </summary>
	public sealed class AssemblyTarget
		: LicenseTarget
	{
		private bool m_appDomainWatching;
		private AssemblyLoadEventHandler m_loadHandler;
		private int? m_hashcode;

		/// <summary>
		/// The name is parsed first; if the assembly is already loaded it is bound at once,
		/// otherwise the AssemblyLoad event binds it later. Any parse failure or an invalid version
		/// string leaves both name and assembly null, so Check then always returns Invalid.
		/// </summary>
		internal AssemblyTarget(string version, string familyName, string assemblyName)
			: base(version, familyName)
		{
			try
			{
				TargetNameInternal = new AssemblyName(assemblyName);
				Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
				if ((loadedAssemblies != null) && (loadedAssemblies.Length > 0))
				{
					// Only the first loaded assembly whose full name matches, ignoring case, is
					// taken.
					foreach (Assembly ass in loadedAssemblies)
						if (EqualNames(ass))
						{
							TargetAssembly = ass;
							break;
						}
				}

				if (TargetAssembly == null)
				{
					// The flag is what lets Unlink detach the handler exactly once. The handler holds
					// the target only weakly, so an undisposed target is still finalized.
					m_appDomainWatching = true;
					WeakReference<AssemblyTarget> weakTarget = new WeakReference<AssemblyTarget>(this);
					m_loadHandler = (sender, args) =>
					{
						AssemblyTarget target;
						if (weakTarget.TryGetTarget(out target))
							target.CurrentDomain_AssemblyLoad(sender, args);
					};
					AppDomain.CurrentDomain.AssemblyLoad += m_loadHandler;
				}
			}
			catch
			{
				TargetNameInternal = null;
				TargetAssembly = null;
			}

			// A bad version string still leaves the target unusable, even when the assembly was
			// found.
			if (!CoreValid)
			{
				TargetNameInternal = null;
				TargetAssembly = null;
			}
		}

		/// <summary>
		/// le destructeur
		/// </summary>
		~AssemblyTarget()
		{
			// The finalizer only detaches the static AppDomain event and clears references.
			Dispose();
		}


		// inherited from LicenseTarget
		/// <summary>
		/// Releases all resource used by the <see cref="Brimerel.Exactive.Licensing.LicenseTarget">LicenseTarget</see> object.
		/// </summary>
		/// <remarks>
		/// <p>Call <see cref="LicenseTarget.Dispose">Dispose()</see> after you are done with this <see cref="LicenseTarget">LicenseTarget</see> object.</p>
		/// <p>Once <see cref="LicenseTarget.Dispose">Dispose()</see> is called, the object can not be used any more.</p>
		/// </remarks>
		public override void Dispose()
		{
			Unlink();
			TargetNameInternal = null;
			TargetAssembly = null;
		}


		/// <summary>
		/// Test two <see cref="LicenseTarget">LicenseTargets</see> for their <see cref="System.Object.Equals(System.Object)">semantic equality</see>.
		/// </summary>
		/// <param name="obj">another <see cref="LicenseTarget">LicenseTargets</see> which should be tested for semantic equality with the current one</param>
		/// <returns><code>true</code> if both <see cref="LicenseTarget">LicenseTargets</see> are <see cref="System.Object.Equals(System.Object)">semantically equal</see>, otherwise <code>false</code>.</returns>
		public override bool Equals(LicenseTarget obj)
		{
			AssemblyTarget o = obj as AssemblyTarget;
			if (o == null) return false;
			// A null name compares as an empty string, so two targets whose names failed to parse
			// are equal when version and family also match.
			String myname = this.TargetNameInternal == null ? "" : this.TargetNameInternal.ToString();
			String hisname = o.TargetNameInternal == null ? "" : o.TargetNameInternal.ToString();
			return String.Equals(myname, hisname, StringComparison.InvariantCultureIgnoreCase)
				&& String.Equals(Version, o.Version, StringComparison.OrdinalIgnoreCase)
				&& String.Equals(FamilyName, o.FamilyName, StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// The hash is cached on first use and is not recomputed after Dispose nulls the name.
			// The name is lowered so that names differing only in case hash alike, matching the
			// case-insensitive Equals.
			if (m_hashcode == null)
			{
				m_hashcode =
					((TargetNameInternal == null) ? 0 : TargetNameInternal.ToString().ToLowerInvariant().GetHashCode()) ^
					StringComparer.OrdinalIgnoreCase.GetHashCode(Version) ^
					FamilyName.GetHashCode();
			}
			return m_hashcode.Value;
		}

		/// <summary>
		/// Determines whether this instance and another specified <see cref="LicenseTarget">LicenseTarget</see> object have the same value.
		/// </summary>
		/// <param name="obj">another <see cref="LicenseTarget">LicenseTargets</see> which should be tested for semantic equality with the current one</param>
		/// <returns><code>true</code> if the value of the value parameter is the same as this instance; otherwise, <code>false</code>.</returns>
		public override bool Equals(object obj)
		{
			return Equals(obj as AssemblyTarget);
		}


		private void Unlink()
		{
			// The flag is cleared before unsubscribing so that a second call does nothing.
			bool remove = m_appDomainWatching;
			m_appDomainWatching = false;
			if (remove)
				AppDomain.CurrentDomain.AssemblyLoad -= m_loadHandler;
		}

		private bool EqualNames(Assembly asm)
		{
			// Reflection-only loads cannot run code, so they never count as the target.
			if ((asm == null) || (asm.ReflectionOnly))
				return false;

			AssemblyName n2 = asm.GetName();
			AssemblyName n1 = TargetNameInternal;

			// Matching is on the full name, so version, culture and public key token must all
			// agree.
			return n2.FullName.Equals(n1.FullName, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Gets the type of the target.
		/// </summary>
		/// <value>The type.</value>
		public override LicenseTargetType Type
		{
			get { return LicenseTargetType.Assembly; }
		}

		void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
		{
			// The first matching load binds the assembly and stops watching for later loads.
			if ((args.LoadedAssembly != null) && (TargetNameInternal != null) && EqualNames(args.LoadedAssembly))
			{
				Unlink();
				TargetAssembly = args.LoadedAssembly;
			}
		}

		private AssemblyName TargetNameInternal { get; set; }

		/// <summary>
		/// the name of the target
		/// </summary>
		public AssemblyName TargetName
		{
			get
			{
				// A clone is handed out so callers cannot change the name used for matching.
				if (TargetNameInternal != null)
					return (AssemblyName)TargetNameInternal.Clone();
				else
					return null;
			}
		}

		/// <summary>
		/// the assembly itself
		/// </summary>
		public Assembly TargetAssembly
		{
			get;
			private set;
		}


		/// <summary>
		/// Checks the license in the appropriate memory	 for validity and display purposes.
		/// </summary>
		/// <param name="version">the required version number of the current license set</param>
		/// <param name="familyName">the required family name of the current license set</param>
		/// <param name="caller">the calling assembly</param>
		public LicenseCheckResult Check(
			Version version,
			string familyName,
			Assembly caller)
		{
			// The license only applies when the caller is the very assembly it names; an unbound
			// or null caller fails.
			if ((TargetAssembly == null) || (caller == null))
				return LicenseCheckResult.Invalid;

			if (!TargetAssembly.Equals(caller))
				return LicenseCheckResult.Invalid;

			return Check(version, familyName);
		}

	}
}
