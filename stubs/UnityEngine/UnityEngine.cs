// Stand-in for the Unity engine, not Unity itself: only the members that the launcher's scripts and
// stubs/Player call, and a frame loop that runs the scripts under Mono. Its renderer is the terminal.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public class Object
	{
		// The bool test of an engine object: true while it exists.
		public static implicit operator bool (Object o)
		{
			return !ReferenceEquals (o, null);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
	}

	public class GameObject : Object
	{
		internal static readonly List<GameObject> scene = new List<GameObject> ();
		internal readonly List<Component> components = new List<Component> ();
		public readonly string name;

		public GameObject (string name)
		{
			this.name = name;
			activeSelf = true;
			scene.Add (this);
		}

		public bool activeSelf { get; private set; }

		public void SetActive (bool value)
		{
			activeSelf = value;
		}

		public T AddComponent<T> () where T : Component, new()
		{
			T component = new T ();
			component.gameObject = this;
			components.Add (component);
			return component;
		}

		public T GetComponent<T> () where T : Component
		{
			return (T)components.Find (c => c is T);
		}

		public GUIText guiText {
			get { return GetComponent<GUIText> (); }
		}
	}

	public class MonoBehaviour : Component
	{
		// A disabled behaviour gets no Start, Update, coroutine step nor OnGUI.
		public bool enabled = true;
		internal bool started;
		internal readonly List<IEnumerator> coroutines = new List<IEnumerator> ();

		// Runs the behaviour's own IEnumerator method of that name up to its first yield; the frame
		// loop advances it one yield a frame.
		public void StartCoroutine (string methodName)
		{
			IEnumerator routine = (IEnumerator)FrameLoop.Call (this, methodName);
			if (routine != null && FrameLoop.Advance (routine))
				coroutines.Add (routine);
		}
	}

	public class GUIText : Component
	{
		private string shown;

		// The renderer: prints the text when it changes.
		public string text {
			get { return shown; }
			set {
				if (value != shown)
					Console.WriteLine ("[" + gameObject.name + "] " + value);
				shown = value;
			}
		}
	}

	public class TextAsset : Object
	{
		public TextAsset (string text)
		{
			this.text = text;
		}

		public string text { get; private set; }
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect (float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color (float r, float g, float b, float a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color white { get { return new Color (1, 1, 1, 1); } }
	}

	public enum TextAnchor { UpperLeft }

	public class GUIStyleState
	{
		public Color textColor;
	}

	public class GUIStyle
	{
		public TextAnchor alignment;
		public int fontSize;
		public GUIStyleState normal = new GUIStyleState ();
	}

	public static class GUI
	{
		private static string shown;

		// The renderer: prints the label's text when it changes.
		public static void Label (Rect position, string text, GUIStyle style)
		{
			if (text != shown)
				Console.WriteLine ("[Label]" + text);
			shown = text;
		}
	}

	public static class Screen
	{
		public static int width = 640, height = 360;

		public static void SetResolution (int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
		}
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
	}

	public static class Debug
	{
		public static void Log (object message)
		{
			Console.WriteLine (message);
		}

		public static void LogWarning (object message)
		{
			Console.WriteLine ("Warning: " + message);
		}

		public static void LogError (object message)
		{
			Console.WriteLine ("Error: " + message);
		}
	}

	public static class Application
	{
		internal static bool quitting;

		public static string dataPath {
			get { return AppDomain.CurrentDomain.BaseDirectory.Replace ('\\', '/').TrimEnd ('/') + "/Data"; }
		}

		public static void Quit ()
		{
			quitting = true;
		}
	}

	public static class Resources
	{
		// Reads <dataPath>/Resources/<path>.txt as a text asset, or gives null when there is none.
		public static Object Load (string path)
		{
			string file = Application.dataPath + "/Resources/" + path + ".txt";
			return File.Exists (file) ? new TextAsset (File.ReadAllText (file)) : null;
		}
	}

	/// <summary>
	/// The engine's part: each frame Start (once, before the first Update), Update, the coroutines
	/// and OnGUI of the enabled behaviours on active GameObjects, at about 30 frames a second.
	/// </summary>
	public static class FrameLoop
	{
		private const double frameTime = 1.0 / 30;
		private static readonly Stopwatch clock = Stopwatch.StartNew ();

		/// <summary>
		/// Runs frames until Application.Quit, or until maxFrames have run; after Quit it calls
		/// OnApplicationQuit on every behaviour and empties the scene.
		/// </summary>
		public static void Run (int maxFrames = int.MaxValue)
		{
			for (int frame = 0; frame < maxFrames && !Application.quitting; frame++) {
				float now = (float)clock.Elapsed.TotalSeconds;
				// As in Unity, a frame counts at most a third of a second.
				Time.deltaTime = Math.Min (now - Time.time, 1f / 3);
				Time.time = now;

				foreach (MonoBehaviour behaviour in Active ()) {
					if (!behaviour.started) {
						behaviour.started = true;
						Call (behaviour, "Start");
					}
				}
				foreach (MonoBehaviour behaviour in Active ())
					Call (behaviour, "Update");
				foreach (MonoBehaviour behaviour in Active ())
					behaviour.coroutines.RemoveAll (routine => !Advance (routine));
				foreach (MonoBehaviour behaviour in Active ())
					Call (behaviour, "OnGUI");

				double rest = now + frameTime - clock.Elapsed.TotalSeconds;
				if (rest > 0 && !Application.quitting)
					Thread.Sleep (TimeSpan.FromSeconds (rest));
			}
			if (Application.quitting) {
				foreach (GameObject gameObject in GameObject.scene.ToArray ())
					foreach (Component component in gameObject.components)
						if (component is MonoBehaviour)
							Call ((MonoBehaviour)component, "OnApplicationQuit");
				GameObject.scene.Clear ();
				Application.quitting = false;
			}
		}

		private static IEnumerable<MonoBehaviour> Active ()
		{
			foreach (GameObject gameObject in GameObject.scene.ToArray ())
				foreach (Component component in gameObject.components.ToArray ())
					if (component is MonoBehaviour && ((MonoBehaviour)component).enabled && gameObject.activeSelf)
						yield return (MonoBehaviour)component;
		}

		// Calls the behaviour's own method of that name, if it has one; an exception is logged and
		// the loop goes on, as in Unity.
		internal static object Call (MonoBehaviour behaviour, string methodName)
		{
			MethodInfo method = behaviour.GetType ().GetMethod (methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			try {
				return method == null ? null : method.Invoke (behaviour, null);
			} catch (TargetInvocationException e) {
				Debug.LogError (e.InnerException);
				return null;
			}
		}

		// Runs the coroutine to its next yield; false once it has ended or thrown.
		internal static bool Advance (IEnumerator routine)
		{
			try {
				return routine.MoveNext ();
			} catch (Exception e) {
				Debug.LogError (e);
				return false;
			}
		}
	}
}
