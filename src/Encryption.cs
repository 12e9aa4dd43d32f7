using System.Security.Cryptography;
using System.IO;
using System.Text;
using System;
using UnityEngine;

/// <summary>
/// AES with a fixed key and IV built from these UTF-8 strings; the key must be 16, 24 or 32 bytes
/// and the IV 16 bytes.
/// </summary>
public static class Encryption
{
	private const string key_seed = "KEY_SEED_PLACEHOLDER_32_CHARS___";
	private const string IV_seed = "IV_PLACEHOLDER16";

	public static bool CreateEncryptedFile (string plain_file, string encrypted_file)
	{
		try {
			// Reading and writing the same path is fine because the whole file is read before it
			// is overwritten.
			File.WriteAllBytes (encrypted_file, EncryptStringToBytes_Aes (File.ReadAllText (plain_file), Encoding.UTF8.GetBytes (key_seed), Encoding.UTF8.GetBytes (IV_seed)));
		} catch (Exception e) {
			Debug.LogError (e.Message);
			return false;
		}
		return true;
	}

	public static bool CreateUnencryptedFile (string plain_file, string encrypted_file)
	{				
		try {
			File.WriteAllText (plain_file, DecryptStringFromBytes_Aes (File.ReadAllBytes (encrypted_file), Encoding.UTF8.GetBytes (key_seed), Encoding.UTF8.GetBytes (IV_seed)));
		} catch (Exception e) {
			Debug.LogError (e.Message);
			return false;
		}
		return true;
	}

	public static string[] ReadEncryptedFile (string encrypted_file)
	{
		try {
			// Splits only on '\n', so CRLF files keep a trailing '\r' on each line; any failure
			// returns an empty array.
			return DecryptStringFromBytes_Aes (File.ReadAllBytes (encrypted_file), Encoding.UTF8.GetBytes (key_seed), Encoding.UTF8.GetBytes (IV_seed)).Split ('\n');
		} catch (Exception e) {
			Debug.LogError (e.Message);
			return new string[]{ };
		}
	}

	/// <summary>
	/// A missing file throws FileNotFoundException, which FileReader reports. Any other failure,
	/// including a wrong key or corrupt data, returns an empty string, so callers cannot tell that
	/// apart from an empty file.
	/// </summary>
	public static string ReadEncryptedFile_ToString (string encrypted_file)
	{
		try {
			return DecryptStringFromBytes_Aes (File.ReadAllBytes (encrypted_file), Encoding.UTF8.GetBytes (key_seed), Encoding.UTF8.GetBytes (IV_seed));
		} catch (FileNotFoundException) {
			throw;
		} catch (Exception e) {
			Debug.LogError (e.Message);
			return string.Empty;
		}
	}

	private static byte[] EncryptStringToBytes_Aes (string plainText, byte[] Key, byte[] IV)
	{
		// Check arguments.
		if (plainText == null || plainText.Length <= 0)
			throw new ArgumentNullException ("plainText");

		if (Key == null || Key.Length <= 0)
			throw new ArgumentNullException ("Key");

		if (IV == null || IV.Length <= 0)
			throw new ArgumentNullException ("Key");

		byte[] encrypted;

		// Create an AesManaged object
		// with the specified key and IV.
		using (AesManaged aesAlg = new AesManaged()) {
			aesAlg.Key = Key;
			aesAlg.IV = IV;

			// Create an encryptor to perform the stream transform.
			ICryptoTransform encryptor = aesAlg.CreateEncryptor (aesAlg.Key, aesAlg.IV);
			
			// Create the streams used for encryption.
			using (MemoryStream msEncrypt = new MemoryStream()) {
				using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write)) {
					using (StreamWriter swEncrypt = new StreamWriter(csEncrypt)) {
						//Write all data to the stream.
						swEncrypt.Write (plainText);
					}
					// Read after the StreamWriter is disposed, which flushes the CryptoStream and
					// writes the final padded block; read earlier, the output would be truncated.
					encrypted = msEncrypt.ToArray ();
				}
			}
		}

		// Return the encrypted bytes from the memory stream.
		return encrypted;		
	}

	private static string DecryptStringFromBytes_Aes (byte[] cipherText, byte[] Key, byte[] IV)
	{
		// Check arguments.
		if (cipherText == null || cipherText.Length <= 0)
			throw new ArgumentNullException ("cipherText");
		
		if (Key == null || Key.Length <= 0)
			throw new ArgumentNullException ("Key");
		
		if (IV == null || IV.Length <= 0)
			throw new ArgumentNullException ("Key");

		// Declare the string used to hold the decrypted text.
		string plaintext = null;

		// Create an AesManaged object
		// with the specified key and IV.
		using (AesManaged aesAlg = new AesManaged()) {
			aesAlg.Key = Key;
			aesAlg.IV = IV;
			
			// Create a decrytor to perform the stream transform.
			ICryptoTransform decryptor = aesAlg.CreateDecryptor (aesAlg.Key, aesAlg.IV);

			// Create the streams used for decryption.
			using (MemoryStream msDecrypt = new MemoryStream(cipherText)) {
				using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read)) {
					using (StreamReader srDecrypt = new StreamReader(csDecrypt)) {
						// Read the decrypted bytes from the decrypting stream
						// and place them in a string.
						plaintext = srDecrypt.ReadToEnd ();
					}
				}
			}	
		}
		
		return plaintext;
	}
}
