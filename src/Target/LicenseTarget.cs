using System;
using System.Globalization;

namespace Brimerel.Exactive.Licensing.Target
{
	/// <summary>
	/// abstract base class for all license targets
	/// </summary>
	/// <remarks>
	/// This class defines functions and properties that are common to all subclasses. 
	/// </remarks>
	public abstract class LicenseTarget
		: System.IDisposable,
		System.IEquatable<LicenseTarget>
	{
		/// <summary>
		/// Each part is null when the version string stops before it; null means any value of that
		/// part passes.
		/// </summary>
		private int? m_majorMatch;
		private int? m_minorMatch;
		private int? m_fixMatch;
		private int? m_buildMatch;




		/// <summary>
		/// Gets the type of the target.
		/// </summary>
		/// <value>The type.</value>
		public abstract LicenseTargetType Type
		{
			get;
		}

		/// <summary>
		/// Releases all resource used by the <see cref="LicenseTarget">LicenseTarget</see> object.
		/// </summary>
		/// <remarks>
		/// 
		/// Call <see cref="LicenseTarget.Dispose">Dispose()</see> after you are done with this <see cref="LicenseTarget">LicenseTarget</see> object.
		/// 
		/// Once <see cref="LicenseTarget.Dispose">Dispose()</see> is called, the object can not be used any more.
		/// </remarks>
		public abstract void Dispose();

		/// <summary>
		/// Test two LicenseTargets for their semantic equality.
		/// </summary>
		/// <param name="obj">another LicenseTargets which should be tested for semantic equality with the current one</param>
		/// <returns><code>true</code> if both LicenseTargets are <see cref="System.Object.Equals(System.Object)">semanticly equal</see>, otherwise <code>false</code>.</returns>
		public abstract bool Equals(LicenseTarget obj);




		/// <summary>
		/// the "full" constructor used by the subclasses for parsing the status of pretended match
		/// </summary>
		/// <param name="version"></param>
		/// <param name="familyName"></param>
		internal LicenseTarget(string version, string familyName)
		{
			// Null and whitespace become an empty version, which parses as valid with no parts, so
			// any version then passes.
			version = (version ?? "").Trim();
			Version = version;
			FamilyName = (familyName ?? "").Trim();
			CoreValid = ParseVersion(version);
		}

		/// <summary>
		/// used by the subconstructors to indicate errors in parsing
		/// </summary>
		protected bool CoreValid
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the version.
		/// </summary>
		/// <value>The version.</value>
		public string Version
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the name of the family.
		/// </summary>
		/// <value>The name of the family.</value>
		public string FamilyName
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the major version number to check.
		/// </summary>
		/// <value>The major.</value>
		public int? Major
		{
			get { return m_majorMatch; }
		}

		/// <summary>
		/// Gets the minor version number to check.
		/// </summary>
		/// <value>The minor.</value>
		public int? Minor
		{
			get { return m_minorMatch; }
		}

		/// <summary>
		/// Gets the fixpackage version number to check.
		/// </summary>
		/// <value>The fix.</value>
		public int? Fix
		{
			get { return m_fixMatch; }
		}

		/// <summary>
		/// Gets the build version number to check.
		/// </summary>
		/// <value>The build.</value>
		public int? Build
		{
			get { return m_buildMatch; }
		}

		/// <summary>
		/// Checks the license in the appropriate memory	 for validity and display purposes.
		/// </summary>
		/// <param name="version">the required version number of the current license set</param>
		/// <param name="familyName">the required family name of the current license set</param>
		public LicenseCheckResult Check(Version version, string familyName)
		{
			// Parts are compared in order and a later part is checked only when the earlier one is
			// set. For example "2.1" accepts 2.1.x.y for any x and y. Fix is matched against
			// Version.Build and build against Version.Revision.
			if (!CoreValid)
				return LicenseCheckResult.Invalid;

			// if no specific version is required: pass any
			if (version != null && m_majorMatch != null
				)
			{
				if (m_majorMatch.Value != version.Major)
					return LicenseCheckResult.Invalid;

				if (m_minorMatch != null)
				{
					if (m_minorMatch.Value != version.Minor)
						return LicenseCheckResult.Invalid;

					if (m_fixMatch != null)
					{
						if (m_fixMatch.Value != version.Build)
							return LicenseCheckResult.Invalid;

						if (m_buildMatch != null)
							if (m_buildMatch.Value != version.Revision)
								return LicenseCheckResult.Invalid;
					}
				}
			}

			// if no specific family name is required, pass any
			if (String.IsNullOrEmpty(FamilyName))
				return LicenseCheckResult.Valid;

			if (!String.Equals(FamilyName, familyName, StringComparison.InvariantCulture))
				return LicenseCheckResult.Invalid;

			return LicenseCheckResult.Valid;
		}


		/// <summary>
		/// Check if the given string is a version specification that is valid to the parser. If so, parse it
		/// for future use.
		/// </summary>
		/// <param name="version">the string to parse</param>
		/// <returns><code>true</code> if the given string is a legal version specification and has been parsed.</returns>
		protected bool ParseVersion(string version)
		{
			return ParseVersion(version, out m_majorMatch, out m_minorMatch, out m_fixMatch, out m_buildMatch);
		}

		/// <summary>
		/// Given a string, this will try to parse it as version specificator. If this is successful, the
		/// single parts are assigned to the out-parameters.
		/// </summary>
		/// <param name="version">the string</param>
		/// <param name="majorMatch">if the string contains a major version number, this gets assigned the value</param>
		/// <param name="minorMatch">if the string contains a minor version number, this gets assigned the value</param>
		/// <param name="fixMatch">if the string contains a fixpackage version number, this gets assigned the value</param>
		/// <param name="buildMatch">if the string contains a build version number, this gets assigned the value</param>
		/// <returns><code>true</code> if parsing was successful</returns>
		public static bool ParseVersion(string version,
			out int? majorMatch,
			out int? minorMatch,
			out int? fixMatch,
			out int? buildMatch)
		{
			// Empty input succeeds with all four parts null. More than four parts fails. A part
			// that does not parse still stores 0, so callers must check the return value before
			// using the parts.
			version = (version ?? "").Trim();
			majorMatch = null;
			minorMatch = null;
			fixMatch = null;
			buildMatch = null;

			bool success = true;
			if (!String.IsNullOrEmpty(version))
			{
				string[] parts = version.Split(Dot);
				if (parts.Length <= 4)
				{
					int tmp;
					if (parts.Length >= 1)
					{
						// Leading sign and whitespace are allowed by NumberStyles.Integer, so "
						// -1" parses as -1.
						success &= Int32.TryParse(parts[0], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out tmp);
						majorMatch = tmp;
					}
					if (parts.Length >= 2)
					{
						success &= Int32.TryParse(parts[1], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out tmp);
						minorMatch = tmp;
					}
					if (parts.Length >= 3)
					{
						success &= Int32.TryParse(parts[2], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out tmp);
						fixMatch = tmp;
					}
					if (parts.Length >= 4)
					{
						success &= Int32.TryParse(parts[3], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out tmp);
						buildMatch = tmp;
					}
				}
				else
					success = false;
			}

			// returns false if there are any invalid parts in the version string
			return success;
		}

		private static readonly char[] Dot = { '.' };
	}


	/// <summary>
	/// This class represents a regular target that is system wide and requires an activated license. 
	/// </summary>
	/// <remarks>
	/// This target type is the normal way to deliver our optional features in licenses.
	/// </remarks>
	public sealed class RegularTarget
		: LicenseTarget
	{
		private int? m_hashcode;
		static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);


		/// <summary>
		/// Constructor for a full specified regular target: All four parameters must be given, perhaps unused parameters
		/// can be set to a null string.
		/// </summary>
		internal RegularTarget(string version, string familyName,
			long ticks, long? macAddress)
			: base(version, familyName)
		{
			// round the tolerance parameter to minutes: This means that a target can be renewed safely over time, even
			// for tiny time differences. Also for clock differences between server and slave: Tolerances are normally
			// in the range of hours and days, but so time sync is adequate.
			// There is a stractching limit in normal validation, so renewal is not without any limit.
			var min = Minute;
			// Tolerance never drops below one minute. For example ticks of 0 or anything negative
			// gives 00:01:00.
			Tolerance = new TimeSpan(Math.Max(min.Ticks, ticks));

			InstrumentIdentification = macAddress;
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
			RegularTarget o = obj as RegularTarget;
            
			if (o == null) return false;
			if (!Tolerance.Equals(o.Tolerance)) return false;
			// Nullable equality makes two targets with no instrument bound compare equal.
			if (!InstrumentIdentification.Equals(o.InstrumentIdentification)) return false;
			if (!String.Equals(Version, o.Version, StringComparison.OrdinalIgnoreCase)) return false;
			if (!String.Equals(FamilyName, o.FamilyName, StringComparison.InvariantCulture)) return false;
			return true;
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			if (m_hashcode == null)
				m_hashcode =
					Tolerance.GetHashCode() ^
					InstrumentIdentification.GetHashCode() ^
					StringComparer.OrdinalIgnoreCase.GetHashCode(Version) ^
					FamilyName.GetHashCode();
			return m_hashcode.Value;
		}

		/// <summary>
		/// Determines whether this instance and another specified <see cref="LicenseTarget">LicenseTarget</see> object have the same value.
		/// </summary>
		/// <param name="obj">another <see cref="LicenseTarget">LicenseTargets</see> which should be tested for semantic equality with the current one</param>
		/// <returns><code>true</code> if the value of the value parameter is the same as this instance; otherwise, <code>false</code>.</returns>
		public override bool Equals(object obj)
		{
			return Equals(obj as RegularTarget);
		}


		/// <summary>
		/// Gets the type of the target.
		/// </summary>
		/// <value>The type.</value>
		public override LicenseTargetType Type
		{
			get { return LicenseTargetType.Regular; }
		}

		/// <summary>
		/// the time for that the target renewal is still valid. The tolerance time is only valid if
		/// the time stamp of the target (that has not been adjusted) does not exceed tolerance.
		/// </summary>
		public TimeSpan Tolerance
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the instrument identification.
		/// </summary>
		/// <value>The instrument identification.</value>
		public long? InstrumentIdentification
		{
			get;
			private set;
		}

		/// <summary>
		/// Checks the license in the appropriate memory	 for validity and display purposes.
		/// </summary>
		/// <param name="version">the required version number of the current license set</param>
		/// <param name="familyName">the required family name of the current license set</param>
		/// <param name="instrumentIdentification">the hardware identification at runtime</param>
		/// <remarks>
		/// For target type <see cref="LicenseTargetType.Regular">LicenseTargetType.Regular</see> objects,
		/// checks the awkward timeout check stuff. 
		/// </remarks>
		public LicenseCheckResult Check(
			Version version,
			string familyName,
			long? instrumentIdentification)
		{
			// The runtime instrument id is required even when the target binds none; a bound
			// target must match it exactly.
			if (!CoreValid || instrumentIdentification == null)
				return LicenseCheckResult.Invalid;

			if (InstrumentIdentification != null && InstrumentIdentification != instrumentIdentification)
				return LicenseCheckResult.Invalid;

			return Check(version, familyName);
		}
	}
}
