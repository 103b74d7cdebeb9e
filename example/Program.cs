using System;
using System.Text;
using LicenseLibrary;

namespace Example
{
	/// <summary>
	/// Does a host program's part: issues a product key with a key pair made in this run, validates it and stores the license.
	/// </summary>
	public class Program
	{
		/// <summary>
		/// Takes the product name, the user name and the licence period in days (0 for a full version).
		/// </summary>
		public static int Main(string[] args)
		{
			if(args.Length != 3)
			{
				Console.WriteLine("Usage: Example <product> <user> <period in days>");
				return 1;
			}

			try
			{
				RsaCryptography rsa = new RsaCryptography(512);
				string[] publicKey = rsa.PublicKey.Split(new string[] { ", " }, StringSplitOptions.None);

				string text = ProductKey.GetKeyText(args[0], args[1], int.Parse(args[2]), 0);
				string packed = new ProductKey.PackedString(text).ToString();
				string keyText = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(packed)));
				Console.WriteLine("Product key: " + keyText);

				ProductKey key = new ProductKey(keyText, publicKey[0], publicKey[1]);
				Console.WriteLine("Validated: product " + key.ProductIdentifier + ", user " + key.UserName + ", period " + key.LicensePeriod);

				Console.WriteLine(License.Load() == null ? "No license was stored." : "A license was stored.");
				License license = new License(key);
				license.RegisterLicenseAccess();
				license.Write();

				License stored = License.Load();
				Console.WriteLine("Stored license: user " + stored.Key.UserName + ", evaluation " + stored.IsEvaluationVersion
					+ ", expired " + stored.EvaluationPeriodHasExpired + ", days remaining " + stored.DaysRemaining);
				return 0;
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
