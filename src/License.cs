using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Policy;

namespace LicenseLibrary
{
    /// <summary>
    /// Stores an application's license. Holds various values from the license file and provides methods to load
    /// and save a license file.
    /// Uses "Isolated Storage" to store the file, scoped per assembly and per machine.
    /// </summary>
    [Serializable()]
    public class License
    {
		private const string PUBLIC_KEY_XML1 = "<RSAKeyValue><Modulus>xiJ4K1JPJNp1GoMxueLfIf3K7pUe+yx6olBy7atP6QftYKURBWWpGj3hxc3BTSTj</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		private const string PUBLIC_KEY_XML2 = "<RSAKeyValue><Modulus>yNxwp32WLP2Pz2Xn9nVPVrnzJLpjiq2w1g1psQvo7r3iScbwnMNkirH2AW8NxTX7</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		private const string PUBLIC_KEY_INITIALIZATION_VECTOR = " Credits: Developers - Sam Sample & Pat Example ; "
			                                                  + "Testing & Graphics - Chris Demo, Robin Tester ";
		
		/// <summary>
		/// LICENSE_FILENAME is the name of the license file as stored on the local machine. This can be
		/// an arbitrary name.
		/// </summary>
		private const string LICENSE_FILENAME = "license.data";

		/// <summary>
		/// BITWISE_XOR_NUMBER - the license file is obfuscated as it is serialized by using a bit-wise XOR operation on every byte of the file as it is written to disk.
		/// This number (range is 0-255) should be unique for a particular application. It makes it more difficult for
		/// users to open the license file and modify its content.
		/// </summary>
		private const int BITWISE_XOR_NUMBER = 37;

		/// <summary>
		/// This License class is serialized to create the license file, which is obfuscated using a bit-wise XOR operation on the stream as it is
		/// written (see BITWISE_XOR_NUMBER).
		/// </summary>
		private ProductKey productKey;
		private System.DateTime dateLicenseCreated;
		private int daysLicenseAccessed;
		private int lastDayLicenseAccessed;

		/// <summary>
		/// The assembly location in which to search for and create license files. This can be the path of a ClickOnce application
		/// since we just take the path of the application in order to form the license file store. The assembly location could also be set to the path of a Shareable Content
		/// file since ClickOnce Shareable Content files don't get downloaded, i.e. they will already exist with a license file in the correct location.
		/// </summary>
		private static string assemblyLocation;

		/// <summary>
		/// Gets or sets the product key associated with this application.
		/// </summary>
		public ProductKey Key
		{
			get
			{
				return productKey;
			}
			set
			{
				productKey = value;
			}
		}

        /// <summary>
        /// Returns whether the license is an evaluation version or a full version.
        /// </summary>
        public bool IsEvaluationVersion
        {
            get
            {
                // A null key counts as an evaluation version; only a key whose LicensePeriod is
                // zero counts as a full version.
                return (productKey == null || productKey.LicensePeriod != 0);
            }
        }

		/// <summary>
		/// AssemblyLocation gets or sets the assembly location in which to search for and create license files. This can be the path of a ClickOnce application
		/// since we just take the path of the application in order to form the license file store. The assembly location could also be set to the path of a Shareable Content
		/// file since ClickOnce Shareable Content files don't get downloaded, i.e. they will already exist with a license file in the correct location.
		/// </summary>		
		public static string AssemblyLocation
        {
            get
            {
                return assemblyLocation;
            }
            set
            {
                assemblyLocation = value;
            }
        }

        /// <summary>
        /// Returns whether the product's evaluation period has expired.
        /// </summary>
        public bool EvaluationPeriodHasExpired
        {
            get
            {
                if(productKey != null) 
                {
					// Determines whether application accessed on a later date compared to the original date
					bool accessedOnLaterDateThanLicenseWasCreated = System.DateTime.Now > dateLicenseCreated.AddDays(productKey.LicensePeriod);
					
					// Determines whether number of days the application has been accessed is greater than license period
					bool accessedMoreTimesThanLicensePeriodAllows = daysLicenseAccessed > productKey.LicensePeriod;

					// If either of the conditions is met for an evaluation period of X days then the application can no longer be used
					if(accessedOnLaterDateThanLicenseWasCreated || accessedMoreTimesThanLicensePeriodAllows)
					{
						return true;
					}

					// Otherwise the application will be permitted to continue.
					return false;
                }
                // Without a product key the license is always treated as expired.
                return true;
            }
        }

        /// <summary>
        /// Returns the number of days remaining for the trial license.
        /// </summary>
        public int DaysRemaining
        {
            get
            {
                // Throws NullReferenceException when there is no product key.
                DateTime dateLicenseHasExpires = dateLicenseCreated.AddDays(this.productKey.LicensePeriod);
                TimeSpan difference = dateLicenseHasExpires.Subtract(System.DateTime.Now);
                // Days truncates toward zero, so 2.9 days left yields 2, and after expiry the
                // result is negative.
                return difference.Days;
            }
        }

		/// <summary>
		/// Registers an application access in this license instance. Once the license is really written to a file
		/// this will update the number of days used by the application which is important to ensure that the license
		/// expires properly.
		/// </summary>
        public void RegisterLicenseAccess()
        {
            DateTime dateAccessed = DateTime.Now;
            // Only the day of the month is compared, so any number of accesses on one day counts
            // once: accesses on the 3rd, the 3rd again and the 4th add one, nothing, then one. The
            // field starts at zero and Day is 1 to 31, so the first call always counts.
            if(dateAccessed.Day != this.lastDayLicenseAccessed)
            {
                this.daysLicenseAccessed++;
                this.lastDayLicenseAccessed = DateTime.Now.Day;
            }
        }
        
		/// <summary>
		/// Creates a new License instance with the specified product key.
		/// </summary>
		/// <param name="k">The product key of the license.</param>        
		public License(ProductKey k)
        {
            this.productKey = k;
            // The creation time is serialized with the license, so a license loaded by Read keeps
            // its original date and the evaluation clock does not restart.
            this.dateLicenseCreated = DateTime.Now;
        }

        /// <summary>
		/// Loads an existing license or returns null if no license file was found.
		/// </summary>
        public static License Load()
        {
            License license = null;

            // Null is returned only when no file exists; exceptions thrown by Read still
            // propagate.
            if (License.LicenseFileExists() == true)
            {
                // Load the existing license.
                license = License.Read();
            }
            
            return license;
        }

        /// <summary>
        /// Creates an IsolatedStorageFile store corresponding to the assembly closest to the entry point
        /// of the application. IsolatedStorageFile stores encapsulate a virtual file system on a per
        /// user and/or per assembly basis. These stores provide a mini file system for your assemblies
        /// to use on a per user and/or per assembly level.
        /// </summary>
        private static IsolatedStorageFile GetAssemblyStore()
        {

            string entryAssemblyLocation = ""; // The location of the current executable
            // A null or empty AssemblyLocation falls back to the entry assembly's path.
            if (string.IsNullOrEmpty(License.assemblyLocation))
            {
                // If no assembly location has been set then the location of the entry assembly
                // is used to compute the store.
                Assembly assembly = Assembly.GetEntryAssembly();
                entryAssemblyLocation = assembly.Location;
                
            }
            else
            {
                entryAssemblyLocation = License.assemblyLocation;
            }
            
            Url url = new Url(entryAssemblyLocation); // The assembly found.

            // Fetch the store corresponding to the assembly's URL, scoped per assembly and per machine.
            return IsolatedStorageFile.GetStore(IsolatedStorageScope.Assembly | IsolatedStorageScope.Machine, null, url);

        }

        /// <summary>
        /// Checks to see if the license file exists already.
        /// </summary>
        /// <returns>Returns a boolean value representing whether the user has a license.</returns>
        private static bool LicenseFileExists()
        {
            // Get the assembly and machine scoped file store.
            IsolatedStorageFile store = License.GetAssemblyStore();

            // Check if the file exists. If the file exists then the array will contain one entry.
            string[] licenseFile = store.GetFileNames(LICENSE_FILENAME);

            // Only an exact name match counts as an existing license.
            if (licenseFile.Length > 0 && licenseFile[0] == LICENSE_FILENAME)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        ///  Read in the license from the store.
        /// </summary>
        public static License Read()
        {
            // Create the formatter for the serialized license
            BinaryFormatter bf = new BinaryFormatter();  
            // Only License and ProductKey are bound during deserialization; any other type name
            // that reaches the binder makes Read throw SerializationException, so a new field of
            // another bound type must be allowed in LicenseBinder first.
            bf.Binder = new LicenseBinder();
            License license =  null;

            // Get the assembly and machine scoped file store
            IsolatedStorageFile store = License.GetAssemblyStore();

            // Read file from isolated storage
            IsolatedStorageFileStream fileStream = null;
            StreamReader sr = null;
            MemoryStream mem = null;
            try
            {
                int c = 0;
                // Open file
                fileStream = new IsolatedStorageFileStream(LICENSE_FILENAME, FileMode.Open, store);
                sr = new StreamReader(fileStream);

                // We are going to load the license from a memory stream - let's populate it
                mem = new MemoryStream();

                // Read out each byte bit-wise XORing it as we do so.
                // This way the license file is obfuscated on disk and cannot be recognised by other programs,
                // say, by opening it in notepad.
                while ((c = sr.BaseStream.ReadByte()) != -1)
                {
                    // XOR with the same constant undoes the XOR applied in Write, since x ^ k ^ k
                    // == x; with 37 (0x25) a stored 0x64 reads back as 0x41. Changing
                    // BITWISE_XOR_NUMBER makes every existing license file unreadable.
                    mem.WriteByte((byte)(c ^ License.BITWISE_XOR_NUMBER));
                }
                 
                // Seek back to the start of the stream so we can read its contents
                mem.Seek(0, System.IO.SeekOrigin.Begin);

                // Deserialize the license from the XORed stream
                license = (License)bf.Deserialize(mem);
            }
            finally
            {
                if (mem != null)
                    mem.Close();
                if (fileStream != null)
                    fileStream.Close();
                if (sr != null)
                    sr.Close();
                    
                // Let go off the store to clear it up from memory.
                store.Close();
            }

            return license;
        }

        /// <summary>
        /// Writes the object into the relevant store using serialisation.
        /// </summary>
        public void Write()
        {
            // Create the formatter for the serialized license
            BinaryFormatter bf = new BinaryFormatter();

            // Get the assembly and machine scoped file store
            IsolatedStorageFile store = License.GetAssemblyStore();
            IsolatedStorageFileStream fileStream = null;

            StreamWriter sw = null;
            MemoryStream mem = null;
            try
            {
                int c = 0;
                // Create file
                fileStream = new IsolatedStorageFileStream(LICENSE_FILENAME, FileMode.Create, store);
                sw = new StreamWriter(fileStream);
                mem = new MemoryStream();

                // Write serialized object to the stream
                bf.Serialize(mem, this);

                // Seek back to the start of the memory stream so we can read its contents
                mem.Seek(0, System.IO.SeekOrigin.Begin);

                // Read out from our memory stream into the disk XORing the license contents
                while ((c = mem.ReadByte()) != -1)
                {
                    // Closing the StreamWriter in the finally block also closes this underlying
                    // file stream, which flushes the bytes written here.
                    sw.BaseStream.WriteByte((byte)(c ^ License.BITWISE_XOR_NUMBER));
                }
            }
            finally
            {
                if (mem != null)
                    mem.Close();
                if(sw != null)
                    sw.Close();

                // Let go off the store to clear it up from memory.
                store.Close();
            }
        }

        /// <summary>
        /// Only allows the types that make up a license to be read from the license file.
        /// </summary>
        private sealed class LicenseBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the full type name is compared and the assembly name is ignored, so a file
                // written by another build of this assembly still loads.
                if (typeName == typeof(License).FullName)
                    return typeof(License);
                if (typeName == typeof(ProductKey).FullName)
                    return typeof(ProductKey);
                throw new SerializationException("Unexpected type in license file.");
            }
        }
    }
}
