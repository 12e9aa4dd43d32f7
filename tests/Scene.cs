using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

// The tests share the engine's one scene, the current folder and the terminal.
[assembly: CollectionBehavior (DisableTestParallelization = true)]

/// <summary>
/// What the tests share: a launcher folder prepared from install/ as the README says, the scene of
/// stubs/Player run in it, and what the launcher writes to the terminal. Each test's scene is
/// quit after it.
/// </summary>
public class Scene : IDisposable
{
	public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

	public void Dispose ()
	{
		Application.Quit ();
		FrameLoop.Run ();
	}

	public static string Temp ()
	{
		return Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), Path.GetRandomFileName ())).FullName;
	}

	// A new current folder holding install/'s two files, edited and then encrypted in place.
	public static string Prepare (Func<string, string> config, Func<string, string> application)
	{
		string root = Temp ();
		Directory.CreateDirectory (root + "/Application/Data");
		Environment.CurrentDirectory = root;
		Install ("config.txt", config);
		Install ("Application/Data/Application.txt", application);
		return root;
	}

	public static void Install (string file, Func<string, string> edit)
	{
		File.WriteAllText (file, edit (File.ReadAllText (Path.Combine (Bin, "install", file))));
		Encryption.CreateEncryptedFile (file, file);
	}

	// Starts the launcher in the current folder through stubs/Player's scene; its first frames
	// load the config and ask the licence stand-in. Encrypt is disabled: it would take the test
	// host's command line for its own and quit.
	public static Updater Start (out string log)
	{
		Updater updater = null;
		log = Capture (() => {
			updater = Player.BuildScene ();
			updater.gameObject.GetComponent<Encrypt> ().enabled = false;
			FrameLoop.Run (2);
		});
		return updater;
	}

	public static string Capture (Action action)
	{
		TextWriter terminal = Console.Out;
		StringWriter written = new StringWriter ();
		Console.SetOut (written);
		try {
			action ();
		} finally {
			Console.SetOut (terminal);
		}
		return written.ToString ();
	}

	public static void Run (string program, string arguments, string folder = ".")
	{
		ProcessStartInfo start = new ProcessStartInfo (program, arguments) { UseShellExecute = false, WorkingDirectory = folder };
		using (Process process = Process.Start (start)) {
			Assert.True (process.WaitForExit (60000));
			Assert.Equal (0, process.ExitCode);
		}
	}
}
