/*
 * Runs the scene as stubs/Player builds it and checks its terminal output and labels, the encrypt
 * tool as a separate mono process, and the text animation frame by frame.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class LauncherTests : Scene
{
	[Fact]
	public void StartShowsTheChosenLanguageAndIsRefused ()
	{
		// Only Application.txt is edited; the three changed values lead to the Spanish texts and
		// software type asserted below.
		Prepare (c => c, a => a.Replace ("Language = 1", "Language = 2").Replace ("ProductModel = 0", "ProductModel = 1").Replace ("NetworkType = 1", "NetworkType = 2"));
		string log;
		Updater updater = Start (out log);
		Assert.Contains ("Update text: Actualizando", log);
		Assert.Contains ("<SOFTWARE_TYPE>7</SOFTWARE_TYPE>", log);
		Assert.Contains ("Cerberus error", log);
		Assert.Equal ("La licencia no permite ejecutar este simulador.", updater.error.text);
		Assert.False (updater.updating.gameObject.activeSelf);
		Assert.Null (updater.hwid.text);
		// Quits and empties the shared scene, so the first Updater does not run again in the
		// second start's frames.
		Dispose ();

		// A config that lacks a key: the failure is logged, and the licence is still asked.
		Prepare (c => c.Replace ("updateTextEN", "#"), a => a);
		updater = Start (out log);
		Assert.Contains ("Configuration load failed", log);
		Assert.True (log.IndexOf ("Configuration load failed") < log.IndexOf ("Cerberus error"));
		Assert.False (updater.updating.gameObject.activeSelf);
	}

	[Fact]
	public void EncryptToolEncryptsAndDecryptsInPlace ()
	{
		string folder = Temp ();
		string file = folder + "/settings.txt";
		File.WriteAllText (file, "key = value\n");
		// Encrypt reads -E and the relative file name from its own command line, with the folder
		// as working directory. Run also asserts exit code 0.
		Run ("mono", Path.Combine (Bin, "Player.exe") + " -E settings.txt", folder);
		Assert.NotEqual ("key = value\n", File.ReadAllText (file));
		Assert.Equal ("key = value\n", Encryption.ReadEncryptedFile_ToString (file));
		Run ("mono", Path.Combine (Bin, "Player.exe") + " -D settings.txt", folder);
		Assert.Equal ("key = value\n", File.ReadAllText (file));
	}

	[Fact]
	public void LabelStepsThroughFramesAndConsoleKeepsRecentLines ()
	{
		GameObject label = new GameObject ("label");
		GUIText text = label.AddComponent<GUIText> ();
		label.AddComponent<AnimateText> ().update_time = 0.1f;
		AnimateText.SetUpdateText ("Wait");
		List<string> shown = new List<string> ();
		// Each FrameLoop.Run (1) is one frame padded to about 1/30 s, so 30 frames span about a
		// second against the 0.1 s step. Only changes of text are recorded.
		for (int frame = 0; frame < 30; frame++) {
			FrameLoop.Run (1);
			if (shown.LastOrDefault () != text.text)
				shown.Add (text.text);
		}
		Assert.Equal (new[] { "Wait", "Wait .", "Wait . .", "Wait . . .", "Wait" }, shown.Take (5));

		string drawn = Capture (() => {
			for (int i = 1; i <= 12; i++)
				AnimateText.AddMessageToConsole ("line " + i.ToString ("00"));
			FrameLoop.Run (1);
		});
		Assert.Contains ("line 12", drawn);
		Assert.Contains ("line 02", drawn);
		Assert.DoesNotContain ("line 01", drawn);
	}
}
