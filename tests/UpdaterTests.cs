/*
 * Drives the launcher's Subversion steps against real svn repositories made in temporary folders.
 * It covers a first checkout, then cleanup, relocation, update and revert on a later start, a
 * permitted launch of a shell script as the simulator, and the killing of a hanging svn on quit. A
 * last test checks the argument quoting. Private members are reached by reflection.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

public class UpdaterTests : Scene
{
	// The six working copies as the launcher names them with install/'s config.txt.
	static readonly string[] paths = { "Application", ".\\Bundles\\Localized\\BR", ".\\Bundles\\Language\\EN", ".\\Bundles\\Product\\SimesCar", ".\\Bundles\\Common", "ScnUpdater" };

	// A repository in a temp folder with what the launcher asks for; gives its file:// URL.
	static string Repository ()
	{
		string folder = Temp ();
		string tree = folder + "/tree/";
		// Each working copy gets a file.txt holding its own path name, so a reverted file reads
		// back as that name.
		foreach (string path in paths) {
			Directory.CreateDirectory (tree + path.Replace ('\\', '/'));
			File.WriteAllText (tree + path.Replace ('\\', '/') + "/file.txt", path);
		}
		Directory.CreateDirectory (tree + "Application/Data/AssetsBundles");
		File.WriteAllText (tree + "Application/Data/AssetsBundles/AssetsBundles.txt", "version_ID=3\nversion_date=20261213\n");
		// The script runs in Application, so ../launched.txt lands in the launcher's root and
		// records the working folder and arguments.
		File.WriteAllText (tree + "Application/Simulator", "#!/bin/sh\necho \"$PWD $*\" > ../launched.txt\n");
		Run ("chmod", "+x " + tree + "Application/Simulator");
		Run ("svnadmin", "create " + folder + "/repo");
		Run ("svn", "import -q -m tree " + tree + " file://" + folder + "/repo");
		return "file://" + folder + "/repo";
	}

	static string Config (string config, string url)
	{
		return config.Replace ("file:///srv/svn/simulator", url).Replace ("/opt/launcher/stubs/svn", Path.Combine (Bin, "svn"));
	}

	static string SVNRun (Updater updater)
	{
		return Capture (() => {
			updater.StartCoroutine ("SVNRun");
			// 600 frames of at least 1/30 s each give svn 20 seconds or more; only
			// Application.Quit ends the loop sooner.
			FrameLoop.Run (600);
		});
	}

	[Fact]
	public void SVNRunChecksOutThenCleansUpRelocatesUpdatesAndReverts ()
	{
		string url = Repository ();
		Prepare (c => Config (c, url), a => a);
		string log;
		// The log of Start is overwritten; only the coroutine's output is checked.
		log = SVNRun (Start (out log));
		foreach (string path in paths) {
			Assert.Contains ("Starting Checkout: " + path, log);
			Assert.True (Directory.Exists (path.Replace ('\\', '/') + "/.svn"), path);
		}
		Assert.Contains ("Starting Checkout: Application", (string)typeof (AnimateText).GetField ("consoleText", BindingFlags.NonPublic | BindingFlags.Static).GetValue (null));
		// Cerberus's active field is not set here, unlike in the next test, and the launch is
		// refused.
		Assert.Contains ("Execution denied", log);

		// In between, a change is committed, the repository moves, and a versioned file is edited here.
		string other = Temp ();
		Run ("svn", "checkout -q " + url + "/Bundles/Common " + other);
		File.WriteAllText (other + "/file.txt", "committed");
		Run ("svn", "commit -q -m change " + other);
		// The working copies still point at the old URL, which no longer exists, while the
		// reinstalled config names the moved repository.
		Directory.Move (url.Substring (7), url.Substring (7) + "2");
		Install ("config.txt", c => Config (c, url + "2"));
		File.WriteAllText ("ScnUpdater/file.txt", "edited");

		log = SVNRun (Start (out log));
		Assert.Contains ("Starting Rever: ScnUpdater", log);
		Assert.Equal ("committed", File.ReadAllText ("Bundles/Common/file.txt"));
		Assert.Equal ("ScnUpdater", File.ReadAllText ("ScnUpdater/file.txt"));
		Assert.Contains ("Execution denied", log);

		// The first checkout left Application/Data, which held Application.txt, in a tree conflict;
		// the revert has brought its version file, which the next start sends.
		Start (out log);
		// version_ID and version_date from AssetsBundles.txt are sent joined by a dot.
		Assert.Contains ("<SOFTWARE_VERSION>3.20261213</SOFTWARE_VERSION>", log);
	}

	[Fact]
	public void AllowedLaunchStartsTheSimulatorAndQuitEndsSvn ()
	{
		string url = Repository ();
		string root = Prepare (c => Config (c, url), a => a);
		string log;
		Updater updater = Start (out log);
		typeof (Cerberus).GetField ("active", BindingFlags.NonPublic | BindingFlags.Static).SetValue (null, true);
		log = SVNRun (updater);
		Assert.Contains ("Application launched successfully", log);
		// Waits up to 50 × 100 ms, about 5 seconds, because the script runs apart from the frame
		// loop.
		for (int i = 0; i < 50 && !File.Exists ("launched.txt"); i++)
			Thread.Sleep (100);
		Assert.Equal (root + "/Application -language EN", File.ReadAllText ("launched.txt").Trim ());

		// A server on 127.0.0.1 that never answers keeps the checkout running until the launcher quits.
		TcpListener server = new TcpListener (IPAddress.Loopback, 0);
		server.Start ();
		Prepare (c => Config (c, "svn://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port), a => a);
		updater = Start (out log);
		updater.StartCoroutine ("SVNRun");
		FrameLoop.Run (3);
		Process svn = (Process)typeof (Updater).GetField ("process", BindingFlags.NonPublic | BindingFlags.Instance).GetValue (updater);
		Assert.False (svn.HasExited);
		Application.Quit ();
		// With quitting set, the loop runs no frame and calls OnApplicationQuit on each behaviour,
		// which must log that svn was killed.
		Assert.Contains ("Subversion process killed", Capture (() => FrameLoop.Run ()));
		Assert.True (svn.WaitForExit (10000));
		server.Stop ();
	}

	[Fact]
	public void QuoteArgumentFollowsWindowsRules ()
	{
		MethodInfo quote = typeof (Updater).GetMethod ("QuoteArgument", BindingFlags.NonPublic | BindingFlags.Static);
		// An empty argument becomes a pair of quotes. A backslash stays single unless a quote
		// follows it: in a\"b it is doubled and the quote escaped, and the trailing backslash of
		// dir\ is doubled so that the closing quote stays a quote.
		Assert.Equal ("\"\"", quote.Invoke (null, new object[] { "" }));
		Assert.Equal ("\"a b\\c\"", quote.Invoke (null, new object[] { "a b\\c" }));
		Assert.Equal ("\"a\\\\\\\"b\"", quote.Invoke (null, new object[] { "a\\\"b" }));
		Assert.Equal ("\"dir\\\\\"", quote.Invoke (null, new object[] { "dir\\" }));
	}
}
