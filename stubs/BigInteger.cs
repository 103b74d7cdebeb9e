// Stand-in for the outside BigInteger class that RsaCryptography calls: no package serves it.
// It holds only the members RsaCryptography uses and hands the arithmetic to System.Numerics.BigInteger.
using System;

#pragma warning disable 660, 661 // == and != compare values; Equals and GetHashCode are not called

namespace LicenseLibrary
{
	/// <summary>
	/// A nonnegative arbitrary-precision integer for RsaCryptography.
	/// </summary>
	public class BigInteger
	{
		private readonly System.Numerics.BigInteger value;

		private BigInteger(System.Numerics.BigInteger value)
		{
			this.value = value;
		}

		/// <summary>
		/// Initializes a new instance from the digits of a string in the given radix.
		/// </summary>
		public BigInteger(string digits, int radix)
		{
			foreach(char c in digits.ToUpperInvariant())
			{
				int digit = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(c);
				if(digit < 0 || digit >= radix)
				{
					throw new FormatException("Invalid digit.");
				}
				value = value * radix + digit;
			}
		}

		/// <summary>
		/// Initializes a new instance from the first length bytes of data, read as a big-endian unsigned number.
		/// </summary>
		public BigInteger(byte[] data, int length)
		{
			byte[] littleEndian = new byte[length + 1];
			for(int i = 0; i < length; i++)
			{
				littleEndian[i] = data[length - 1 - i];
			}
			value = new System.Numerics.BigInteger(littleEndian);
		}

		/// <summary>
		/// Converts an unsigned integer.
		/// </summary>
		public static implicit operator BigInteger(uint value)
		{
			return new BigInteger(value);
		}

		/// <summary>
		/// Returns the remainder of a divided by b.
		/// </summary>
		public static BigInteger operator %(BigInteger a, BigInteger b)
		{
			return new BigInteger(a.value % b.value);
		}

		/// <summary>
		/// Returns the product of a and b.
		/// </summary>
		public static BigInteger operator *(BigInteger a, BigInteger b)
		{
			return new BigInteger(a.value * b.value);
		}

		/// <summary>
		/// Returns the difference of a and b.
		/// </summary>
		public static BigInteger operator -(BigInteger a, BigInteger b)
		{
			return new BigInteger(a.value - b.value);
		}

		/// <summary>
		/// Returns whether a and b hold the same value.
		/// </summary>
		public static bool operator ==(BigInteger a, BigInteger b)
		{
			return a.value == b.value;
		}

		/// <summary>
		/// Returns whether a and b hold different values.
		/// </summary>
		public static bool operator !=(BigInteger a, BigInteger b)
		{
			return a.value != b.value;
		}

		/// <summary>
		/// Returns whether a is less than b.
		/// </summary>
		public static bool operator <(BigInteger a, BigInteger b)
		{
			return a.value < b.value;
		}

		/// <summary>
		/// Returns whether a is greater than b.
		/// </summary>
		public static bool operator >(BigInteger a, BigInteger b)
		{
			return a.value > b.value;
		}

		/// <summary>
		/// Returns the value as big-endian unsigned bytes without leading zero bytes.
		/// </summary>
		public byte[] getBytes()
		{
			byte[] bytes = value.ToByteArray();
			int length = bytes.Length;
			while(length > 0 && bytes[length - 1] == 0)
			{
				length--;
			}

			byte[] bigEndian = new byte[length];
			for(int i = 0; i < length; i++)
			{
				bigEndian[i] = bytes[length - 1 - i];
			}
			return bigEndian;
		}

		/// <summary>
		/// Returns the number of significant bits.
		/// </summary>
		public int bitCount()
		{
			int bits = 0;
			for(System.Numerics.BigInteger v = value; v > 0; v >>= 1)
			{
				bits++;
			}
			return bits;
		}

		/// <summary>
		/// Returns this value raised to exponent, modulo modulus.
		/// </summary>
		public BigInteger modPow(BigInteger exponent, BigInteger modulus)
		{
			return new BigInteger(System.Numerics.BigInteger.ModPow(value, exponent.value, modulus.value));
		}

		/// <summary>
		/// Returns the inverse of this value modulo modulus, by the extended Euclidean algorithm.
		/// </summary>
		public BigInteger modInverse(BigInteger modulus)
		{
			System.Numerics.BigInteger r0 = modulus.value, r1 = value % modulus.value;
			System.Numerics.BigInteger t0 = 0, t1 = 1;
			while(r1 != 0)
			{
				System.Numerics.BigInteger quotient = r0 / r1;
				System.Numerics.BigInteger r = r0 - quotient * r1;
				r0 = r1;
				r1 = r;
				System.Numerics.BigInteger t = t0 - quotient * t1;
				t0 = t1;
				t1 = t;
			}

			if(r0 != 1)
			{
				throw new ArithmeticException("No inverse exists.");
			}
			return new BigInteger((t0 % modulus.value + modulus.value) % modulus.value);
		}

		/// <summary>
		/// Returns a random probable prime of exactly bits bits, tested with confidence rounds of Miller-Rabin.
		/// </summary>
		public static BigInteger genPseudoPrime(int bits, int confidence, Random rand)
		{
			System.Numerics.BigInteger top = System.Numerics.BigInteger.One << (bits - 1);
			System.Numerics.BigInteger candidate;
			do
			{
				candidate = (RandomBelow(top, rand) | top) | 1;
			} while(!IsProbablePrime(candidate, confidence, rand));

			return new BigInteger(candidate);
		}

		private static System.Numerics.BigInteger RandomBelow(System.Numerics.BigInteger limit, Random rand)
		{
			byte[] bytes = new byte[limit.ToByteArray().Length + 1];
			rand.NextBytes(bytes);
			bytes[bytes.Length - 1] = 0;
			return new System.Numerics.BigInteger(bytes) % limit;
		}

		private static bool IsProbablePrime(System.Numerics.BigInteger n, int confidence, Random rand)
		{
			System.Numerics.BigInteger d = n - 1;
			int s = 0;
			while(d.IsEven)
			{
				d >>= 1;
				s++;
			}

			for(int round = 0; round < confidence; round++)
			{
				System.Numerics.BigInteger x = System.Numerics.BigInteger.ModPow(RandomBelow(n - 3, rand) + 2, d, n);
				int i = 1;
				while(x != 1 && x != n - 1 && i < s)
				{
					x = x * x % n;
					i++;
				}
				if(x != n - 1 && (x != 1 || i > 1))
				{
					return false;
				}
			}
			return true;
		}
	}
}
