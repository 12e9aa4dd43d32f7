using UnityEngine;

public class FixResolution : MonoBehaviour
{
	/// <summary>
	/// Fixed 640x360 windowed launcher window.
	/// </summary>
	void Start ()
	{
		Screen.SetResolution (640, 360, false);
	}
	
	void Update ()
	{
	}
}
