using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using System.Security.Cryptography;

namespace Brimerel.Exactive.Licensing.Access
{
	/// <summary>
	/// assembly signing
	/// </summary>
	public static class AssemblySigner
	{
		/// <summary>
		/// creates valid licenses for embedding them into an assembly
		/// </summary>
		///<param name="assembly">the assembly: this assembly will be allowed to take the created licenses</param>
		///<param name="licenses">contains textual license specifications</param>
		///<param name="timeout">the time of expiry</param>
		///<param name="family">the name of the license family: the client application for that this license
		///is valid</param>
		///<param name="version">the version number to which the license applies</param>
		///<param name="signer">the signature provider</param>
		/// <remarks>
		/// The current assembly is not taken into account by this function, in the case it is an application
		/// that determines the license to take. Nevertheless, the caller will have to use coresponding 
		/// ApplicationAssembly classes and fill them in the
		/// <see cref="Brimerel.Exactive.Licensing.Access.AccessInfo.AdditionalAssemblies">AccessInfo.AdditionalAssemblies</see>
		/// member of an argument to
		/// <see cref="Brimerel.Exactive.Licensing.LicenseController.RefineAccessInfo">LicenseController.RefineAccessInfo</see>.
		/// This function will return the license string that shall be passed to the assembly attribute
		/// <see cref="Brimerel.Exactive.Licensing.AccessRightsAttribute">AccessRightsAttribute</see>.
		/// </remarks>
		public static string Sign(
			Assembly assembly,
			List<string> licenses,
			DateTime timeout,
			string family,
			string version,
			ISigner signer)
		{
			// encapsulate the assembly
			string assCode = assembly.GetName().FullName.Replace(' ', '\xA0');

			// prepare the common part of the code
			family = family ?? "";
			version = version ?? "";
			// The version is appended whenever one is given. For example family "F" and version
			// "2.1" give "F:2.1", while family "" and version "2.1" give ":2.1".
			if (!String.IsNullOrEmpty(version))
			{
				family += ":";
				family += version;
			}

			// authority is mandatory for assembly signing
			if (signer.Authority == null)
				throw new InvalidOperationException("Old-style T1 keys cannot be used for signing assemblies.");

			// create the string
			string sign =
				String.Format(CultureInfo.InvariantCulture, "T{0}-{1}-{2}-{3:X}-{4}-{5}",
				signer.KeyNumber,
				signer.Authority,
				String.Join(",", licenses.ToArray()),
				timeout.Ticks,
				family,
				assCode);

			return sign + " " + signer.Sign(sign);
		}

		/// <summary>
		/// creates valid licenses for embedding them into an assembly
		/// </summary>
		///<param name="assembly">the assembly: this assembly will be allowed to take the created licenses</param>
		///<param name="licenses">contains textual license specifications</param>
		///<param name="timeout">the time of expiry</param>
		///<param name="family">the name of the license family: the client application for that this license
		///is valid</param>
		///<param name="version">the version number to which the license applies</param>
		///<param name="keyNumber">the number of the key to use</param>
		/// <remarks>
		/// The current assembly is not taken into account by this function, in the case it is an application
		/// that determines the license to take. Nevertheless, the caller will have to use coresponding 
		/// ApplicationAssembly classes and fill them in the
		/// <see cref="Brimerel.Exactive.Licensing.Access.AccessInfo.AdditionalAssemblies">AccessInfo.AdditionalAssemblies</see>
		/// member of an argument to
		/// <see cref="Brimerel.Exactive.Licensing.LicenseController.RefineAccessInfo">LicenseController.RefineAccessInfo</see>.
		/// This function will return the license string that shall be passed to the assembly attribute
		/// <see cref="Brimerel.Exactive.Licensing.AccessRightsAttribute">AccessRightsAttribute</see>.
		/// </remarks>
		public static string Sign(
			Assembly assembly,
			List<string> licenses,
			DateTime timeout,
			string family,
			string version,
			int? keyNumber)
		{
			// The loaded key is disposed once signing returns or throws.
			using (ISigner signer = KeyLoader.LoadKey(keyNumber))
			{
				return Sign(assembly, licenses, timeout, family, version, signer);
			}
		}
	}
}
