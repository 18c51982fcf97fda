/*
 * Parses a license token into a LicenseSet and checks it at run time: CreateFrom splits the token,
 * verifies an embedded authority block through CheckAuthority, and picks an invalid, regular or
 * assembly target. The Target setter ties a regular target on removable media to the source's
 * NeedsRecheck event, and every such recheck only flags the tolerance deadline for lazy
 * recalculation. Check combines the expiry, that tolerance deadline, the source state and the
 * target state into one LicenseCheckResult. Get renders the license back either as a commented
 * file entry or as a C# class to compile into an assembly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using Brimerel.Exactive.Licensing.Source;
using Brimerel.Exactive.Licensing.Target;


namespace Brimerel.Exactive.Licensing
{
	public sealed class LicenseSet : IDisposable
	{
		private LicenseSet()
		{

		}

		/// <summary>
		/// Assigning null runs the Target setter, which detaches the event handler and disposes the
		/// current target.
		/// </summary>
		~LicenseSet()
		{
			Target = null;
		}

		public void Dispose()
		{
			Target = null;
		}



		/// <summary>
		/// Never returns null for a non-empty token: any parse, authority or matching failure
		/// leaves the InvalidTarget assigned here, an expiry of DateTime.MinValue and possibly an
		/// empty license list.
		/// </summary>
		public static LicenseSet CreateFrom(string licenseToken, LicenseSource source)
		{
			if (source == null)
				throw new ArgumentNullException("source");

			if (String.IsNullOrEmpty(licenseToken))
				throw new ArgumentNullException("licenseToken");


			LicenseSet licenseSet = new LicenseSet();

			licenseSet.Source = source;

			licenseSet.LicenseString = licenseToken;

			// Source is assigned first because the Target setter reads Source.Type whenever a
			// regular target is replaced or set.
			licenseSet.Target = new InvalidTarget();

			licenseSet.TimeoutInternal = DateTime.MinValue;

			licenseSet.LicensesInternal = new List<string>();


			// A usable token is exactly two whitespace-separated parts: the dash-separated
			// payload, and a second part that LicenseStringValidator checks against it.
			string[] lines = licenseToken.Split(Spaces, StringSplitOptions.RemoveEmptyEntries);

			string[] tokens = null;

			if (lines.Length == 2)
			{
				int keyNumber = -1;
				string[] licenses = new string[0];
				int validityType = -1;
				List<string> allowedLicensesToIssueThis = null;
				DateTime timeout = DateTime.MinValue;
				string maintainer = "??";
				string vendor = "??";
				string product = "??";

				tokens = lines[0].Split(Dash, StringSplitOptions.None);

				if ((tokens.Length == 6) || (tokens.Length == 7))
				{
					// The first field must look like "T" plus an integer; otherwise the key number
					// becomes -1, and that is the number the validator receives.
					if ((!tokens[0].StartsWith("T")) || (!Int32.TryParse(tokens[0].Substring(1), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out keyNumber)))
						keyNumber = -1;

					// The second field is the authority block: its version output becomes the
					// required product and its family output the required vendor, so one authority
					// restricts which targets its tokens may name.
					if (!CheckAuthority(tokens[1], out validityType, out allowedLicensesToIssueThis, out timeout, out maintainer, out product, out vendor))
						keyNumber = -1;

					// An authority license list consisting of "All" alone lifts the restriction on
					// which licenses the token may grant.
					if (allowedLicensesToIssueThis.Count == 1)
						if (allowedLicensesToIssueThis[0] == "All")
							allowedLicensesToIssueThis = null;

					licenses = tokens[2].Split(Comma, StringSplitOptions.RemoveEmptyEntries);
				}
				else if ((tokens.Length == 5) && (tokens[0] == "T1"))
				{
					// Five fields with "T1" use fixed authority values instead of an authority
					// block, and an empty product that matches any product.
					keyNumber = 1;
					validityType = 1;
					timeout = new DateTime(2015, 12, 31);
					maintainer = "Example Instruments Ltd";
					vendor = "Exactive";
					product = "";
					licenses = tokens[2].Split(Comma, StringSplitOptions.RemoveEmptyEntries);
					// Rebuilds the fields into the seven-field layout: the fixed vendor lands in
					// slot 4, the old slot 4 in slot 5, and the old slot 1 in slot 6, so the code
					// below handles both layouts alike.
					tokens = new string[] { tokens[0], null, tokens[2], tokens[3], vendor, tokens[4], tokens[1] };
				}

				// Granting even one license outside the authority's list marks the whole token
				// with key number -1.
				if (allowedLicensesToIssueThis != null)
					foreach (string license in licenses)
						if (!allowedLicensesToIssueThis.Contains(license))
							keyNumber = -1;

				licenseSet.LicensesInternal.AddRange(licenses);

				licenseSet.Maintainer = maintainer;

				long ticks;

				// Field 3 is a hex tick count; the effective expiry becomes the earlier of it and
				// the authority timeout, e.g. ticks 80 against an authority timeout of 100 gives
				// 80.
				if (LicenseStringValidator.Validate(keyNumber, lines[0], lines[1]) && Int64.TryParse(tokens[3], NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out ticks))
				{
					// 'vendor' and 'product' is checked
					string[] tokens2 = tokens[4].Split(Colon, StringSplitOptions.None);

					string vendor2 = "??";

					string product2 = "??";

					// "vendor" alone means an empty product, "vendor:product" splits in two, and
					// more colons keep both at "??" so they cannot match a non-empty requirement.
					if (tokens2.Length == 1)
					{
						vendor2 = tokens2[0];
						product2 = "";
					}
					else if (tokens2.Length == 2)
					{
						vendor2 = tokens2[0];
						product2 = tokens2[1];
					}

					// Replace some special spaces and dashes with normal ASCII code equivalents.
					vendor2 = vendor2.Replace('\x00A0', ' ').Replace('–', '-');

					if ((vendor == "") || (vendor == vendor2))
					{
						// A product prefix must end at a dot: required "2.1" accepts "2.1" and
						// "2.1.4" but not "2.10".
						if ((product == "") || (product == product2) || (product2.StartsWith(product + ".")))
						{
							// We are on the target ...
							licenseSet.TimeoutInternal = new DateTime(Math.Min(timeout.Ticks, ticks));

							if (tokens.Length == 7)
							{
								// Seven fields give a regular target; an empty instrument field
								// means no instrument restriction.
								if (String.IsNullOrEmpty(tokens[6]))
								{
									if (Int64.TryParse(tokens[5], NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out ticks))
										licenseSet.Target = new RegularTarget(product2, vendor2, ticks, null);
								}
								else
								{
									long instrument;

									// An instrument id must be exactly twelve hex digits, the same
									// width Get prints with X12.
									if ((tokens[6].Length == 12) && Int64.TryParse(tokens[6], NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out instrument))
										if (Int64.TryParse(tokens[5], NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out ticks))
											licenseSet.Target = new RegularTarget(product2, vendor2, ticks, instrument);
								}
							}
							else if (tokens.Length == 6)
							{
								// Six fields give an assembly target named by the last field, with
								// non-breaking spaces normalized.
								licenseSet.Target = new AssemblyTarget(product2, vendor2, tokens[5].Replace('\x00A0', ' '));
							}
						}
					}
				}
			}

			return licenseSet;

		}



		/// <summary>
		/// Decodes a Base64 UTF-8 authority block of the shape
		/// "T0-n-licenses-hexTicks-maintainer-family[:version]" plus a check part, validated with
		/// key number 0; any exception, such as bad Base64, falls through to the failure defaults.
		/// </summary>
		public static bool CheckAuthority(string source, out int keyNumber, out List<string> licenses, out DateTime timeout, out string maintainer, out string version, out string family)
		{
			maintainer = "???";

			try
			{
				if (!String.IsNullOrEmpty(source))
				{
					byte[] bytes = Convert.FromBase64String(source);

					source = Encoding.UTF8.GetString(bytes);

					string[] lines = source.Split(Spaces, StringSplitOptions.RemoveEmptyEntries);

					if (lines.Length == 2)
					{
						string[] tokens = lines[0].Split(Dash, StringSplitOptions.None);

						if (tokens.Length == 6)
						{
							// The maintainer is assigned before the remaining checks, so on
							// failure it can keep the parsed value rather than "???".
							maintainer = tokens[4].Replace('\x00A0', ' ').Replace('–', '-');

							family = tokens[5].Replace('\x00A0', ' ').Replace('–', '-');

							version = "";

							string[] tokens2 = family.Split(new char[] { ':' }, StringSplitOptions.None);

							if ((tokens2.Length == 1) || (tokens2.Length == 2))
							{
								family = tokens2[0];

								if (tokens2.Length == 2)
									version = tokens2[1];

								long timeout2;

								int? major;

								int? minor;

								int? build;

								int? revision;

								// All five conditions must hold, including a version string that
								// LicenseTarget.ParseVersion accepts; the empty version is passed
								// to it as well.
								if ((tokens[0] == "T0") && LicenseStringValidator.Validate(0, lines[0], lines[1]) && Int32.TryParse(tokens[1], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out keyNumber) && Int64.TryParse(tokens[3], NumberStyles.HexNumber, NumberFormatInfo.InvariantInfo, out timeout2) && LicenseTarget.ParseVersion(version, out major, out minor, out build, out revision))
								{
									timeout = new DateTime(timeout2);

									licenses = new List<string>(tokens[2].Split(Comma, StringSplitOptions.RemoveEmptyEntries));

									return true;
								}
							}
						}
					}
				}

			} catch
			{

			}

			keyNumber = -1;

			licenses = new List<string>();

			timeout = DateTime.MinValue;

			family = "<none>";

			version = "";

			return false;
		}


		public string LicenseString { get; private set; }

		public LicenseSource Source { get; private set; }

		private LicenseTarget m_target = null;

		/// <summary>
		/// Replacing a target unsubscribes the old one from NeedsRecheck before disposing it, and a
		/// new regular target on removable media subscribes; every new target flags the tolerance
		/// deadline for recalculation.
		/// </summary>
		public LicenseTarget Target
		{
			get { return m_target; }
			private set
			{
				if (value != m_target)
				{
					if (m_target != null)
					{
						if (m_target.Type == LicenseTargetType.Regular)
							if (Source.Type == LicenseSourceType.RemovableMedium)
								Source.NeedsRecheck -= RecheckToleranceTimeout;

						m_target.Dispose();

						m_target = null;
					}

					if (value != null)
					{
						m_target = value;

						if (m_target.Type == LicenseTargetType.Regular)
							if (Source.Type == LicenseSourceType.RemovableMedium)
								Source.NeedsRecheck += RecheckToleranceTimeout;

						RecheckToleranceTimeout();
					}
				}
			}
		}



		/// <summary>
		/// Chooses the output form of Get; the Auto values derive it from the target or source
		/// type.
		/// </summary>
		public enum Decoration
		{
			AutoTarget,

			AutoSource,

			ForFile,

			ForAssembly
		}

		/// <summary>
		/// Escapes the maintainer text so it can go inside the generated XML documentation comment.
		/// </summary>
		private string ToHtml(string s)
		{
			return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
		}

		/// <summary>
		/// An assembly target defaults to the C# form under AutoTarget; an external-assembly source
		/// does so under AutoSource.
		/// </summary>
		public string Get(Decoration decor)
		{
			bool forFile = false;

			switch (decor)
			{
				case Decoration.ForFile:
					forFile = true;
					break;

				case Decoration.ForAssembly:
					forFile = false;
					break;

				case Decoration.AutoSource:
					forFile = SourceType != LicenseSourceType.ExternalAssembly;
					break;

				case Decoration.AutoTarget: default:
					forFile = TargetType != LicenseTargetType.Assembly;
					break;
			}

			RegularTarget regular = Target as RegularTarget;

			AssemblyTarget assembly = Target as AssemblyTarget;

			string instrumentation = null;

			string tolerance = null;

			string license_matches = null;

			string licenseWrap = null;


			// Describes the matching target, e.g. no version and no family give "any version of
			// any software".
			if (String.IsNullOrEmpty(Target.Version))
				license_matches = "any version of ";
			else
				license_matches = "version \"" + Target.Version + "\" of ";

			if (String.IsNullOrEmpty(Target.FamilyName))
				license_matches += "any software";
			else
				license_matches += "the software package \"" + Target.FamilyName + "\"";


			if (regular != null)
			{
				// Insert "instrument x" and "max drive removal hours" here.
				if (regular.InstrumentIdentification.HasValue)
					instrumentation = String.Format(NumberFormatInfo.InvariantInfo, "instrument {0:X12}", regular.InstrumentIdentification.Value);
				else
					instrumentation = "all instruments";

				// Up to five minutes prints "no"; under an hour prints minutes, e.g. 30 gives
				// "30min"; otherwise hours, e.g. 120 minutes gives "2h".
				if (regular.Tolerance <= TimeSpan.FromMinutes(5))
					tolerance = "no";
				else if (regular.Tolerance < TimeSpan.FromMinutes(60))
					tolerance = String.Format(NumberFormatInfo.InvariantInfo, "{0:F0}min", regular.Tolerance.TotalMinutes);
				else
					tolerance = String.Format(NumberFormatInfo.InvariantInfo, "{0:F0}h", regular.Tolerance.TotalHours);


				licenseWrap = LicenseString;
			}
			else if (assembly != null)
			{
				instrumentation = "\"" + assembly.TargetName + "\"";

				licenseWrap = LicenseString;
			}
			else
			{
				// An invalid target yields just a placeholder comment, "#" in file form and "//"
				// in C# form.
				if (forFile)
					return "# An invalid entry was omitted.";

				return "// An invalid entry was omitted.";
			}




			string licenses = (LicensesInternal.Count == 0) ? "no extra licenses" : String.Join(",", LicensesInternal.ToArray());

			// File form: one "#" description line, the raw token, then a blank line.
			if (forFile)
			{
				if (regular != null)
					return String.Format(CultureInfo.InvariantCulture,
							"# License by {0} for {1} matching {2} will have been expired on {3:D} with {4} time tolerance granting {5}" + Environment.NewLine +
							"{6}" + Environment.NewLine + Environment.NewLine,
							Maintainer, instrumentation, license_matches, TimeoutInternal, tolerance, licenses, licenseWrap);
					else
					return String.Format(CultureInfo.InvariantCulture,
							"# License by {0} for {1} matching {2} will have been expired on {3:D} granting {4}" + Environment.NewLine +
							"{5}" + Environment.NewLine + Environment.NewLine,
							Maintainer, instrumentation, license_matches, TimeoutInternal, licenses, licenseWrap);
				
			}
			else
			{
				// C# form: a static ClientValidation class whose License property returns the
				// token.
				StringBuilder header = new StringBuilder();

				header.AppendLine("// Please, insert this C# code in the assembly and recompile without changing the signature.");
				header.AppendLine();

				header.AppendLine("namespace Brimerel.Prometheus");
				header.AppendLine("{");
				header.AppendLine("\t/// <summary>");
				header.AppendLine("\t/// License will have been expired on: " + TimeoutInternal.ToString("D", CultureInfo.InvariantCulture));
				header.AppendLine("\t/// License granted by: " + ToHtml(Maintainer));
				header.AppendLine("\t/// License includes: " + licenses);

				header.AppendLine("\t/// Automatically generated license for: " + instrumentation);
				header.AppendLine("\t/// Matching target: " + license_matches);

				if (regular != null)
					header.AppendLine("\t/// Tolerance time on media removal: " + tolerance);

				header.AppendLine("\t/// </summary>");

				header.AppendLine("\tstatic internal class ClientValidation");
				header.AppendLine("\t{");

				header.AppendLine("\t\t/// <summary>");
				header.AppendLine("\t\t/// Granted license.");
				header.AppendLine("\t\t/// </summary>");
				header.AppendLine("\t\tstatic public string[] License { get { return new string[] { \"" + licenseWrap.Replace("\x00A0", "\\u00A0").Replace("–", "\\u2013") + "\" }; } }");

				header.AppendLine("\t}");
				header.AppendLine("}");

				return header.ToString();
			}
		}

		public string Maintainer { get; private set; }

		/// <summary>
		/// Each call wraps the internal list in a new read-only view.
		/// </summary>
		public ReadOnlyCollection<string> Licenses { get { return new ReadOnlyCollection<string>(LicensesInternal); } }

		internal List<string> LicensesInternal { get; private set; }



		private DateTime m_toleranceTimeout = DateTime.MaxValue;

		/// <summary>
		/// Set by every recheck request; ToleranceTimeout recomputes only when it is set.
		/// </summary>
		private bool m_recalculateToleranceTimeout = false;

		private void RecheckToleranceTimeout()
		{
			m_recalculateToleranceTimeout = true;
		}

		private void RecheckToleranceTimeout(object sender, EventArgs e)
		{
			RecheckToleranceTimeout();
		}

		public DateTime TimeoutInternal { get; private set; }

		/// <summary>
		/// For a regular target on a removable DiskSource whose Removed time is not in the future,
		/// the deadline is removal plus tolerance, e.g. removed at 10:00 with 30 minutes gives
		/// 10:30; otherwise it is DateTime.MaxValue.
		/// </summary>
		private DateTime ToleranceTimeout
		{
			get 
			{
				if (m_recalculateToleranceTimeout)
				{
					m_recalculateToleranceTimeout = false;

					RegularTarget regular = Target as RegularTarget;

					DiskSource disk = Source as DiskSource;

					if ((regular != null) && (regular.Type == LicenseTargetType.Regular) && (disk != null) && (disk.Type == LicenseSourceType.RemovableMedium))
					{
						DateTime removed = disk.Removed;

						if (removed <= DateTime.Now)
						{
							m_toleranceTimeout = removed + regular.Tolerance;

							return m_toleranceTimeout;
						}
					}

					m_toleranceTimeout = DateTime.MaxValue;
				}

				return m_toleranceTimeout;
			}
		}

		/// <summary>
		/// The effective deadline is the earlier of the license expiry and the media-removal
		/// tolerance deadline.
		/// </summary>
		public DateTime Timeout { get { return new DateTime(Math.Min(TimeoutInternal.Ticks, ToleranceTimeout.Ticks)); } }


		public static int KnownKeys = LicenseStringValidator.KnownKeys;

		public LicenseSourceType SourceType { get { return Source.Type; } }

		public LicenseTargetType TargetType { get { return Target.Type; } }



		/// <summary>
		/// Returns the shorter of the source's interval and the time left until Timeout, e.g. 20
		/// minutes left against a one-hour interval gives 20 minutes; once Timeout has passed, the
		/// source interval alone.
		/// </summary>
		public TimeSpan GetNextCheckTime(DateTime now)
		{
			long nextTicks = Timeout.Ticks;

			long nowTicks = now.Ticks;

			long sourceTicks = Source.GetNextCheckTime(now).Ticks;


			if (nextTicks > nowTicks)
				return new TimeSpan(Math.Min(sourceTicks, nextTicks - nowTicks));

			return new TimeSpan(sourceTicks);
		}

		/// <summary>
		/// Results come first from the expiry, then from the source, then from the target, so a
		/// target failure can only replace a source result of Valid, InToleranceTime or
		/// MediaContentChanged.
		/// </summary>
		public LicenseCheckResult Check(DateTime now, string familyName, Version version, System.Reflection.Assembly caller, long? instrumentIdentification)
		{
			if (Target == null)
				return LicenseCheckResult.Invalid;

			if (TargetType == LicenseTargetType.Invalid)
				return LicenseCheckResult.Invalid;

			RegularTarget regular = Target as RegularTarget;

			// Regular targets recompute the tolerance deadline on every check, so a removal is
			// counted from the current Removed time.
			if (regular != null)
				RecheckToleranceTimeout();

			AssemblyTarget assembly = Target as AssemblyTarget;


			// Past only the tolerance deadline but before expiry, a still-removed medium of a
			// regular removable target reports MediaRemoved instead of Timeout; past the expiry,
			// the source is asked to be rewritten.
			if (now > Timeout)
			{
				if (now > TimeoutInternal)
					Source.RequiresWriting = true;

				if (now < TimeoutInternal)
					if (Source.Check(now) == LicenseCheckResult.MediaRemoved)
						if ((regular != null) && (Source.Type == LicenseSourceType.RemovableMedium))
							return LicenseCheckResult.MediaRemoved;

				return LicenseCheckResult.Timeout;
			}

			LicenseCheckResult result = Source.Check(now);

			// Within the deadline, a removed medium counts as tolerance time only for regular
			// targets on removable media.
			if (result == LicenseCheckResult.MediaRemoved)
			{
				if ((regular == null) || (Source.Type != LicenseSourceType.RemovableMedium))
					return result;

				result = LicenseCheckResult.InToleranceTime;
			}

			switch (result)
			{ 
				case LicenseCheckResult.Valid: case LicenseCheckResult.InToleranceTime: case LicenseCheckResult.MediaContentChanged:

					LicenseCheckResult result2 = LicenseCheckResult.Invalid;

					if (regular != null)
						result2 = regular.Check(version, familyName, instrumentIdentification);

					if (assembly != null)
						result2 = assembly.Check(version, familyName, caller);

					// A target check result other than Valid takes precedence. Otherwise the
					// source result (Valid, InToleranceTime or MediaContentChanged) is returned.
					if (result2 != LicenseCheckResult.Valid)
						return result2;

					return result;


				default: return result;
			}
		}



		/// <summary>
		/// Separates the two token parts on spaces or tabs; empty entries are dropped, so repeated
		/// blanks do no harm.
		/// </summary>
		private static readonly char[] Spaces = new char[] { ' ', '\x0009' };

		private static readonly char[] Dash = new char[] { '-' };

		private static readonly char[] Comma = new char[] { ',' };

		private static readonly char[] Colon = new char[] { ':' };
	}
}
