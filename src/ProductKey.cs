using System;
using System.IO;
using System.Xml.Serialization;

namespace LicenseLibrary
{
    /// <summary>
    /// A small, serializable class, to hold the key for the license to read/write.
    /// </summary>
    [Serializable]
    public class ProductKey
    {
        private string userName = "";
        private string keyDataText = "";
        private string productIdentifier = "";
        private object keyDataObject;
		private int licensePeriod;
		
		private const char KEY_PART_SEPARATOR = '@';
        
		/// <summary>
		/// Gets the value of the keyData field as an object - this is the number used to validate a user key.
		/// </summary>
		public object KeyDataObject
        {
            get
            {
                return keyDataObject;
            }
            set
            {
                keyDataObject = value;
            }
        }
        
		/// <summary>
		/// Gets the value of the keyData field as a string.
		/// </summary>
        public string KeyDataText
        {
            get
            {
                return keyDataText;
            }
            set
            {
                keyDataText = value;
            }
        }

		/// <summary>
		/// Gets the license period held in the key - a zero denotes a full product version license.
		/// </summary>
		public int LicensePeriod
		{
			get
			{
				return licensePeriod;
			}
			set
			{
				licensePeriod = value;
			}
		}

		/// <summary>
		/// Gets the user name of the key.
		/// </summary>
		public string UserName
		{
			get
			{
				return userName;
			}
			set
			{
				userName = value;
			}
		}

		/// <summary>
		/// Gets the product identifier of the key.
		/// </summary>
		public string ProductIdentifier
		{
			get
			{
				return productIdentifier;
			}
			set
			{
				productIdentifier = value;
			}
		}

		/// <summary>
		/// XmlSerializer in ToXmlString needs this parameterless constructor.
		/// </summary>
		public ProductKey()
		{
		}

		/// <summary>
		/// Extracts product key data from a key text by verifying it with the given public key.
		/// </summary>
		/// <param name="keyText">The key text entered by the user.</param>
		/// <param name="nData">The modulus of the public key in hexadecimal.</param>
		/// <param name="eData">The exponent of the public key in hexadecimal.</param>
        public ProductKey(string keyText, string nData, string eData)
        {
			RsaCryptography rsaCryptography = new RsaCryptography(nData, eData);
			System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();

			// The order matters: strip the display formatting, Base64-decode, raise to the public
			// exponent to recover the signed bytes, decode UTF-8, unpack the 6-bit characters,
			// then split. Malformed Base64 throws FormatException; fewer than four parts throws
			// IndexOutOfRangeException.
			string keyDataAsString = GetBase64FromKeyText(keyText);
			byte[] b = rsaCryptography.VerifyData(Convert.FromBase64String(keyDataAsString));
			keyDataAsString = utf8.GetString(b);
			
			PackedString p = new PackedString();
			keyDataAsString = p.Restore(keyDataAsString);

			// The parts are product identifier, user name, license period and key data, the last
			// two being two-character numbers made by GetTwoByteString.
			string[] strs = keyDataAsString.Split(KEY_PART_SEPARATOR);
			productIdentifier = strs[0];
			userName = strs[1];
			licensePeriod = GetTwoByteInteger(strs[2]);
			keyDataObject = GetTwoByteInteger(strs[3]);
			keyDataText = keyDataObject.ToString();
        }
        
		/// <summary>
		/// Converts a string containing two characters into an integer.
		/// </summary>
		public static int GetTwoByteInteger(string s)
        {
            if(s.Length == 2)
            {
                // Each character is stepped back by one to undo the offset added in
                // GetTwoByteString and then packed to 6 bits; "AB" gives (0 << 6) + 1 = 1. A
                // string of any other length yields 0.
                int i1 = PackedString.PackChar((char)(s[0] - 1)); // Pack the first character
                i1 = i1 << PackedString.PACKED_CHAR_SIZE;   // Shift the bits across 6 so the second character can be added
                i1 = i1 + PackedString.PackChar((char)(s[1] - 1));
                return i1;
            }
            return 0;
        }
        
		/// <summary>
		/// Converts an integer into a string containing two characters.
		/// </summary>        
		public static string GetTwoByteString(int i)
        {
            char c1 = (char)(i >> 8);
            // The +1 keeps a zero from unpacking to '@', which is KEY_PART_SEPARATOR and would
            // split the key text; GetTwoByteString(0) gives "AA" and GetTwoByteString(1) gives
            // "AB".
            c1++;
            char c2 = (char)i;
            c2++;
            return PackedString.UnpackChar(c1) + PackedString.UnpackChar(c2).ToString();
        }

		/// <summary>
		/// Returns a Base 64 encoded string given a user-friendly product key text.
		/// </summary>
		public static string GetBase64FromKeyText(string keyText)
		{
			// Remove any dashes
			keyText = keyText.Replace("-", "");
			
			// Replace the separator character with a dash
			return keyText.Replace(KEY_PART_SEPARATOR, '-');
		}

		/// <summary>
		/// Returns the unencrypted key text for the given properties, separated by KEY_PART_SEPARATOR.
		/// </summary>
		public static string GetKeyText(string productIdentifier, string userName, int licensePeriod, object keyDataObject)
		{
			return productIdentifier + KEY_PART_SEPARATOR + userName + KEY_PART_SEPARATOR + GetTwoByteString(licensePeriod) + KEY_PART_SEPARATOR + GetTwoByteString((int)keyDataObject);
		}
		
		/// <summary>
		/// Returns an unencrypted key containing all the properties separated by KEY_PART_SEPARATOR.
		/// </summary>
		public override string ToString()
		{
			return productIdentifier + KEY_PART_SEPARATOR + userName + KEY_PART_SEPARATOR + GetTwoByteString(licensePeriod) + KEY_PART_SEPARATOR + GetTwoByteString((int)keyDataObject);
		}

		/// <summary>
		/// Returns an unencrypted XML string containing all the properties.
		/// </summary>
		public string ToXmlString()
		{
			XmlSerializer serializer = new XmlSerializer(typeof(ProductKey));
			StringWriter w = new StringWriter();

			try
			{
				serializer.Serialize(w, this);
			}
			finally
			{
				w.Close();
			}

			return w.GetStringBuilder().ToString();
		}

		#region Nested type: BitArray

		/// <summary>
		/// A fixed-length sequence of bits used to regroup text between 8-bit and 6-bit characters.
		/// </summary>
		public class BitArray
		{
			#region Configuration

			/// <summary>
			/// The number of bits in a string unless specified otherwise.
			/// </summary>
			public const int DEFAULT_CHAR_SIZE = 8;
			
			#endregion

			#region Constructors

			public BitArray()
			{
			}

			public BitArray(bool[] bits)
			{
				this.bits = bits;
			}

			public BitArray(string s, int charLength)
			{
				bits = new bool[s.Length*charLength];
				for (int i = 0; i < s.Length; i++)
				{
					for (int j = 0; j < charLength; j++)
					{
						// Bits are stored most significant first; with charLength 6 the value 5
						// becomes false, false, false, true, false, true. Bits above charLength
						// are dropped.
						bits[i*charLength + charLength - 1 - j] = CharContainsBitAt(s[i], j);
					}
				}
			}

			public BitArray(string s) : this(s, DEFAULT_CHAR_SIZE)
			{
			}

			#endregion

			#region Helper Methods

			public bool CharContainsBitAt(char c, int index)
			{
				// The ushort mask limits index to 0 through 15, which covers a 16-bit char.
				return ((c & (ushort)Math.Pow(2.0, index)) > 0);
			}

			public bool IntegerContainsBitAt(int i, int index)
			{
				return ((i & (ushort)Math.Pow(2.0, index)) > 0);
			}

			#endregion

			#region Instance Methods

			public BitArray[] Split(int bitsPerArray)
			{
				int numberOfArrays = bits.Length/bitsPerArray;
				if (bits.Length%bitsPerArray != 0)
				{
					numberOfArrays++;
				}

				BitArray[] bitArrays = new BitArray[numberOfArrays];
				for (int i = 0; i < numberOfArrays; i++)
				{
					bool[] bitArray = new bool[bitsPerArray];
					int bitsToProcess = bitsPerArray;
					int startLocation = i*bitsPerArray;
					// If the bit array to be processed is smaller than the
					// bitsPerArray subarrays then we want to trucate its length
					if (i == numberOfArrays - 1)
					{
						// The last array receives only the remaining bits and its tail stays
						// false; 20 bits split by 6 give four arrays, the last holding 2 real
						// bits.
						bitsToProcess = bits.Length - startLocation;
					}

					Array.ConstrainedCopy(bits, startLocation,
					                      bitArray, 0, bitsToProcess);
					bitArrays[i] = new BitArray(bitArray);
				}
				return bitArrays;
			}

			/// <summary>
			/// Default char size is 8 bits.
			/// </summary>
			public override string ToString()
			{
				return (ToString(DEFAULT_CHAR_SIZE, false));
			}

			public string ToString(int charLength, bool removePadding)
			{
				string s = "";
				BitArray[] arrays = Split(charLength);
				foreach (BitArray splitBitArray in arrays)
				{
					char c = '\0';
					for (int i = 0; i < charLength; i++)
					{
						if (splitBitArray[i])
						{
							c += (char)Math.Pow(2.0, charLength - i - 1);
						}
					}
					s = s + c;
				}

				// Remove last character if padded
				if (removePadding && bits.Length % charLength != 0)
				{
					s = s.Substring(0, s.Length-1);
				}
				
				return s;
			}

			#endregion

			#region Properties and Fields

			private bool[] bits;

			public bool this[int index]
			{
				get
				{
					return bits[index];
				}
			}

			#endregion
		}
		#endregion 

		#region Nested type: PackedString

		public class PackedString
		{
			#region Configuration

			public const int ASCII_MINIMUM = 64;
			public const int ASCII_MAXIMUM = 122;
			public const int PACKED_CHAR_SIZE = 6;

			#endregion

			#region Constructors

			public PackedString()
			{
			}

			public PackedString(string unpackedString)
			{
				string result = "";
				foreach (char charToPack in unpackedString)
				{
					result = result + PackChar(charToPack);
				}

				// Packing keeps 6 bits per character, so ToString regroups them into 8-bit
				// characters: 4 input characters become 3.
				bitArray = new BitArray(result, PACKED_CHAR_SIZE);
			}

			#endregion

			#region Static Methods

			public static char PackChar(char c)
			{
				if (c == ' ')
				{
					return '=';
				}
				// '@' to 'z' (64 to 122) map onto 0 to 58, which fits in 6 bits; space maps to '='
				// (61), outside that range, so the two cannot collide. Anything else throws.
				if ((c >= ASCII_MINIMUM) && (c <= ASCII_MAXIMUM))
				{
					return (char)(c - ASCII_MINIMUM);
				}
				throw new Exception("Char not packable.");
			}

			public static char UnpackChar(char c)
			{
				if (c == '=')
				{
					return ' ';
				}
				if ((c >= 0) && (c <= (ASCII_MAXIMUM - ASCII_MINIMUM)))
				{
					return (char) (c + ASCII_MINIMUM);
				}
				throw new Exception("Char not unpackable.");
			}

			#endregion

			#region Instance Methods

			public string Restore(string packedString)
			{
				string result = "";
				bitArray = new BitArray(packedString);
				// Reading 8-bit characters as 6-bit groups leaves a partial group when the bit
				// count is not a multiple of 6, and removePadding drops the character built from
				// it: 2 characters give 16 bits, two full groups plus 4 leftover bits, so the
				// third character is dropped.
				string temp = bitArray.ToString(PACKED_CHAR_SIZE, true);
				
				// Convert the packed chars back to ASCII
				foreach (char unpackedChar in temp)
				{
					result = result + UnpackChar(unpackedChar);
				}

				return result;
			}

			public override string ToString()
			{
				return bitArray.ToString();
			}

			#endregion

			#region Properties and Fields

			private BitArray bitArray;

			#endregion
		}

		#endregion
	}
}
