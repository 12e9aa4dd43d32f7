/*
 * Cycles an attached GUIText through four "updating" frames that gain one dot each, moving on once
 * every update_time seconds, and draws a console label holding the most recent messages. The frame
 * texts and the console buffer are static, so other classes such as Updater can call SetUpdateText
 * and AddMessageToConsole without a reference to the component.
 */
using UnityEngine;
using System;

public class AnimateText : MonoBehaviour
{
	//define the object texts
	private static string[] text = { "Updating", "Updating .", "Updating . .", "Updating . . ." };

	/// <summary>
	/// Once n_lines passes this limit, each new message first cuts the oldest line.
	/// </summary>
	private static int bufferLimit = 10; // number of lines to show
	private static int n_lines = 0;

	private static string consoleText = string.Empty;

	private GUIText gui_text;

	private float elapsed_time;
	public float update_time = 1.0f;
	private int current_text;

	private Rect consoleRect = new Rect (0.1f * Screen.width, 0.5f * Screen.height, 0.8f * Screen.width, 0.5f * Screen.height);
	private GUIStyle consoleStyle = new GUIStyle ();

	public static void SetUpdateText(string updateText)
	{
		text = new string[]{ updateText, updateText + " .", updateText + " . .", updateText + " . . ." };
	}

	public static void AddMessageToConsole(string message)
	{
		n_lines++;

		// With bufferLimit 10, the text after ten messages is "\nm1…\nm10". The eleventh call cuts
		// only the empty leading line, so m1 to m11 stay, and each later call drops one message.
		if (n_lines > bufferLimit) {
			consoleText = consoleText.Substring (consoleText.IndexOf ("\n") + 1);
		}

		consoleText = consoleText + "\n" + message;
	}

	void Start ()
	{
		gui_text = gameObject.guiText;
		consoleStyle.alignment = TextAnchor.UpperLeft;
		consoleStyle.fontSize = 10;
		consoleStyle.normal.textColor = Color.white;
	}

	void Update ()
	{
		elapsed_time += Time.deltaTime;
		if (elapsed_time >= update_time) {
			// Subtracting rather than zeroing keeps the leftover time, so on average frames still
			// change every update_time.
			elapsed_time -= update_time;

			// The post-increment below leaves current_text at 4 after the last of the four frames,
			// and this check wraps it on the next tick.
			if (current_text > 3) {
				current_text = 0;
			}	

			gui_text.text = text [current_text++];
		}
	
	
	}

	void OnGUI ()
	{	
		GUI.Label (consoleRect, consoleText, consoleStyle);
	}
}
