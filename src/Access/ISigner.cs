using System;

namespace Brimerel.Exactive.Licensing.Access
{
	/// <summary>
	/// signature provider for license lines
	/// </summary>
	public interface ISigner
		: IDisposable
	{
		/// <summary>
		/// the number of the signing key
		/// </summary>
		int KeyNumber { get; }

		/// <summary>
		/// the Base64 authority line of the key; null for an old-style key
		/// </summary>
		string Authority { get; }

		/// <summary>
		/// signs the given data
		/// </summary>
		/// <param name="data">the text to sign</param>
		/// <returns>the Base64 signature</returns>
		string Sign(string data);
	}
}
