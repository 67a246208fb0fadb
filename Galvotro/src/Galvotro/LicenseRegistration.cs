namespace Galvotro
{
	using System;
	using System.IO;
	using System.Text;
	using System.Security.Cryptography;
	using Microsoft.Win32;

	public partial class LicenseRegistration
	{
		private static string	_keyLocation	= "Software\\Example Vendor\\Galvotro";
		private	static	string	_password		= "PASSWORD_PLACEHOLDER";
		private static	string	_salt			= "SALT_PLACEHOLDER";
		private static	string	_initVector		= "IV_PLACEHOLDER16";
		private static	string	_demoName		= "Demonstration";
		/// <summary>
		/// Counted from DateTime.Today (midnight), so a trial created at any hour of a day expires
		/// at midnight 21 days later.
		/// </summary>
		private static	int		_trialLength	= 21; // days
		private static	string	_hashSalt		= "HASH_SALT_PLACEHOLDER";

		public	enum	LicenseStatus { Trial = 0, Purchased, Invalid, New, Expired };

		private string				_userEmail;
		private LicenseStatus		_userLicense;
		private System.DateTime		_userExpiry;
		private int					_daysLeft = 0;


        /// <summary>
        /// On first run (status New) a trial is written to the registry; later runs only read what
        /// is stored.
        /// </summary>
        public LicenseRegistration()
		{
			readLicense();

			if (_userLicense == LicenseStatus.New)
				createTrialLicense();
        }

		public LicenseStatus getLicense()
		{
			return _userLicense;
		}

		public int daysLeft()
		{
			return _daysLeft;
		}

		public bool isValid()
		{
			switch (_userLicense)
			{
				case LicenseStatus.Trial:
				case LicenseStatus.Purchased:
					return true;
			}
			return false;
		}

		public bool isTrial()
		{
			return (_userLicense == LicenseStatus.Trial); 
		}

		/// <summary>
		/// Sets the status from what the registry holds: nothing stored is New, the demo name is a
		/// trial whose encrypted expiry gives the days left, any other email needs a key that
		/// passes checkHash.
		/// </summary>
		private void readLicense()
		{
			string license = null;
			_userEmail = null;

			RegistryKey licenseKey = Registry.CurrentUser.OpenSubKey(_keyLocation);
			if (licenseKey != null)
			{
				_userEmail = licenseKey.GetValue("email") as string;
				license = licenseKey.GetValue("license") as string;
				licenseKey.Close();
			}

			if (_userEmail == null && license == null)
			{
				_userLicense = LicenseStatus.New;
			}
			else if (_userEmail == _demoName)
			{
				try
				{
					_userExpiry = new DateTime(long.Parse(decryptString(license)));
					_daysLeft = (_userExpiry - DateTime.Today).Days;
					_userLicense = (_daysLeft > 0) ? LicenseStatus.Trial : LicenseStatus.Expired;
				}
				catch (Exception)
				{
					// missing, undecryptable or not a tick count
					_userLicense = LicenseStatus.Invalid;
				}
			}
			else
			{
				_userLicense = checkHash(_userEmail, license) ? LicenseStatus.Purchased : LicenseStatus.Invalid;
			}
		}

		public bool saveLicense(string inEmail, string inLicense)
		{
			try
			{
				if (!checkHash(inEmail, inLicense))
				{
					return false;
				}

				// CreateSubKey opens the key if it already exists, so saving overwrites the
				// trial's email and license values.
				RegistryKey	licenseKey = Registry.CurrentUser.CreateSubKey(_keyLocation);

				if (licenseKey == null)
				{
					_userLicense = LicenseStatus.Invalid;
					return false;
				}

				licenseKey.SetValue("email", inEmail);
				licenseKey.SetValue("license", inLicense);
				// Re-reads the registry so the status reflects what readLicense accepts, not only
				// the hash check.
				readLicense();

				if (_userLicense != LicenseStatus.Purchased)
				{
					_userLicense = LicenseStatus.Invalid;
					return false;
				}
			}
			catch (Exception)
			{
				_userLicense = LicenseStatus.Invalid;
				return false;
			}
			return true;
		}

		private bool createTrialLicense()
		{
			try
			{
				RegistryKey	licenseKey = Registry.CurrentUser.CreateSubKey(_keyLocation);

				if (licenseKey == null)
				{
					_userLicense = LicenseStatus.Invalid;
					return false;
				}

				// The fixed demo name is stored as the email for trial entries.
				licenseKey.SetValue("email", _demoName);

				DateTime expiry = DateTime.Today;
				expiry = expiry.AddDays(_trialLength);
				
				// The stored trial license is the expiry as DateTime.Ticks in decimal text,
				// encrypted and base64-encoded.
				string license = encryptString(expiry.Ticks.ToString());
				licenseKey.SetValue("license", license);
				readLicense();

				if (_userLicense != LicenseStatus.Trial)
				{
					_userLicense = LicenseStatus.Invalid;
					return false;
				}
			}
			catch (Exception)
			{
				_userLicense = LicenseStatus.Invalid;
				return false;
			}
			return true;
		}

		private bool checkHash(string inEmail, string inLicense)
		{
			// a valid license code is the md5 hash of secret phrase + user email,
			// written as lower case hex and truncated to 16 chars

			MD5	hasher = new MD5CryptoServiceProvider();
			byte[]	rawBytes = Encoding.UTF8.GetBytes(_hashSalt + inEmail);
			// MD5 gives 16 bytes, or 32 hex characters. Only the first 16 characters are kept,
			// which covers the first 8 bytes.
			string	validKey = bytesFormatter(hasher.ComputeHash(rawBytes));

			// Ordinal, case-sensitive comparison, so the key must be entered in lower-case hex.
			if (validKey == inLicense)
				return true;

			return false;
		}

		private string bytesFormatter(byte[] inBytes)
		{
			StringBuilder sb = new StringBuilder(inBytes.Length * 2);
			foreach (byte b in inBytes)
			{
				// Two lower-case hex digits per byte, for example 0x0A then 0xFF gives "0aff".
				sb.AppendFormat("{0:x2}", b);
			}
			string foo = sb.ToString();
			// Needs at least 8 input bytes; MD5 always supplies 16.
			foo = foo.Substring(0, 16);
			return foo;
		}

		/// <summary>
		/// decryptString must use the same password, salt, IV and 32-byte key, or stored trial
		/// licenses stop decrypting. The IV must encode to 16 ASCII bytes, the default 128-bit
		/// Rijndael block size, or CreateEncryptor throws.
		/// </summary>
		private string encryptString(string plainText)
		{
			// Convert strings defining encryption key characteristics into byte arrays.
			byte[] initVectorBytes = Encoding.ASCII.GetBytes(_initVector);
			byte[] saltValueBytes = Encoding.ASCII.GetBytes(_salt);

			// Convert our plaintext into a byte array.
			byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

			// First, we must create a password, from which the key will be derived.
			// This password will be generated from the specified passphrase and 
			// salt value.
			PasswordDeriveBytes password = new PasswordDeriveBytes(_password, saltValueBytes);
			
			// Use the password to generate pseudo-random bytes for the encryption
			// key. Specify the size of the key in bytes (instead of bits).
			byte[] keyBytes = password.GetBytes(32);

			// Create uninitialized Rijndael encryption object.
			// Use default options for the symmetric key parameters.
			RijndaelManaged symmetricKey = new RijndaelManaged();

			// Generate encryptor from the existing key bytes and initialization 
			// vector. Key size will be defined based on the number of the key 
			// bytes.
			ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);

			// Define memory stream which will be used to hold encrypted data.
			MemoryStream memoryStream = new MemoryStream();

			// Define cryptographic stream (always use Write mode for encryption).
			CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

			// Start encrypting.
			cryptoStream.Write(plainTextBytes,0,plainTextBytes.Length);

			// Finish encrypting.
			cryptoStream.FlushFinalBlock();

			// Convert our encrypted data from a memory stream into a byte array.
			byte[] cipherTextBytes = memoryStream.ToArray();

			// Close both streams.
			memoryStream.Close();
			cryptoStream.Close();

			// Convert encrypted data into a base64-encoded string.
			string cipherText = Convert.ToBase64String(cipherTextBytes);

			// Return encrypted string.
			return cipherText;
		}

		/// <summary>
		/// Inverse of encryptString. Malformed base64 or ciphertext throws here rather than
		/// returning an empty string.
		/// </summary>
		private string decryptString(string cipherText)
		{
			// Convert strings defining encryption key characteristics into byte arrays.
			byte[] initVectorBytes = Encoding.ASCII.GetBytes(_initVector);
			byte[] saltValueBytes = Encoding.ASCII.GetBytes(_salt);

			// Convert our ciphertext into a byte array.
			byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

			// First, we must create a password, from which the key will be generated.
			// This password will be generated from the specified passphrase and 
			// salt value.
			PasswordDeriveBytes password = new PasswordDeriveBytes(_password, saltValueBytes);

			// Use the password to generate pseudo-random bytes for the encryption
			// key. Specify the size of the key in bytes (instead of bits).
			byte[] keyBytes = password.GetBytes(32);

			// Create uninitialized Rijndael encryption object.
			// Use default options for the symmetric key parameters.
			RijndaelManaged symmetricKey = new RijndaelManaged();

			// Generate decryptor from the existing key bytes and initialization 
			// vector. Key size will be defined based on the number of the key 
			// bytes.
			ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

			// Define memory stream which will be used to hold encrypted data.
			MemoryStream memoryStream = new MemoryStream(cipherTextBytes);

			// Define cryptographic stream (always use Read mode for decryption).
			CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

			// Since at this point we don't know what the size of decrypted data
			// will be, allocate the buffer long enough to hold ciphertext;
			// plaintext is never longer than ciphertext.
			byte[] plainTextBytes = new byte[cipherTextBytes.Length];

			// Start decrypting.
			int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);

			// Close both streams.
			memoryStream.Close();
			cryptoStream.Close();

			// Convert decrypted data into a string. 
			// Let us assume that the original plaintext string was UTF8-encoded.
			string plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);

			// Return decrypted string.   
			return plainText;
		}
	}
}
