using System;
using System.Text;

namespace LicenseLibrary.Tests
{
	/// <summary>
	/// Issues product keys as a vendor does, with a key pair generated in this run.
	/// </summary>
	public static class IssuedKeys
	{
		/// <summary>
		/// The vendor's key pair, generated once per run.
		/// </summary>
		public static readonly RsaCryptography Rsa = new RsaCryptography(512);

		/// <summary>
		/// Returns the key text handed to the user: the packed key text, signed and in Base64.
		/// </summary>
		public static string IssueKeyText(string product, string user, int period, int keyData)
		{
			string text = ProductKey.GetKeyText(product, user, period, keyData);
			string packed = new ProductKey.PackedString(text).ToString();
			return Convert.ToBase64String(Rsa.SignData(Encoding.UTF8.GetBytes(packed)));
		}

		/// <summary>
		/// Validates a key text with the public key, as the program does.
		/// </summary>
		public static ProductKey Validate(string keyText)
		{
			string[] publicKey = Rsa.PublicKey.Split(new string[] { ", " }, StringSplitOptions.None);
			return new ProductKey(keyText, publicKey[0], publicKey[1]);
		}
	}
}
