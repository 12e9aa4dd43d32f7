// Does Unity's part for the launcher, and no more: builds the launcher's scene in code, as the
// engine would load it, and runs the frame loop of the engine stand-in until Application.Quit.
using UnityEngine;

public static class Player
{
	public static Updater BuildScene ()
	{
		GameObject label = new GameObject ("updating");
		label.AddComponent<GUIText> ();
		label.AddComponent<AnimateText> ();
		GameObject hwid = new GameObject ("hwid");
		hwid.AddComponent<GUIText> ();
		GameObject error = new GameObject ("error");
		error.AddComponent<GUIText> ();

		GameObject launcher = new GameObject ("launcher");
		launcher.AddComponent<FixResolution> ();
		Updater updater = launcher.AddComponent<Updater> ();
		updater.hwid = hwid.guiText;
		updater.error = error.guiText;
		updater.updating = label.guiText;
		launcher.AddComponent<Encrypt> ();
		return updater;
	}

	static void Main ()
	{
		BuildScene ();
		FrameLoop.Run ();
	}
}
