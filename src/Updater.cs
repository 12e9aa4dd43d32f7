/*
 * Loads an encrypted configuration file and an encrypted application-settings file, then asks
 * Cerberus whether an update is allowed. If it is, external version-control commands bring each
 * content folder up to date, and then the main application is launched and the launcher quits. The
 * folders are held in sim_path, indexed by PATH_ID. For each id before BUN, SVNRun does a checkout
 * when the folder has no .svn subfolder, and otherwise runs cleanup, relocate, update and revert.
 * A single Process object is reused for every command, and Update copies the coroutine's latest
 * status line into the AnimateText console.
 */
using UnityEngine;
using System.Collections;
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using Debug = UnityEngine.Debug;

/// <summary>
/// SVNRun processes the ids before BUN in this order. BUN and ROOT are base paths, and SIZE is the
/// count used to size sim_path.
/// </summary>
internal enum	PATH_ID{SIM,LOC,LAN,PRO,COM,UPD,BUN,ROOT,SIZE};

public class Updater : MonoBehaviour
{
	/// <summary>
	/// Indexed by the 1-based Language value, so Language 1 picks the first entry. The same code is
	/// appended to the updateText and errorText config keys.
	/// </summary>
	private string[] m_LanBundlesPath = new string[] { "EN", "ES", "BR" };
	/// <summary>
	/// Indexed by the 1-based Country value.
	/// </summary>
	private string[] m_LocBundlesPath = new string[] { "BR", "CH", "ES" };
	/// <summary>
	/// Indexed directly by ProductModel, so unlike the two arrays above it is 0-based.
	/// </summary>
	private string[] m_ProBundlesPath = new string[] { "Product\\SimesCar", "Product\\SimesTruck", "Product\\ProSAuto" };
	private string m_ScnUpdaterPath = "ScnUpdater";

	/// <summary>
	/// Indexed by PATH_ID, one entry for each id before SIZE.
	/// </summary>
	private string[] sim_path = new string[(int)PATH_ID.SIZE];
	
	private const string config_file_name = "config.txt";
	private const string version_file_path = "Data/AssetsBundles";
	private const string version_file_name = "AssetsBundles.txt";
	private const string app_file_name = ".\\Application\\Data\\Application.txt";
	private const string conf_file_name = ".\\config.txt";
	private const string data_path = "Data/Updater";
	private const string m_outputFile = "output.txt";
	
	public GUIText hwid;
	public GUIText error;
	public GUIText updating;
	
	private Dictionary<string, int> m_AppData = new Dictionary<string, int> ();
	private Dictionary<string, string> m_ConfData = new Dictionary<string, string> ();
	
	private string repository_url, username, password, svn_path, svn_name;
	private string sim_name, sim_args;
	private bool hide_windows;
	
	private string versionNumber = "1.0";
	private int softwareType;
	
	// Version file strings.
	private string versionID;
	private string versionDate;
	
	// Error texts.
	private string errorText;
	/// <summary>
	/// Remembers the last status line sent to the console, so Update posts each new output value
	/// only once.
	/// </summary>
	private string last_output=string.Empty;
	
	private Process process;
	
	private bool process_started = false;
	
	private bool cleanup_finished = false;
	
	private bool relocate_finished = false;
	
	private bool svn_finished_APP=false;
	private bool svn_finished_LOC=false;
	private bool svn_finished_LAN=false;
	private bool svn_finished=false;
	
	private string output;

	void Start ()
	{
		// Until the first command starts, HasExited on this object throws, and both Update and
		// OnApplicationQuit catch that.
		process = new Process ();
		
		LoadConfigFile ();
		
		// The sync and the launch happen only when the permission check returns true, so on denial
		// no command runs.
		if (CheckPermissions ()) {
			StartCoroutine("SVNRun");
		}	
	}
	
	private void LoadConfigFile ()
	{
		try {
			string k_common = null, k_localized = null, k_language = null;
			string workingDirectory = Application.dataPath.Substring (0,Application.dataPath.LastIndexOf ('/'));
			
			// The return value is ignored. If the file is missing, m_ConfData becomes null, the
			// foreach throws, and the catch below logs it with every setting left unset.
			FileReader.ParseFileAsStringStringDictionary (conf_file_name, out m_ConfData,true);
			
			foreach (string key in m_ConfData.Keys) {
				
				Debug.Log (">>"+key);
				switch (key) {
				case "repository_url":
					repository_url = m_ConfData [key]; break;
				case "username":
					username = m_ConfData [key]; break;
				case "password":
					password = m_ConfData [key]; break;					
				case "svn_path":
					svn_path = m_ConfData [key]; break;
				case "svn_name":
					svn_name = m_ConfData [key]; break;				
				case "root_path":
					sim_path [(int)PATH_ID.ROOT] = m_ConfData [key]; break;
				case "sim_name":
					sim_name = m_ConfData [key]; break;
				case "sim_args":
					sim_args = m_ConfData [key]; break;
				case "hide_windows":
					hide_windows = bool.Parse (m_ConfData [key]); break;
					
				case "ApplicationPath":
					sim_path [(int)PATH_ID.SIM] = m_ConfData [key]; break;
				case "Bundles":
					sim_path [(int)PATH_ID.BUN] = m_ConfData [key]; break;
				case "Common":
					k_common = m_ConfData [key]; break;
				case "Localized":
					k_localized = m_ConfData [key]; break;	
				case "Language":
					k_language = m_ConfData [key]; break;
					
				default:
					Debug.LogWarning ("Unknown line in configuration file: " + key); break;
				
				}
			}
			
			FileReader.ParseFileAsStringIntDictionary (app_file_name, out m_AppData,true);			
			
			// Worked example: with Bundles "B", Language key "L" and Language value 2, the path
			// becomes "B\L\ES".
			sim_path [(int)PATH_ID.LAN] = sim_path [(int)PATH_ID.BUN] + "\\" + k_language + "\\" + m_LanBundlesPath [m_AppData ["Language"] - 1];
			sim_path [(int)PATH_ID.LOC] = sim_path [(int)PATH_ID.BUN] + "\\" + k_localized + "\\" + m_LocBundlesPath [m_AppData ["Country"] - 1];
			sim_path [(int)PATH_ID.PRO] = sim_path [(int)PATH_ID.BUN] + "\\" + m_ProBundlesPath [m_AppData ["ProductModel"]];
			sim_path [(int)PATH_ID.COM] = sim_path [(int)PATH_ID.BUN] + "\\" + k_common;
			sim_path [(int)PATH_ID.UPD] = m_ScnUpdaterPath;
			
			for (int i=0; i<(int)PATH_ID.BUN; i++) {
				UnityEngine.Debug.Log ("Rutas: ");
				UnityEngine.Debug.Log (sim_path [i]);
			}
			
			Debug.Log ("Configuration file loaded successfully.");
			
			// softwareType is ProductModel plus 3 for NetworkType 0, or plus 6 for NetworkType 2,
			// and any other NetworkType leaves it as is. So ProductModel 1 with NetworkType 2
			// gives 7.
			softwareType = m_AppData ["ProductModel"];
			int networkTypeIndex = m_AppData ["NetworkType"];
			if (networkTypeIndex == 0) {
				softwareType += 3;
			} else if (networkTypeIndex == 2) {
				softwareType += 6;
			}

			// The localised texts come from keys such as updateTextEN or errorTextBR, chosen by
			// Language. A missing key throws KeyNotFoundException, which the catch below logs.
			AnimateText.SetUpdateText (m_ConfData ["updateText"+m_LanBundlesPath [m_AppData ["Language"] - 1]]);
			Debug.Log("Update text: "+m_ConfData ["updateText"+m_LanBundlesPath [m_AppData ["Language"] - 1]]);
			errorText = m_ConfData ["errorText"+m_LanBundlesPath [m_AppData ["Language"] - 1]];
			Debug.Log("Error text: "+m_ConfData ["errorText"+m_LanBundlesPath [m_AppData ["Language"] - 1]]);
		} catch (Exception e) {
			Debug.LogError ("Configuration load failed: " + e.ToString ());
		}
		
		try {
			// Check need of version file in application folder.
			if (!IsCheckOutNeeded ((int)PATH_ID.SIM)) {
				string[] lines = File.ReadAllLines (sim_path [(int)PATH_ID.SIM] + "/" + version_file_path + "/" + version_file_name);
				
				foreach (string line in lines) {
					// Every line must contain '='. Without one, IndexOf returns -1, Substring
					// throws, and the catch below skips the remaining lines.
					switch (line.Substring (0, line.IndexOf ('='))) {
					case "version_ID": 
						versionID = line.Substring (line.IndexOf ('=') + 1);
						break;
					case "version_date": 
						versionDate = line.Substring (line.IndexOf ('=') + 1);
						break;
					}
				}

				// A missing key leaves its part null, which concatenates as empty, so only
				// version_ID=3 gives "3.".
				versionNumber = versionID + "." + versionDate;

				Debug.Log ("Version file loaded successfully.");
			}
		} catch (Exception e) {
			Debug.LogError ("Version file load failed: " + e.ToString ());
		}
	}

	private bool CheckPermissions ()
	{
		try {
			// The Cerberus reply also sets the hardware id and the update and execution flags,
			// which are read here and later in LaunchApplication.
			if (Cerberus.CallCerberus (softwareType.ToString (), versionNumber)) {
				hwid.text = "Hardware ID: " + Cerberus.GetHWID ();
				if (Cerberus.IsUpdateAllowed ()) {
					Debug.Log ("Update allowed");
					return true;
				} else {
					Debug.LogError ("Update denied");
					return false;
				}
			} else {
				// Thrown so the catch shows the error text. An update denial, by contrast, returns
				// false without showing it.
				throw new System.Exception ("Cerberus error");
			}
		} catch (Exception ex) {
			Debug.LogError ("Check permissions failed: " + ex.ToString ());
			ShowError ();
		}

		return false;
	}
	
	void Update ()
	{
		
		try
		{
		// HasExited throws before any command has started, and the empty catch ignores that.
		if (!process.HasExited)	
		{
			if(last_output!=output)
			{
			AnimateText.AddMessageToConsole(output);

			last_output=output;
			}
		}				
		}
		catch(Exception)
		{}
		
	}
	
	IEnumerator SVNRun()
	{
		float init_time = Time.time;
		int i = 0;
		// Processes SIM, LOC, LAN, PRO, COM and UPD in enum order, one command at a time.
		while (i < (int)PATH_ID.BUN)
		{			
			if(this.IsCheckOutNeeded(i))
			{ 
			     UnityEngine.Debug.Log ("Starting Checkout: " + sim_path [i]);
				output="["+(Time.time-init_time).ToString("00.00")+"]: Starting Checkout: " + sim_path [i];
				SVNCheckOut(i);
			}	
			else
			{
			    UnityEngine.Debug.Log ("Starting Relocate: " + sim_path [i]);
				output="["+(Time.time-init_time).ToString("00.00")+"]: Starting Relocate: " + sim_path [i];
				SVNCleanUp(i);
				// All commands share the one Process, so the coroutine yields frame by frame until
				// the current command exits before starting the next.
				while(!process.HasExited)
					yield return null;
			    UnityEngine.Debug.Log ("Starting Relocate: " + sim_path [i]);
				output="["+(Time.time-init_time).ToString("00.00")+"]: Starting Relocate: " + sim_path [i];
				SVNRelocate(i);
				while(!process.HasExited)
					yield return null;
		        UnityEngine.Debug.Log ("Starting Update: " + sim_path [i]);
				output="["+(Time.time-init_time).ToString("00.00")+"]: Starting Update: " + sim_path [i];
				SVNUpdate(i);
				while(!process.HasExited)
					yield return null;
				UnityEngine.Debug.Log ("Starting Rever: " + sim_path [i]);
				output="["+(Time.time-init_time).ToString("00.00")+"]: Starting Rever: " + sim_path [i];
				SVNRevert(i);
			}
			// Waits for the checkout, or for the final revert, before moving to the next folder.
			while(!process.HasExited)
				yield return null;

			i++;
		}
		// Reached once every folder has been processed. The elapsed seconds are formatted with two
		// decimals.
		output="["+(Time.time-init_time).ToString("00.00")+"]: Launching app. Download time "+ (Time.time-init_time);
		LaunchApplication();
	}
	
	/// <summary>
	/// Starts commands for ids 0 to 2 without waiting between them, doing only a checkout or a
	/// cleanup for each.
	/// </summary>
	private void CheckForUpdates ()
	{
		try {
			process_started = true;
			for (int i = 0; i <= 2; i++) {
				if (IsCheckOutNeeded (i)) {
					cleanup_finished=true;
					relocate_finished=true;
					SVNCheckOut(i);
				} else {
					SVNCleanUp (i);
				}
			}	
		} catch (Exception e) {
			Debug.LogError ("Update failed: " + e.ToString ());
			ShowError ();
		}
	}
	/// <summary>
	/// A folder counts as a working copy when it contains a .svn subfolder.
	/// </summary>
	private bool IsCheckOutNeeded (int id)
	{
		return !Directory.Exists (sim_path [id] + "/.svn");
	}

	private void SVNCheckOut (int id)
	{
		// The repository URL uses forward slashes while the local target keeps backslashes, so
		// "B\L\ES" becomes the URL suffix "B/L/ES".
		string path = sim_path [id].Replace("\\","/");
		
		// Prepare path.
		string data = sim_path [(int)PATH_ID.ROOT] + "\\" + sim_path [id];
		// Creates the target folder, with any missing parents, before the checkout.
		if(!Directory.Exists(data))
		{	Directory.CreateDirectory(data);
		}
		// --non-interactive keeps the tool from prompting, and --no-auth-cache keeps it from
		// storing the credentials passed here.
		LaunchSVN ("checkout --username " + QuoteArgument (username) + " --password " + QuoteArgument (password) + " --non-interactive --no-auth-cache " + QuoteArgument (repository_url + "/" + path) + " " + QuoteArgument (data));
	}
	private void SVNCleanUp (int id)
	{
		LaunchSVN ("cleanup " + QuoteArgument (sim_path [(int)PATH_ID.ROOT] + "\\" + sim_path [id]));
	}
	private void SVNRelocate (int id)
	{
		// Points the existing working copy at the current repository_url before it is updated.
		LaunchSVN ("relocate  --username " + QuoteArgument (username) + " --password " + QuoteArgument (password) + " --non-interactive --no-auth-cache " + QuoteArgument (repository_url + "/" + sim_path [id].Replace("\\","/")) + " " + QuoteArgument (sim_path [(int)PATH_ID.ROOT] + "/" + sim_path [id]));
	}
	private void SVNRevert (int id)
	{
		// --depth=infinity discards local changes in the whole folder tree.
		LaunchSVN ("revert --username " + QuoteArgument (username) + " --password " + QuoteArgument (password) + " --non-interactive --no-auth-cache --depth=infinity " + QuoteArgument (sim_path [(int)PATH_ID.ROOT] + "\\" + sim_path [id]));
	}
	private void SVNUpdate (int id)
	{
		// --accept theirs-conflict resolves conflicts in favour of the repository version.
		LaunchSVN ("update --username " + QuoteArgument (username) + " --password " + QuoteArgument (password) + " --non-interactive --no-auth-cache --accept theirs-conflict " + QuoteArgument (sim_path [(int)PATH_ID.ROOT] + "\\" + sim_path [id]));
	}

	/// <summary>
	/// Quotes one argument for Windows command-line parsing. Backslashes stay literal except before
	/// a double quote or the closing quote, where they are doubled, and each embedded quote is
	/// escaped. For example, a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and null or empty
	/// becomes "".
	/// </summary>
	private static string QuoteArgument (string value)
	{
		if (string.IsNullOrEmpty (value))
			return "\"\"";

		StringBuilder quoted = new StringBuilder ("\"");
		int backslashes = 0;
		foreach (char c in value) {
			if (c == '\\') {
				backslashes++;
				continue;
			}
			quoted.Append ('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
			backslashes = 0;
			quoted.Append (c);
		}
		quoted.Append ('\\', backslashes * 2);
		quoted.Append ('"');
		return quoted.ToString ();
	}
	
	private void LaunchSVN (string svn_args)
	{
		if(hide_windows)
		{
		process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
		}
		process.StartInfo.WorkingDirectory = svn_path;
		process.StartInfo.FileName = svn_name;
		process.StartInfo.Arguments = svn_args;


		// The password is masked by replacing its quoted form, which matches what QuoteArgument
		// put into the arguments.
		Debug.Log ("Working directory: " + process.StartInfo.WorkingDirectory+
		           "\nFile name: "+process.StartInfo.FileName+
		           "\nArguments: "+svn_args.Replace (QuoteArgument (password), "\"********\""));
		
		// The same Process instance is started again for each command, which is why SVNRun waits
		// for HasExited before calling this again.
		process.Start ();
	}

	private void LaunchApplication ()
	{
		try {
			// Check of permissions.
			if (Cerberus.IsExecutionAllowed ()) {
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.WorkingDirectory = sim_path [(int)PATH_ID.SIM];
				process.StartInfo.FileName = Path.Combine (sim_path [(int)PATH_ID.SIM], sim_name);
				process.StartInfo.Arguments = sim_args;
				
				Debug.Log ("Working directory: "+process.StartInfo.WorkingDirectory+
				           "\nFile name: "+process.StartInfo.FileName+
				           "\nArguments: "+process.StartInfo.Arguments);
				
				// The static Process.Start creates a new process from this StartInfo for the
				// launched application.
				Process.Start(process.StartInfo);
				Debug.Log ("Application launched successfully");
			} else {
				throw new System.Exception ("Execution denied.");
			}
		} catch (Exception e) {
			Debug.LogError ("Application launch failed: " + e.ToString ());
		}
		// Quits whether the launch succeeded, failed or was denied.
		UnityEngine.Application.Quit ();
	}

	private void OnApplicationQuit ()
	{
		try {
			// Kills a command still running when the launcher quits. If none was ever started,
			// HasExited throws and the warning logs it.
			if (!process.HasExited) {
				process.Kill ();
				Debug.LogWarning ("Subversion process killed");
			}
		} catch (Exception e) {
			Debug.LogWarning (e.ToString ());
		}
	}
	
	/// <summary>
	/// Replaces the updating animation with the localised error text read from the config.
	/// </summary>
	private void ShowError ()
	{
		process_started = false;
		error.text = errorText;
		updating.gameObject.SetActive (false);
	}

	/// <summary>
	/// Forwards one line of a process's output to the console.
	/// </summary>
	private static void OutputHandler (object sendingProcess, DataReceivedEventArgs outLine)
	{
		string newLine = outLine.Data.ToString ();
		AnimateText.AddMessageToConsole (newLine);
	}
}
