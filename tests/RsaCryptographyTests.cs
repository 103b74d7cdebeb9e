/*
 * Checks RsaCryptography with the 512-bit pair that IssuedKeys shares for the run: a pair rebuilt
 * from exported keys still works, encryption round-trips with random padding, malformed input is
 * refused, and verifying a signature gives the signed data back.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace LicenseLibrary.Tests
{
	public class RsaCryptographyTests
	{
		private static readonly byte[] message = Encoding.UTF8.GetBytes("The licensed message");

		[Fact]
		public void GeneratedKeysRebuildAWorkingKeyPair()
		{
			RsaCryptography generated = IssuedKeys.Rsa;
			string[] publicKey = generated.PublicKey.Split(new string[] { ", " }, StringSplitOptions.None);
			// Rebuilds a pair from the two parts of PublicKey plus PrivateKey, so a signature made
			// with the rebuilt pair must verify with the generated one.
			RsaCryptography rebuilt = new RsaCryptography(publicKey[0], publicKey[1], generated.PrivateKey);

			Assert.Equal(512, generated.KeySize);
			Assert.Equal("11", publicKey[1]);
			Assert.Equal(generated.ToString(), rebuilt.ToString());
			Assert.Equal(message, generated.VerifyData(rebuilt.SignData(message)));
		}

		[Fact]
		public void EncryptThenDecryptGivesTheMessageBack()
		{
			byte[] encrypted = IssuedKeys.Rsa.Encrypt(message);

			// A 512-bit modulus gives 64-byte blocks.
			Assert.Equal(64, encrypted.Length);
			// Two encryptions of one message differ, so the padding is expected to change each
			// time.
			Assert.NotEqual(encrypted, IssuedKeys.Rsa.Encrypt(message));
			Assert.Equal(message, IssuedKeys.Rsa.Decrypt(encrypted));
		}

		[Fact]
		public void EncryptAndDecryptRefuseWhatIsNotAPaddedMessage()
		{
			// 61 bytes are too many to pad into one 64-byte block, so Encrypt must throw.
			Assert.Throws<CryptographicException>(() => IssuedKeys.Rsa.Encrypt(new byte[61]));

			byte[] typeOneBlock = new byte[64];
			typeOneBlock[1] = 1;
			typeOneBlock[2] = 0xFF;
			// VerifyData turns this type-1 block into input for Decrypt, which must return null
			// rather than throw.
			Assert.Null(IssuedKeys.Rsa.Decrypt(IssuedKeys.Rsa.VerifyData(typeOneBlock)));
		}

		[Fact]
		public void VerifyDataGivesTheSignedDataBack()
		{
			byte[] signature = IssuedKeys.Rsa.SignData(message);

			Assert.Equal(64, signature.Length);
			Assert.NotEqual(message, signature);
			Assert.Equal(message, IssuedKeys.Rsa.VerifyData(signature));
		}
	}
}
