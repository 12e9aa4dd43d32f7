/*
 * Turns key=value text into a dictionary of string or int values. The text can come from a plain
 * file, an encrypted file or a Unity Resources text asset. Each public method passes its text to
 * one of two private parsers and returns a bool for success. The dictionary comes back through an
 * out parameter and is set to null on failure. Only a missing file or asset counts as failure, and
 * other exceptions from reading a plain file reach the caller.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;

public class FileReader
{
	public FileReader ()
	{}

	public static bool ParseFileAsStringIntDictionary (string fileName, out Dictionary<string, int> dictionary, bool encrypted = false)
	{
		try {
			string text = string.Empty;

			// An encrypted file that fails to decrypt gives an empty string. That parses to an
			// empty dictionary, and the method still returns true.
			if (encrypted) {
				text = Encryption.ReadEncryptedFile_ToString (fileName);
			} else {
				StreamReader sr = new StreamReader (fileName);
				text = sr.ReadToEnd ();
				sr.Close ();
			}

			dictionary = ParseStringAsStringIntDictionary (text);
		} catch (FileNotFoundException) {
			Debug.LogError ("File not found: " + fileName);
			dictionary = null;
			return false;
		}

		return true;
	}

	public static bool ParseTextAssetAsStringIntDictionary (string fileName, out Dictionary<string, int> dictionary)
	{
		TextAsset textAsset = Resources.Load (fileName) as TextAsset;

		// A missing asset and an asset that is not a TextAsset both leave textAsset null, so both
		// are reported as not found.
		if (textAsset) {
			dictionary = ParseStringAsStringIntDictionary (textAsset.text);
		} else {
			Debug.LogError ("File not found: " + fileName);
			dictionary = null;
			return false;
		}
		
		return true;
	}

	public static bool ParseFileAsStringStringDictionary (string fileName, out Dictionary<string, string> dictionary, bool encrypted = false)
	{
		try {
			string text = string.Empty;
			if (encrypted) {
				text = Encryption.ReadEncryptedFile_ToString (fileName);
			} else {
				StreamReader sr = new StreamReader (fileName);
				text = sr.ReadToEnd ();
				sr.Close ();
			}

			dictionary = ParseStringAsStringStringDictionary (text);
		} catch (FileNotFoundException) {
			Debug.LogError ("File not found: " + fileName);
			dictionary = null;
			return false;
		}
		
		return true;
	}

	public static bool ParseTextAssetAsStringStringDictionary (string fileName, out Dictionary<string, string> dictionary)
	{
		TextAsset textAsset = Resources.Load (fileName) as TextAsset;
		
		if (textAsset) {
			dictionary = ParseStringAsStringStringDictionary (textAsset.text);
		} else {
			Debug.LogError ("File not found: " + fileName);
			dictionary = null;
			return false;
		}
		
		return true;
	}

	private static Dictionary<string, int> ParseStringAsStringIntDictionary (string fileContents)
	{
		Dictionary<string, int> dictionary = new Dictionary<string, int> ();

		// Removing carriage returns and null characters lets Windows line endings and null padding
		// split the same way as plain newlines.
		fileContents = fileContents.Replace ("\r", string.Empty);
		fileContents = fileContents.Replace ("\0", string.Empty);

		string[] lines = fileContents.Split ('\n');
		
		foreach (string line in lines) {
			// Lines starting with # are comments. A line with no '=' or with more than one is
			// skipped, so a value cannot itself contain '='.
			if (!line.StartsWith ("#")) {
				string[] tokens = line.Split ('=');
				if (tokens.Length == 2) {
					// Only spaces are trimmed, so tabs around a key or value stay part of it.
					tokens [0] = tokens [0].TrimEnd (' ').TrimStart (' ');
					tokens [1] = tokens [1].TrimEnd (' ').TrimStart (' ');
					int result;
					// A value that is not an integer is stored as 0, so "Language = EN" gives
					// Language -> 0.
					if (int.TryParse (tokens [1], out result)) {
						// Dictionary.Add throws ArgumentException on a repeated key. That is not a
						// FileNotFoundException, so it escapes the public methods.
						dictionary.Add (tokens [0], result);
					} else {
						dictionary.Add (tokens [0], 0);
					}

				}
			}
		}
		return dictionary;
	}

	private static Dictionary<string, string> ParseStringAsStringStringDictionary (string fileContents)
	{
		Dictionary<string, string> dictionary = new Dictionary<string, string> ();
		
		fileContents = fileContents.Replace ("\r", string.Empty);
		fileContents = fileContents.Replace ("\0", string.Empty);
		
		string[] lines = fileContents.Split ('\n');
		
		foreach (string line in lines) {
			if (!line.StartsWith ("#")) {
				string[] tokens = line.Split ('=');
				if (tokens.Length == 2) {
					tokens [0] = tokens [0].TrimEnd (' ').TrimStart (' ');
					tokens [1] = tokens [1].TrimEnd (' ').TrimStart (' ');
					// Unlike the int parser, this one keeps the first value of a repeated key and
					// logs the duplicate instead of throwing.
					if(dictionary.ContainsKey(tokens[0]))
					{
						Debug.LogError(">>"+tokens[0]+"-->"+tokens[1]);
					}
					else
					{
						dictionary.Add (tokens [0], tokens [1]);
					}
				}
			}
		}
		return dictionary;
	}
}
