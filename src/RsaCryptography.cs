using System;
using System.Security.Cryptography;

namespace LicenseLibrary
{
	/// <summary>
	/// RSA over BigInteger keys given as hex strings or freshly generated; d is set only when
	/// private data is supplied or a key is generated.
	/// </summary>
	public class RsaCryptography
	{
		BigInteger e;
		BigInteger d;
		BigInteger n;
		int keySize;
		
		public int KeySize 
		{
			get
			{
				return keySize;
			}
		}

		public string PublicKey
		{
			get
			{
				byte[] ba;
				string s;

				ba = n.getBytes();
				s = "";
				foreach(byte b in ba)
				{
					s += b.ToString("X2");
				}
				s += ", ";

				ba = e.getBytes();
				foreach(byte b in ba)
				{
					s += b.ToString("X2");
				}

				return s;
			}
		}

		public string PrivateKey
		{
			get
			{
				byte[] ba;
				string s;

				ba = d.getBytes();
				s = "";
				foreach(byte b in ba)
				{
					s += b.ToString("X2");
				}

				return s;
			}
		}

		public RsaCryptography(string nData, string eData, string privateData)
		{
			n = new BigInteger(nData, 16);
			e = new BigInteger(eData, 16);
			if(privateData != null)
			{
				d = new BigInteger(privateData, 16);
			}

			// The size counts hex digits, leading zeros included: 128 hex digits give 512 bits.
			keySize = (nData.Length/2)*8;
		}

		public RsaCryptography(string nData, string eData) : this(nData, eData, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the RsaCryptography class, generating a new key pair.
		/// </summary>
		/// <param name="keySize">The size of the key in bits.</param>
		public RsaCryptography(int keySize)
		{
			this.keySize = keySize;

			// The split rounds p up, so 513 bits gives p 257 bits and q 256 bits.
			int pLen = (KeySize + 1) / 2;
			int qLen= KeySize - pLen;
			e = 17u;
			Random random = new CryptoRandom();

			BigInteger p, q, phi;

			do
			{
				p = BigInteger.genPseudoPrime(pLen, 5, random);
			} while(p%e == 1);

			do
			{
				do
				{
					q = BigInteger.genPseudoPrime(qLen, 5, random);
				} while(q%e == 1 || p == q);

				n = p*q;

				// Two primes of these lengths can multiply to one bit short, so the loop retries
				// until n has exactly KeySize bits.
				if(n.bitCount() == KeySize)
				{
					break;
				}

				if(p < q)
					p = q;
			} while(true);

			BigInteger pminus1 = p-1;
			BigInteger qminus1 = q-1;
			phi = pminus1*qminus1;

			d = e.modInverse(phi);
    
		}

		/// <summary>
		/// Encryption applies the middle three steps (a,b,c) from Table 1 of Section 12.1 of PKCS #1.
		/// It is known as RSAEP (RSA encryption primitive) in the standard.
		/// </summary>
		/// <param name="data">The data packet to encrypt.  The length of data must not exceed the length of the key.</param>
		/// <returns>The encrypted result of data.  The length of the returned array is determined by the bit length of the key.</returns>
		public byte[] Encrypt(byte[] data)
		{
			int maxDataLength = keySize / 8;
			// The block is 00 02, nonzero padding, 00, data. A 64-byte key with 10 data bytes puts
			// padding at 2 to 52, the zero separator at 53 and data at 54 to 63. Data longer than
			// the key bytes minus 4 throws.
			if (data.Length > maxDataLength - 4)
			{
				throw new CryptographicException("message too long");
			}

			int padLen = Math.Max(1, maxDataLength - data.Length - 3);

			// generate nonzero random padding
			byte[] padding = new byte[padLen];
			RandomNumberGenerator rng = RandomNumberGenerator.Create();
			rng.GetNonZeroBytes(padding);

			// construct the data to be encrypted
			byte[] edata = new byte[maxDataLength];
			edata[1] = 2;
			Buffer.BlockCopy(padding, 0, edata, 2, padLen);
			Buffer.BlockCopy(data, 0, edata, maxDataLength - data.Length, data.Length);
		
			// encrypt data
			byte[] edataAsInt = OS2IP(edata);
			byte[] rsaEncryptedData = RsaEncrypt(edataAsInt, true);
			byte[] edataEncrypted = I2OSP(rsaEncryptedData, maxDataLength);

			// return encrypted data
			return edataEncrypted;
		}

		/// <summary>
		/// Decryption applies the inverse of the middle three steps (a,b,c) from Table 1 of Section 12.1 of PKCS #1.
		/// It is known as RSADP (RSA decryption primitive) in the standard.
		/// </summary>
		/// <param name="data">The data packet to decrypt.  The length of data may not exceed the length of the key.</param>
		/// <returns>The decrypted result of data as a byte array.</returns>
		public byte[] Decrypt(byte[] data)
		{
			int len = KeySize >> 3;
    
			// check message
			if(len < 11 || data.Length > len)
			{
				throw new CryptographicException("Decryption error - invalid length.");
			}

			byte[] dataAsInt = OS2IP(data);
			byte[] rsaDecryptedData = RsaDecrypt(dataAsInt);
			byte[] m = I2OSP(rsaDecryptedData, len);

			// split data, check formatting
			if(m[0] != 0 || m[1] != 2)
			{
				// Formatting failures return null rather than throwing, so callers must check.
				return null;
			}

			int n = 1;
			for(; n < m.Length && m[n] != 0; n++)
			{
			}

			if(m[n] != 0)
			{
				return null;
			}

			// skip over zero
			n++;

			// strip off pad data
			if(n <= m.Length)
			{
				byte[] m1 = new byte[m.Length-n];
				Buffer.BlockCopy(m,n,m1,0,m1.Length);
				return m1;
			}

			return m;
		}

		public byte[] SignData(byte[] data)
		{
			return (RsaDecrypt(data));
		}

		public byte[] VerifyData(byte[] data)
		{
			// Verifying raises to the public exponent without padding, reversing SignData.
			return (RsaEncrypt(data, false));
		}

		/// <summary>
		/// Does an RSA encryption of a message modulo the key.
		/// </summary>
		/// <param name="data">The data to encrypt in the form of an array of bytes.</param>
		/// <param name="pad">Determines whether to perform PKCS 1.5 padding.</param>
		/// <returns>The encrypted data as an array of bytes.</returns>
		private byte[] RsaEncrypt(byte[] data, bool pad)
		{
			BigInteger msgAsInt = new BigInteger(data, data.Length);

			BigInteger encryptedData = msgAsInt.modPow(e, n);

			// encrypt data
			if(pad == true)
			{
				return GetPaddedValue(encryptedData);
			}

			return encryptedData.getBytes();
		}

		/// <summary>
		/// Does an RSA decryption of a message modulo the key.
		/// </summary>
		/// <param name="data">The data to decrypt in the form of an array of bytes.</param>
		/// <returns>The decrypted data as an array of bytes.</returns>
		private byte[] RsaDecrypt(byte[] data)
		{
			BigInteger messageAsInt = new BigInteger(data, data.Length);

			// encrypt data
			BigInteger decryptedData = messageAsInt.modPow(d, n);

			return GetPaddedValue(decryptedData);
		}

		/// <summary>
		/// Returns a zero-padded BigInteger so that it takes the same size in bytes as the key.
		/// </summary>
		/// <param name="value">The value to pad.</param>
		/// <returns>The value zero-padded to the correct size.</returns>
		private byte[] GetPaddedValue(BigInteger value)
		{
			// extract value into byte array
			byte[] valueAsBytes = value.getBytes();
			int len = KeySize >> 3;

			if(valueAsBytes.Length >= len)
			{
				return valueAsBytes;
			}

			byte[] zeroPaddedValue = new byte[len];
			// The value is right-aligned: 62 bytes under a 64-byte key get two leading zero bytes.
			// The intermediate copy is cleared afterwards.
			Buffer.BlockCopy(valueAsBytes, 0, zeroPaddedValue, len-valueAsBytes.Length, valueAsBytes.Length);
			Array.Clear(valueAsBytes, 0, valueAsBytes.Length);

			return zeroPaddedValue;
		}

		/// <summary>
		/// Converts an integer to a zero-padded big-endian array of bytes.
		/// </summary>
		/// <param name="x">The integer to convert.</param>
		/// <param name="size">The size of the resulting array.</param>
		/// <returns>Returns an array of bytes.</returns>
		public static byte[] I2OSP(int x, int size)
		{
			byte[] val = BitConverter.GetBytes(x);
			// BitConverter gives the least significant byte first on little-endian machines;
			// reversing puts the most significant first.
			Array.Reverse(val, 0, val.Length);
			return I2OSP(val, size);
		}

		/// <summary>
		/// Converts an array of bytes to a zero-padded big-endian array.
		/// </summary>
		/// <param name="x">The array of bytes to convert.</param>
		/// <param name="size">The size of the resulting array.</param>
		/// <returns>Returns an array of bytes.</returns>
		public static byte[] I2OSP(byte[] x, int size)
		{
			byte[] val = new byte[size];
	
			// x is right-aligned in size bytes; an x longer than size throws.
			Buffer.BlockCopy(x, 0, val, val.Length-x.Length, x.Length);

			return val;
		}

		/// <summary>
		/// Converts an array of bytes to a representative nonnegative integer by removing padding.
		/// Reversing this gives the original value.
		/// </summary>
		/// <param name="x">The array of bytes to convert to an integer in big endian format.</param>
		/// <returns>Returns an integer as an array of bytes.</returns>
		public static byte[] OS2IP(byte[] x)
		{
			// skip all nulls
			int n = 0;
			// Leading zeros are stripped but the last byte is kept: {0,0,5} gives {5} and {0,0}
			// gives {0}. With no leading zero the same array is returned, not a copy.
			while(x[n++] == 0 && n < x.Length)
			{
			}
			n--;

			if(n > 0)
			{
				byte[] val = new byte[x.Length-n];

				Buffer.BlockCopy(x, n, val, 0, val.Length);

				return val;    
			}

			return x;
		}

		/// <summary>
		/// Returns the public and private keys concatenated in hexadecimal format.
		/// </summary>
		/// <returns>The public and private keys concatenated in hexadecimal format.</returns>
		public override string ToString()
		{
			string s = "";

			byte[] ba = n.getBytes();
			foreach(byte b in ba)
			{
				s += b.ToString("X2");
			}
			s += "\r\n";

			ba = e.getBytes();
			foreach(byte b in ba)
			{
				s += b.ToString("X2");
			}
			s += "\r\n";

			ba = d.getBytes();
			foreach(byte b in ba)
			{
				s += b.ToString("X2");
			}
			s += "\r\n";

			return s;
		}

		/// <summary>
		/// A Random whose values come from a cryptographic random number generator.
		/// </summary>
		private class CryptoRandom : Random
		{
			private readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

			protected override double Sample()
			{
				byte[] buffer = new byte[8];
				rng.GetBytes(buffer);
				// The top 53 bits divided by 2^53 give a double in [0, 1) that uses the full
				// mantissa.
				return (BitConverter.ToUInt64(buffer, 0) >> 11) / (double)(1UL << 53);
			}

			public override int Next()
			{
				return (int)(Sample() * int.MaxValue);
			}

			public override int Next(int minValue, int maxValue)
			{
				// The long keeps maxValue - minValue from overflowing when the range is wider than
				// int.MaxValue; results run from minValue up to below maxValue.
				return minValue + (int)(Sample() * ((long)maxValue - minValue));
			}

			public override void NextBytes(byte[] buffer)
			{
				rng.GetBytes(buffer);
			}
		}
	}
}
