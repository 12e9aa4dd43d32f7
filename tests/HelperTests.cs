/*
 * Checks the settings readers and the encryption helpers on files written to temporary folders and
 * to Resources under Application.dataPath. Each test writes its input, parses or converts it, and
 * compares what comes back, including the false result and null output for a missing source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

public class HelperTests
{
	// A comment, trimmed keys and values, a value that is no number, and lines without exactly one '='.
	const string settings = "# c = 9\na = 1\n b =x \nc = 2 = 3\nno separator\n";
	static readonly Dictionary<string, string> strings = new Dictionary<string, string> { { "a", "1" }, { "b", "x" } };
	/// <summary>
	/// The number parse gives b the value 0, since x is no number.
	/// </summary>
	static readonly Dictionary<string, int> numbers = new Dictionary<string, int> { { "a", 1 }, { "b", 0 } };

	[Fact]
	public void SettingsFilesParsePlainAndEncrypted ()
	{
		string file = Scene.Temp () + "/settings.txt";
		Dictionary<string, string> readStrings;
		Dictionary<string, int> readNumbers;
		// The appended line repeats the key a. The string parse still gives a = 1, keeping the
		// first value, while the number parse lets an ArgumentException out.
		File.WriteAllText (file, settings + "a = 5\n");
		Assert.True (FileReader.ParseFileAsStringStringDictionary (file, out readStrings));
		Assert.Equal (strings, readStrings);
		Assert.Throws<ArgumentException> (() => FileReader.ParseFileAsStringIntDictionary (file, out readNumbers));

		File.WriteAllText (file, settings);
		Assert.True (FileReader.ParseFileAsStringIntDictionary (file, out readNumbers));
		Assert.Equal (numbers, readNumbers);
		// Source and destination are the same path, so the file is encrypted in place. The parsers
		// given true read it back to the same dictionaries.
		Encryption.CreateEncryptedFile (file, file);
		Assert.True (FileReader.ParseFileAsStringStringDictionary (file, out readStrings, true));
		Assert.Equal (strings, readStrings);
		Assert.True (FileReader.ParseFileAsStringIntDictionary (file, out readNumbers, true));
		Assert.Equal (numbers, readNumbers);

		Assert.False (FileReader.ParseFileAsStringStringDictionary (file + ".missing", out readStrings));
		Assert.Null (readStrings);
		Assert.False (FileReader.ParseFileAsStringIntDictionary (file + ".missing", out readNumbers));
		Assert.Null (readNumbers);
	}

	[Fact]
	public void TextAssetsParseFromResources ()
	{
		// Resources.Load looks for <dataPath>/Resources/<name>.txt, so the asset name settings
		// finds this file, while missing finds none and Load gives null.
		Directory.CreateDirectory (Application.dataPath + "/Resources");
		File.WriteAllText (Application.dataPath + "/Resources/settings.txt", settings);
		Dictionary<string, string> readStrings;
		Dictionary<string, int> readNumbers;
		Assert.True (FileReader.ParseTextAssetAsStringStringDictionary ("settings", out readStrings));
		Assert.Equal (strings, readStrings);
		Assert.True (FileReader.ParseTextAssetAsStringIntDictionary ("settings", out readNumbers));
		Assert.Equal (numbers, readNumbers);

		Assert.False (FileReader.ParseTextAssetAsStringStringDictionary ("missing", out readStrings));
		Assert.Null (readStrings);
		Assert.False (FileReader.ParseTextAssetAsStringIntDictionary ("missing", out readNumbers));
		Assert.Null (readNumbers);
	}

	[Fact]
	public void EncryptedFilesRoundTripAndRefuseOthers ()
	{
		string folder = Scene.Temp ();
		File.WriteAllText (folder + "/plain.txt", "one\ntwo");
		Assert.True (Encryption.CreateEncryptedFile (folder + "/plain.txt", folder + "/secret.txt"));
		Assert.Equal (new[] { "one", "two" }, Encryption.ReadEncryptedFile (folder + "/secret.txt"));
		Assert.Equal ("one\ntwo", Encryption.ReadEncryptedFile_ToString (folder + "/secret.txt"));
		// Unlike CreateEncryptedFile, the destination comes first here: back.txt is written from
		// secret.txt.
		Assert.True (Encryption.CreateUnencryptedFile (folder + "/back.txt", folder + "/secret.txt"));
		Assert.Equal ("one\ntwo", File.ReadAllText (folder + "/back.txt"));

		string log = Scene.Capture (() => {
			Assert.Empty (Encryption.ReadEncryptedFile (folder + "/plain.txt"));
			Assert.Throws<FileNotFoundException> (() => Encryption.ReadEncryptedFile_ToString (folder + "/missing.txt"));
		});
		// Splitting on the prefix that Debug.LogError writes counts its occurrences: one error
		// line gives two pieces. So the two failures above together must log exactly one error.
		Assert.Equal (1, log.Split (new[] { "Error: " }, StringSplitOptions.None).Length - 1);
	}
}
