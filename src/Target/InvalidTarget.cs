using System;

namespace Brimerel.Exactive.Licensing.Target
{
	/// <summary>
	/// invalid target
	/// </summary>
	/// <remarks>
	/// This target type is never accepted.
	/// </remarks>
	public sealed class InvalidTarget
		: LicenseTarget
	{
		/// <summary>
		/// Constructor for the invalid target used by the client and watcher.
		/// </summary>
		internal InvalidTarget() : base(String.Empty, String.Empty)
		{
		}

		// inherited from LicenseTarget
		/// <summary>
		/// Releases all resource used by the <see cref="Brimerel.Exactive.Licensing.LicenseTarget">LicenseTarget</see> object.
		/// </summary>
		/// <remarks>
		/// <p>Call <see cref="LicenseTarget.Dispose">Dispose()</see> after you are done with this <see cref="LicenseTarget">LicenseTarget</see> object.</p>		/// 
		/// <p>Once <see cref="LicenseTarget.Dispose">Dispose()</see> is called, the object can not be used any more.</p>
		/// </remarks>
		public override void Dispose()
		{
		}


		/// <summary>
		/// Test two <see cref="LicenseTarget">LicenseTargets</see> for their <see cref="System.Object.Equals(System.Object)">semantic equality</see>.
		/// </summary>
		/// <param name="obj">another <see cref="LicenseTarget">LicenseTargets</see> which should be tested for semantic equality with the current one</param>
		/// <returns><code>true</code> if both <see cref="LicenseTarget">LicenseTargets</see> are <see cref="System.Object.Equals(System.Object)">semantically equal</see>, otherwise <code>false</code>.</returns>
		public override bool Equals(LicenseTarget obj)
		{
			// Every InvalidTarget equals every other, which is why the hash is a constant.
			if (!(obj is InvalidTarget))
				return false;

			return true;
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// all invalid targets are equal and have the same hashcode
			return 0;
		}

		/// <summary>
		/// Determines whether this instance and another specified <see cref="LicenseTarget">LicenseTarget</see> object have the same value.
		/// </summary>
		/// <param name="obj">another <see cref="LicenseTarget">LicenseTargets</see> which should be tested for semantic equality with the current one</param>
		/// <returns><code>true</code> if the value of the value parameter is the same as this instance; otherwise, <code>false</code>.</returns>
		public override bool Equals(object obj)
		{
			return Equals(obj as LicenseTarget);
		}

		/// <summary>
		/// Gets the type of this license target.
		/// </summary>
		/// <value>The type.</value>
		public override LicenseTargetType Type
		{
			get { return LicenseTargetType.Invalid; }
		}
	}
}
