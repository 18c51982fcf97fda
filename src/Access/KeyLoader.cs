using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Brimerel.Exactive.Licensing.Access
{
	/// <summary>
	/// loads signing keys from the signing key file
	/// </summary>
	public static class KeyLoader
	{
		/// <summary>
		/// the name of the signing key file in the application's folder
		/// </summary>
		private const string KeyFileName = "SigningKeys.txt";

		/// <summary>
		/// loads a signing key
		/// </summary>
		/// <param name="keyNumber">the number of the key, or null for the first key of the file</param>
		/// <returns>the signer of the key</returns>
		/// <remarks>
		/// Each line of the file holds one key: the key number, the RSA private key in .NET XML form and
		/// optionally the authority, separated by spaces or tabs. Blank and "#" lines are skipped.
		/// </remarks>
		public static ISigner LoadKey(int? keyNumber)
		{
			string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, KeyFileName);

			if (!File.Exists(filename))
				throw new FileNotFoundException("The signing key file " + filename + " does not exist.", filename);

			foreach (string line in File.ReadAllLines(filename))
			{
				string trimmed = line.Trim();

				if ((trimmed.Length == 0) || trimmed.StartsWith("#"))
					continue;

				string[] tokens = trimmed.Split(Spaces, StringSplitOptions.RemoveEmptyEntries);

				int number = Int32.Parse(tokens[0], NumberStyles.Integer, NumberFormatInfo.InvariantInfo);

				if ((keyNumber == null) || (keyNumber.Value == number))
					return new RsaSigner(number, tokens[1], (tokens.Length > 2) ? tokens[2] : null);
			}

			throw new KeyNotFoundException((keyNumber == null) ? "The signing key file " + filename + " holds no key." : "The signing key file " + filename + " holds no key number " + keyNumber.Value.ToString(CultureInfo.InvariantCulture) + ".");
		}

		private static readonly char[] Spaces = new char[] { ' ', '\x0009' };
	}

	/// <summary>
	/// signs with an RSA private key: Base64 of the PKCS#1 v1.5 SHA-256 signature over the UTF-8 bytes
	/// </summary>
	internal sealed class RsaSigner
		: ISigner
	{
		private RSA m_key;

		internal RsaSigner(int keyNumber, string xmlKey, string authority)
		{
			KeyNumber = keyNumber;
			Authority = authority;
			m_key = RSA.Create();
			m_key.FromXmlString(xmlKey);
		}

		/// <summary>
		/// the number of the signing key
		/// </summary>
		public int KeyNumber { get; private set; }

		/// <summary>
		/// the Base64 authority line of the key; null for an old-style key
		/// </summary>
		public string Authority { get; private set; }

		/// <summary>
		/// signs the given data
		/// </summary>
		/// <param name="data">the text to sign</param>
		/// <returns>the Base64 signature</returns>
		public string Sign(string data)
		{
			return Convert.ToBase64String(m_key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
		}

		/// <summary>
		/// disposes the key
		/// </summary>
		public void Dispose()
		{
			m_key.Dispose();
		}
	}
}
